/*
 * FromRaw turns a raw machine identifier into a short display ID. Current feeds it the registry
 * MachineGuid or, when that is unreadable or blank, the computer name.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ACAD2IFC.Licensing
{
    /// <summary>
    /// SHA-256 of the Windows MachineGuid, shown as four dash-separated groups. Only a
    /// handful of bytes are read and none are stored, so nothing identifies the person.
    /// </summary>
    public static class MachineId
    {
        public static string FromRaw(string raw)
        {
            byte[] hash;
            // Trimming and lower-casing first means that input differing only in whitespace or
            // letter case gives the same ID. The fixed prefix is part of what is hashed, so
            // changing it changes every ID.
            using (var sha = SHA256.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(
                    "Talledex.ACAD2IFC.machine.v1|" + raw.Trim().ToLowerInvariant()));

            // Only the first 8 hash bytes are kept, which gives 16 upper-case hex digits split
            // into four groups of 4.
            var hex = BitConverter.ToString(hash, 0, 8).Replace("-", "");
            return string.Format(CultureInfo.InvariantCulture, "{0}-{1}-{2}-{3}",
                hex.Substring(0, 4), hex.Substring(4, 4), hex.Substring(8, 4), hex.Substring(12, 4));
        }

        public static string? Current()
        {
            var raw = ReadMachineGuid();
            return FromRaw(string.IsNullOrWhiteSpace(raw) ? Environment.MachineName : raw);
        }

        private static string? ReadMachineGuid()
        {
            try
            {
                // The 64-bit registry view is opened explicitly, so a 32-bit process reads the
                // same key. A missing key or a non-string value yields null.
                using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                using var key = hklm.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography");
                return key?.GetValue("MachineGuid") as string;
            }
            catch (Exception ex) when (ex is System.Security.SecurityException
                || ex is UnauthorizedAccessException || ex is System.IO.IOException)
            {
                return null;
            }
        }
    }
}
