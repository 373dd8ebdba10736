using System.Text.RegularExpressions;

namespace DroppedAndLost.Core
{
    /// <summary>
    /// Identity keys. Ids arriving from different sources are normalised to one pairing key
    /// before they are compared or stored — Normalize() over every id read from ledgers and
    /// per-player files.
    /// </summary>
    public static class AccountId
    {
        /// <summary>Extracts the bare pairing key. Empty raw in -> empty out.</summary>
        public static string Normalize(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            // The first run of six or more digits anywhere wins, so "ab1234567x" gives "1234567".
            // Input with no such run is trimmed and lowercased instead, so " Bob " gives "bob".
            Match m = Digits.Match(raw);       // anywhere; never anchored
            return m.Success ? m.Value : raw.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Digit runs shorter than six are not taken as a key.
        /// </summary>
        private static readonly Regex Digits = new Regex(@"\d{6,}", RegexOptions.Compiled);
    }
}
