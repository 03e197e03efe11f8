namespace ACAD2IFC.Licensing
{
    /// <summary>
    /// The answer the tool reads about the licence. Every state has the same
    /// fallback: <see cref="LicenseState.Free"/>, where the tool keeps its free features.
    /// </summary>
    public enum LicenseState
    {
        /// <summary>No licence file, or it could not be used. Free features only.</summary>
        Free,
        /// <summary>A current licence — a trial counts; it needs no separate backing.</summary>
        Licensed,
        /// <summary>A paid licence has ended and its grace window is still open. Pro
        /// features keep working and the notice says exactly how long they have.</summary>
        Grace,
        /// <summary>A licence has run out. Free features only, with a clear notice.</summary>
        Expired,
        /// <summary>The licence is good, but this version is newer than the updates it
        /// covers. Pro features stay off; keeping and renewing the licence re-enables them.</summary>
        UpdatesExpired,
        /// <summary>The file is damaged, altered, not for this computer, or signed by a key
        /// this build does not know. Treated exactly like no licence — never an error to the user.</summary>
        Invalid
    }

    // A record so the UI, the verifier and the tests compare and deconstruct the answer
    // without writing the equality themselves.
    public sealed record LicenseStatus(
        LicenseState State, string Message,
        LicensePayload? License = null, int? DaysLeft = null)
    {
        /// <summary>The states in which Pro features are available.</summary>
        public bool GrantsPro =>
            State is LicenseState.Licensed or LicenseState.Grace;

        /// <summary>True when <paramref name="feature"/> may be used right now. Free
        /// features always pass; Pro ones need a usable licence that names them.</summary>
        public bool Allows(string feature)
        {
            // Free features pass in every state, including Invalid and Expired, so the tool keeps
            // working.
            if (!LicenseFeatures.IsPro(feature)) return true;
            // Both checks are needed: the state must grant Pro and the payload must name this
            // feature. A null License compares as not true, so it refuses.
            return GrantsPro && License?.Grants(feature) == true;
        }
    }
}
