using System;
using System.Collections.Generic;

namespace ACAD2IFC.Licensing
{
    /// <summary>The signed statements of a licence file, read once its signature is good.</summary>
    public sealed record LicensePayload(
        string Customer, string? Machine, bool Trial,
        DateTime ValidUntil, DateTime UpdatesUntil, IReadOnlyCollection<string> Features)
    {
        public bool Grants(string feature)
        {
            foreach (var f in Features)
                if (string.Equals(f, feature, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
