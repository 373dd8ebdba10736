using System;
using System.Collections.Generic;

namespace DroppedAndLost.Core
{
    /// <summary>
    /// Forced world-key overrides. Entries are normalised (trimmed, whitespace runs
    /// collapsed, lowercased) and then compared string-exactly: "points.pow = 5.5" and
    /// "points.pow = 5.50" are DIFFERENT entries — numerically equal, string-unequal.
    /// There are no synonyms, aliases, pipes, or operators.
    /// </summary>
    public static class ForcedKeys
    {
        public const int MaxEntries = 32;

        /// <summary>
        /// Parses the text-settings entry into normalised "key" / "key = value" entries,
        /// ';' or ',' or newline separated. Empty/whitespace/control-character entries
        /// are ignored; duplicate KEY names keep the FIRST occurrence and record a
        /// warning; more than MaxEntries are clamped in document order, also with a
        /// warning for the caller to log.
        /// </summary>
        public static List<string> Parse(string raw, List<string> warnings)
        {
            var result = new List<string>();
            var keys = new HashSet<string>(StringComparer.Ordinal); // key names are already lowered
            if (string.IsNullOrWhiteSpace(raw)) return result;

            // Splitting on both '\r' and '\n' means CRLF text yields no leftover carriage returns.
            // Empty pieces from adjacent separators are dropped.
            string[] parts = raw.Split(new[] { ';', ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                // trim + collapse internal whitespace runs + lowercase, so string-exact
                // comparison is done on one canonical spelling per entry
                string e = string.Join(" ", parts[i].Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
                if (e.Length == 0) continue;

                bool hasControl = false;
                foreach (char c in e)
                {
                    // Tabs and spaces were already removed by the collapse, so only other control
                    // characters reach this check.
                    if (char.IsControl(c)) { hasControl = true; break; }
                }
                if (hasControl)
                {
                    if (warnings != null) warnings.Add("World.ForcedKeys: ignored an entry with control characters.");
                    continue;
                }

                string key = KeyName(e);
                // The duplicate check runs before the cap, so a repeated key after the limit still
                // warns as a duplicate.
                if (!keys.Add(key))
                {
                    if (warnings != null) warnings.Add("World.ForcedKeys: '" + key + "' listed twice; the first one is used.");
                    continue;
                }
                // Breaks at the first new key past the limit, so this warning is added at most
                // once.
                if (result.Count >= MaxEntries)
                {
                    if (warnings != null) warnings.Add("World.ForcedKeys: only the first " + MaxEntries + " entries are used.");
                    break;
                }
                result.Add(e);
            }
            return result;
        }

        /// <summary>Key name of a normalised entry: everything before the first space, else the whole entry.</summary>
        public static string KeyName(string entry)
        {
            int sp = entry.IndexOf(' ');
            // Normalised entries never start with a space, so "points.pow = 5.5" gives
            // "points.pow".
            return sp > 0 ? entry.Substring(0, sp) : entry;
        }

        /// <summary>
        /// The world keys with every forced entry's key removed, then the forced entries
        /// appended.
        /// </summary>
        public static List<string> Merge(IEnumerable<string> worldKeys, IList<string> forced)
        {
            var have = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < forced.Count; i++) have.Add(KeyName(forced[i]));

            var merged = new List<string>();
            foreach (string line in worldKeys)
            {
                // The world line is lowercased only for the lookup. The line is kept in its own
                // spelling.
                if (!have.Contains(KeyName((line ?? "").ToLowerInvariant()))) merged.Add(line);
            }
            // Forced entries always come last, after every surviving world key.
            merged.AddRange(forced);
            return merged;
        }
    }
}
