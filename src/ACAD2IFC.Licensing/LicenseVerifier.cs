/*
 * Verify runs a licence file through ordered checks and returns at the first one that decides:
 * parse, known key id, signature, payload format, machine binding, update coverage, then expiry
 * with trial and grace rules. Results from the machine check onward carry the parsed payload, and
 * the earlier Invalid results carry none.
 */
using System;
using System.Globalization;
using System.Text;

namespace ACAD2IFC.Licensing
{
    /// <summary>
    /// Checks a licence file end to end. Every outcome is an ordinary result; nothing is
    /// thrown or logged, and the tool works whatever comes back.
    /// </summary>
    public static class LicenseVerifier
    {
        /// <summary>Days of the <see cref="LicenseState.Grace"/> window after a paid licence
        /// runs out.</summary>
        public const int GraceDays = 14;

        public static LicenseStatus Verify(string? fileText, LicenseKeyRing keys,
            DateTime today, DateTime buildDate, string? machineId)
        {
            if (!LicenseFile.TryParse(fileText, out var file))
                return Invalid("This is not a licence file.");

            var kid = file.ClaimedKid();
            if (kid is null || !keys.Contains(kid))
                return Invalid("This licence was signed with a key this version does not know. " +
                    "Update the app or ask for a new licence.");

            // The signature is checked over the raw payload text before the payload is read, so no
            // licence field is trusted until it is proven signed.
            if (!keys.Verify(kid, Encoding.UTF8.GetBytes(file.PayloadText), file.Signature))
                return Invalid("The licence file has been altered or is not genuine.");

            if (!file.TryReadPayload(out var p))
                return Invalid("This licence has a format this version does not understand. " +
                    "Update the app.");     // signed, but by a future format this build cannot read

            // A licence with no machine binding works on any computer. Only the licence's value is
            // trimmed, letter case is ignored, and a null machineId fails any bound licence.
            if (p.Machine is not null &&
                !string.Equals(p.Machine.Trim(), machineId, StringComparison.OrdinalIgnoreCase))
                return new LicenseStatus(LicenseState.Invalid,
                    "This licence is for another computer. Copy the machine ID from the licence " +
                    "screen and ask for a licence for it.", p);

            // Updates are checked before expiry, so a build newer than UpdatesUntil reports
            // UpdatesExpired even when the licence has also run out.
            if (buildDate.Date > p.UpdatesUntil.Date)
                return new LicenseStatus(LicenseState.UpdatesExpired,
                    "Your licence covers updates until " + Date(p.UpdatesUntil) +
                    ", and this version is newer. Renew the licence, or use an older version.", p);

            // Both dates are cut to calendar days, so on the last valid day daysLeft is 0 and the
            // licence still counts.
            var daysLeft = (p.ValidUntil.Date - today.Date).Days;
            if (daysLeft >= 0)
                return new LicenseStatus(LicenseState.Licensed,
                    (p.Trial ? "Trial licence for " : "Licensed to ")
                    + p.Customer + " until " + Date(p.ValidUntil) + ".", p, daysLeft);

            // Trials go straight to Expired and get no grace window.
            if (p.Trial)
                return new LicenseStatus(LicenseState.Expired,
                    "Your trial licence ended on " + Date(p.ValidUntil)
                    + ". Ask for a licence to use the Pro features again.", p, daysLeft);

            // Three days past expiry gives a daysLeft of -3 and a grace of 11. At -14 the grace is
            // 0 and the state is still Grace, and at -15 it is Expired. DaysLeft then holds the
            // remaining grace days.
            var grace = GraceDays + daysLeft;       // daysLeft is negative here
            if (grace >= 0)
                return new LicenseStatus(LicenseState.Grace,
                    "Your licence expired on " + Date(p.ValidUntil)
                    + ". Pro features stop working in " + Days(grace)
                    + "; renew the licence to keep them.", p, grace);

            return new LicenseStatus(LicenseState.Expired,
                "Your licence expired on " + Date(p.ValidUntil)
                + ". Renew it to use the Pro features again.", p, daysLeft);
        }

        private static LicenseStatus Invalid(string message) =>
            new LicenseStatus(LicenseState.Invalid, message);
        private static string Date(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        private static string Days(int n) => n == 1 ? "1 day" : n + " days";
    }
}
