/*
 * Checks licence verification and installation against an in-memory RSA key ring. Licence builds a
 * signed text licence from fields the tests vary, the theory maps each named situation to a state
 * and message, and the manager test installs into a fresh temp path and reads back through a
 * second manager. The two command tests go through Sandbox with the build's own ring, so a licence
 * signed by the test key is refused there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using System.Text;
using ACAD2IFC.Licensing;
using Xunit;

namespace ACAD2IFC.Tests
{
    public class LicenseTests
    {
        // A key pair made here, for the tests only: the build itself trusts no key.
        private static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(1024);
        /// <summary>
        /// Holds only the public half of Key, under the id 'test' that every Licence payload names
        /// in its kid line.
        /// </summary>
        private static readonly LicenseKeyRing TestRing =
            new LicenseKeyRing(new Dictionary<string, RSAParameters> { ["test"] = Key.ExportParameters(false) });
        private const string ThisMachine = "AAAA-BBBB-CCCC-DDDD";

        /// <summary>
        /// The defaults give a genuine, non-trial licence for ThisMachine; each parameter lets a
        /// test change one field while the signature still matches.
        /// </summary>
        internal static string Licence(int format = 1, string machine = ThisMachine, bool trial = false,
            string validUntil = "2027-06-30", string updatesUntil = "2027-06-30")
        {
            var payload = "kid: test\nformat: " + format + "\ncustomer: ACME\nmachine: " + machine +
                "\ntrial: " + trial + "\nvalid-until: " + validUntil + "\nupdates-until: " + updatesUntil +
                "\nfeatures: unlimited-entities, unlimited-batch";
            // The signature covers the UTF-8 bytes of the whole payload, so editing any character
            // afterwards, as the 'altered' case does, makes verification fail.
            var signature = Key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return payload + "\nsignature: " + Convert.ToBase64String(signature);
        }

        [Theory]
        [InlineData("not a licence", LicenseState.Invalid, "not a licence file")]
        [InlineData("unknown key", LicenseState.Invalid, "key this version does not know")]
        [InlineData("altered", LicenseState.Invalid, "altered or is not genuine")]
        [InlineData("future format", LicenseState.Invalid, "format this version does not understand")]
        [InlineData("another computer", LicenseState.Invalid, "for another computer")]
        [InlineData("updates ended", LicenseState.UpdatesExpired, "covers updates until 2026-11-30")]
        [InlineData("licensed", LicenseState.Licensed, "Licensed to ACME until 2027-06-30")]
        [InlineData("trial ended", LicenseState.Expired, "trial licence ended on 2026-12-31")]
        [InlineData("grace", LicenseState.Grace, "stop working in 4 days")]
        [InlineData("past grace", LicenseState.Expired, "expired on 2026-12-01. Renew")]
        public void VerifierTellsEachOutcome(string situation, LicenseState state, string message)
        {
            // Each situation changes one field of the default licence; 'licensed' and 'unknown
            // key' share the default text and differ only in the key ring.
            var text = situation switch
            {
                "not a licence" => "Dear customer,\nthanks for your order.",
                "altered" => Licence().Replace("ACME", "ACNE"),
                "future format" => Licence(format: 2),
                "another computer" => Licence(machine: "1111-2222-3333-4444"),
                "updates ended" => Licence(updatesUntil: "2026-11-30"),
                "trial ended" => Licence(trial: true, validUntil: "2026-12-31"),
                "grace" => Licence(validUntil: "2026-12-26"),
                "past grace" => Licence(validUntil: "2026-12-01"),
                _ => Licence()
            };
            // The test key is not in the embedded ring, so verifying with it gives the unknown-key
            // outcome.
            var keys = situation == "unknown key" ? LicenseKeyRing.Embedded : TestRing;

            var status = LicenseVerifier.Verify(text, keys, new DateTime(2027, 1, 5), new DateTime(2026, 12, 1), ThisMachine);

            Assert.Equal(state, status.State);
            Assert.Contains(message, status.Message);
        }

        [Fact]
        public void ManagerInstallsOnlyGenuineLicencesAndReadsThemBack()
        {
            var path = Path.Combine(Path.GetTempPath(), "acad2ifc-licence-" + Guid.NewGuid().ToString("N"), "ACAD2IFC.a2ilic");
            // A local function, so a second manager can be made on the same path to prove the
            // licence was stored on disk and not only held in memory.
            LicenseManager Manager() => new LicenseManager(TestRing, path, ThisMachine, new DateTime(2026, 12, 1), new DateTime(2027, 1, 5));
            var manager = Manager();

            Assert.Equal(LicenseState.Invalid, manager.Install(Licence(machine: "1111-2222-3333-4444")).State);
            // A refused licence is not written, and the limits stay at the free edition.
            Assert.False(File.Exists(path));
            Assert.Equal(ExportLimits.Free, manager.Limits);

            Assert.Equal(LicenseState.Licensed, manager.Install(Licence()).State);
            Assert.Equal(new ExportLimits(null, null), manager.Limits);

            // A refused install leaves the earlier genuine licence and its unlimited limits in
            // place.
            Assert.Equal(LicenseState.Invalid, manager.Install(Licence().Replace("ACME", "ACNE")).State);
            Assert.Equal(new ExportLimits(null, null), manager.Limits);
            var again = Manager();
            Assert.Equal(LicenseState.Licensed, again.Refresh().State);
            Assert.Equal(new ExportLimits(null, null), again.Limits);
        }

        [Fact]
        public void LicenseCommandReportsStateMachineIdAndLimits()
        {
            Sandbox.Clean();
            Sandbox.Open("");
            var output = Sandbox.Run(Commands.ShowLicense);

            Assert.Contains("ACAD2IFC licence: Free — No licence installed", output);
            // Only the shape of the machine ID is checked, four groups of four word characters,
            // since its value depends on the computer.
            Assert.Matches(@"Machine ID: \w{4}-\w{4}-\w{4}-\w{4} ", output);
            Assert.Contains("Free edition: up to 50 entities per export, 3 files per batch.", output);
        }

        [Fact]
        public void ImportLicenseRefusesAFileThisBuildCannotVerify()
        {
            Sandbox.Clean();
            Sandbox.Open("");
            var file = Path.Combine(Sandbox.Drawings, "customer.a2ilic");
            File.WriteAllText(file, Licence());
            Sandbox.Answer(dialog =>
            {
                // The file name box is found as the combo box that is still empty.
                Sandbox.All(dialog).OfType<System.Windows.Forms.ComboBox>().First(c => c.Text == "").Text = file;
                Sandbox.Click(dialog, "Open");
            });

            var output = Sandbox.Run(Commands.ImportLicense);

            Assert.Contains("ACAD2IFC licence: Invalid — This licence was signed with a key this version does not know", output);
            Assert.False(File.Exists(LicenseManager.DefaultLicensePath));
            Assert.Contains("Free edition", Sandbox.Run(Commands.ShowLicense));
        }
    }
}
