namespace ACAD2IFC.Licensing
{
    /// <summary>
    /// Whether a gated command may proceed and, when not, one honest sentence about why.
    /// A struct because it is a two-value result that flows through a single call — there
    /// is no occasion for it to be retained or subclassed.
    /// </summary>
    public readonly record struct FeatureAccess(bool Allowed, string Reason)
    {
        /// <summary>
        /// Allowed results carry an empty reason; only refusals need a sentence.
        /// </summary>
        public static FeatureAccess Yes { get; } = new(true, "");
    }
}
