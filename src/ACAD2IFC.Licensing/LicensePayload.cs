using System;
using System.Collections.Generic;
using System.Linq;

namespace ACAD2IFC.Licensing
{
    /// <summary>The signed statements of a licence file, read once its signature is good.</summary>
    public sealed record LicensePayload(
        string Customer, string? Machine, bool Trial,
        DateTime ValidUntil, DateTime UpdatesUntil, IReadOnlyCollection<string> Features)
    {
        /// <summary>
        /// Case-insensitive, matching LicenseFeatures.IsPro.
        /// </summary>
        public bool Grants(string feature) => Features.Contains(feature, StringComparer.OrdinalIgnoreCase);
    }
}
