using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ACAD2IFC.Licensing
{
    /// <summary>
    /// A licence file (.a2ilic) as plain text: "name: value" lines of the payload, then one
    /// "signature:" line holding the Base64 signature over the payload text (the lines above
    /// it, joined with "\n"). The payload names kid, format, customer, machine (optional),
    /// trial, valid-until, updates-until and features (comma-separated).
    /// </summary>
    public sealed class LicenseFile
    {
        /// <summary>The payload format this build reads.</summary>
        public const int FormatVersion = 1;
        /// <summary>
        /// The last line must start with this name. It is removed from the fields before the
        /// payload is read.
        /// </summary>
        private const string SignatureField = "signature";

        private readonly Dictionary<string, string> _fields;

        private LicenseFile(string payloadText, byte[] signature, Dictionary<string, string> fields)
        {
            PayloadText = payloadText;
            Signature = signature;
            _fields = fields;
        }

        public string PayloadText { get; }
        public byte[] Signature { get; }

        /// <summary>False unless the text is payload lines followed by a Base64 signature line.</summary>
        public static bool TryParse(string? text, out LicenseFile file)
        {
            file = null!;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // CRLF is normalised so that the signed text is the same with either line ending.
            // Every line, including a blank one in the middle, must have a colon.
            var lines = text!.Replace("\r\n", "\n").Trim().Split('\n').ToList();
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in lines)
            {
                int colon = line.IndexOf(':');
                // A missing colon, or one at position 0, rejects the whole file. Only the first
                // colon splits, so values may contain more colons.
                if (colon <= 0) return false;
                // Names are case-insensitive, and a repeated name keeps its last value.
                fields[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            var last = lines[lines.Count - 1];
            if (!last.StartsWith(SignatureField + ":", StringComparison.OrdinalIgnoreCase)) return false;
            byte[] signature;
            // The key exists because the last line starts with "signature:". Text that is not
            // Base64 means the file is refused.
            try { signature = Convert.FromBase64String(fields[SignatureField]); }
            catch (FormatException) { return false; }
            fields.Remove(SignatureField);
            // The signed text is the raw lines, not the parsed fields, so spacing inside a line
            // matters to the signature.
            file = new LicenseFile(string.Join("\n", lines.Take(lines.Count - 1)), signature, fields);
            return true;
        }

        /// <summary>The key id the file says it was signed with; not yet trusted.</summary>
        public string? ClaimedKid() => Field("kid");

        /// <summary>Reads the payload; false for a format version this build doesn't know or
        /// a field it can't read.</summary>
        public bool TryReadPayload(out LicensePayload payload)
        {
            payload = null!;
            // The format must be exactly "1".
            if (Field("format") != FormatVersion.ToString(CultureInfo.InvariantCulture)) return false;
            var customer = Field("customer");
            // The customer is required. Trial must parse as a bool, and both dates must be exactly
            // yyyy-MM-dd.
            if (customer is null
                || !bool.TryParse(Field("trial"), out var trial)
                || !TryDate(Field("valid-until"), out var validUntil)
                || !TryDate(Field("updates-until"), out var updatesUntil))
                return false;
            var machine = Field("machine");
            // No features field gives an empty list. Empty entries between commas are dropped.
            var features = (Field("features") ?? "").Split(',')
                .Select(f => f.Trim()).Where(f => f.Length > 0).ToList();
            // An empty machine field is treated as no machine.
            payload = new LicensePayload(customer, string.IsNullOrEmpty(machine) ? null : machine,
                trial, validUntil, updatesUntil, features);
            return true;
        }

        private string? Field(string name) => _fields.TryGetValue(name, out var v) ? v : null;

        private static bool TryDate(string? s, out DateTime d) =>
            DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
    }
}
