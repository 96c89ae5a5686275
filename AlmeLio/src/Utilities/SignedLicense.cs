/*
 * Checks license tokens made of a prefix, a base64 payload and a base64 signature. The signature
 * is verified over the raw payload bytes before any JSON is read, and then the payload's purpose,
 * bound unique ID and optional expiry are checked. Each failure returns false with a short reason
 * instead of throwing.
 */
using System;
using System.Text;
using System.Text.Json;

namespace AlmeLio.Utilities
{
    /// <summary>
    /// Verifies the signed-token license format: "ADL1." + base64(licenseJson) + "." + base64(signature).
    /// Verification uses SignatureVerifier. A token that isn't signed (no "ADL1." prefix) is
    /// rejected.
    /// </summary>
    public static class SignedLicense
    {
        public const string Prefix = "ADL1.";

        public static bool IsSignedToken(string license)
        {
            // Null and empty both count as unsigned, and the ordinal comparison makes the prefix
            // case-sensitive, so "adl1." is rejected.
            return !string.IsNullOrEmpty(license) && license.StartsWith(Prefix, StringComparison.Ordinal);
        }

        /// <summary>True + the license JSON payload when the token verifies.</summary>
        public static bool TryVerify(string token, string expectedUniqueId, out string json, out string failReason)
        {
            json = null; failReason = null;
            if (!IsSignedToken(token)) { failReason = "not a signed token"; return false; }
            try
            {
                // The prefix ends in a dot and base64 has no dots, so a well-formed token splits
                // into exactly "ADL1", payload and signature.
                var parts = token.Split('.');
                if (parts.Length != 3) { failReason = "malformed token"; return false; }
                byte[] payload, sig;
                try
                {
                    payload = Convert.FromBase64String(parts[1]);
                    sig = Convert.FromBase64String(parts[2]);
                }
                catch { failReason = "bad base64"; return false; }

                // The signature covers the exact decoded bytes, so none of the field checks below
                // run on an unverified payload.
                if (!SignatureVerifier.VerifyLicense(payload, sig)) { failReason = "signature invalid"; return false; }

                using (var doc = JsonDocument.Parse(payload))
                {
                    var root = doc.RootElement;
                    if (!TryGetString(root, "purpose", out string purpose) || !string.Equals(purpose, "license", StringComparison.Ordinal))
                    { failReason = "wrong or missing purpose"; return false; }

                    // The match ignores case and surrounding whitespace, and a null expected ID is
                    // compared as "", so it matches only an empty or blank uniqueid.
                    if (!TryGetString(root, "uniqueid", out string uid) || !string.Equals((uid ?? "").Trim(), (expectedUniqueId ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    { failReason = "license is bound to a different UniqueID"; return false; }

                    // Expiry is optional: a missing exp, a non-number or a value outside a long
                    // skips the check. exp is Unix seconds, so exp = 1000 fails once the clock
                    // passes 1000.
                    if (root.TryGetProperty("exp", out var expEl) && expEl.ValueKind == JsonValueKind.Number && expEl.TryGetInt64(out long exp))
                    {
                        if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() > exp) { failReason = "license expired"; return false; }
                    }
                }

                json = Encoding.UTF8.GetString(payload);
                return true;
            }
            catch (Exception ex) { failReason = "exception: " + ex.Message; return false; }
        }

        /// <summary>
        /// Only a string-valued property succeeds; a number, JSON null or a missing property
        /// returns false.
        /// </summary>
        private static bool TryGetString(JsonElement root, string name, out string value)
        {
            value = null;
            if (root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String) { value = el.GetString(); return true; }
            return false;
        }
    }
}
