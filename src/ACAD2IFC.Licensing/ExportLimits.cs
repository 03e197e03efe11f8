namespace ACAD2IFC.Licensing
{
    /// <summary>
    /// What one export and one batch may hold; null where there is no limit. The free
    /// edition's numbers are set here and nowhere else.
    /// </summary>
    public sealed record ExportLimits(int? MaxEntitiesPerExport, int? MaxBatchFiles)
    {
        /// <summary>
        /// 50 entities per export and 3 files per batch. LicenseManager.Limits uses these for each
        /// feature that is not granted.
        /// </summary>
        public static ExportLimits Free { get; } = new(50, 3);
    }
}
