using System;

namespace ACAD2IFC.Licensing
{
    /// <summary>
    /// The names of the Pro features: what the free edition lacks. A licence grants them by name.
    /// </summary>
    public static class LicenseFeatures
    {
        /// <summary>No limit on the entities of one export.</summary>
        public const string UnlimitedEntities = "unlimited-entities";
        /// <summary>No limit on the files of one batch.</summary>
        public const string UnlimitedBatch = "unlimited-batch";

        /// <summary>
        /// Case-insensitive, as LicensePayload.Grants is. No other name counts as a Pro feature.
        /// </summary>
        public static bool IsPro(string feature) =>
            string.Equals(feature, UnlimitedEntities, StringComparison.OrdinalIgnoreCase)
            || string.Equals(feature, UnlimitedBatch, StringComparison.OrdinalIgnoreCase);
    }
}
