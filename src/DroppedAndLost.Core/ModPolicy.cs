/*
 * Builds a case-insensitive table of mod rules, keyed by mod id, from fixed allowed and required
 * id lists plus a line-based text list. Evaluate then checks a client's reported mods against that
 * table. Each problem is sorted into one of the four lists of a ModVerdict: not allowed, wrong
 * version, modified file, or missing. Ok is true only when all four lists are empty, and Describe
 * turns them into one short message.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DroppedAndLost.Core
{
    /// <summary>One mod as a client reports it.</summary>
    public sealed class ReportedMod
    {
        public string Guid, Version, Hash;
    }

    /// <summary>The verdict for one joining client.</summary>
    public sealed class ModVerdict
    {
        /// <summary>
        /// These lists are filled by ModPolicy.Evaluate. The references are readonly, but their
        /// contents are not.
        /// </summary>
        public readonly List<string> Extra = new List<string>();         // installed, not allowed
        public readonly List<string> WrongVersion = new List<string>();  // allowed by id, wrong version
        public readonly List<string> WrongHash = new List<string>();     // allowed, wrong hash
        public readonly List<string> Missing = new List<string>();       // required, not installed

        public bool Ok { get { return Extra.Count == 0 && WrongVersion.Count == 0 && WrongHash.Count == 0 && Missing.Count == 0; } }

        /// <summary>Short human-readable summary for chat/kick messages.</summary>
        public string Describe()
        {
            var sb = new StringBuilder();
            Part(sb, "not allowed", Extra);
            Part(sb, "wrong version", WrongVersion);
            Part(sb, "modified file", WrongHash);
            Part(sb, "missing", Missing);
            // Returns "ok" when all four lists are empty; otherwise the non-empty groups are
            // joined with "; ".
            return sb.Length == 0 ? "ok" : sb.ToString();
        }

        private static void Part(StringBuilder sb, string label, List<string> items)
        {
            if (items.Count == 0) return;
            if (sb.Length > 0) sb.Append("; ");
            sb.Append(label).Append(": ");
            // Shows at most four names per group, e.g. six extra mods give "not allowed: a, b, c,
            // d (+2 more)".
            for (int i = 0; i < items.Count && i < 4; i++) { if (i > 0) sb.Append(", "); sb.Append(items[i]); }
            if (items.Count > 4) sb.Append(" (+").Append(items.Count - 4).Append(" more)");
        }
    }

    /// <summary>
    /// Allowed and required client mods. One mod per line: "[+]id[|version[|hash]]";
    /// a leading '+' marks the mod required, "*" or an empty version accepts any version,
    /// '#' starts a comment.
    /// </summary>
    public sealed class ModPolicy
    {
        /// <summary>
        /// Ids that differ only in case share one rule, and a later definition replaces an earlier
        /// one.
        /// </summary>
        private readonly Dictionary<string, Rule> _rules = new Dictionary<string, Rule>(StringComparer.OrdinalIgnoreCase);

        public int Count { get { return _rules.Count; } }

        public static ModPolicy Parse(string text, IEnumerable<string> alwaysAllowed, IEnumerable<string> alwaysRequired, List<string> warnings)
        {
            var policy = new ModPolicy();
            if (alwaysAllowed != null)
            {
                foreach (string id in alwaysAllowed) policy._rules[id] = new Rule();
            }
            if (alwaysRequired != null)
            {
                // Required ids are seeded after allowed ids, so an id listed in both lists ends up
                // required.
                foreach (string id in alwaysRequired) policy._rules[id] = new Rule { Required = true };
            }
            if (string.IsNullOrEmpty(text)) return policy;

            int lineNo = 0;
            // Splitting only on '\n' is enough for CRLF text, because the Trim on the next line
            // removes any trailing '\r'.
            foreach (string raw in text.Split('\n'))
            {
                lineNo++;
                string line = raw.Trim();
                // A '#' anywhere cuts off the rest of the line, including inside a version or hash
                // field.
                int comment = line.IndexOf('#');
                if (comment >= 0) line = line.Substring(0, comment).Trim();
                if (line.Length == 0) continue;

                bool required = false;
                // Trimming after removing '+' means "+ id" and "+id" are treated the same.
                if (line[0] == '+')
                {
                    required = true;
                    line = line.Substring(1).Trim();
                }

                string[] f = line.Split('|');
                string id = f[0].Trim();
                if (id.Length == 0)
                {
                    if (warnings != null) warnings.Add("Mod list line " + lineNo + " has no mod id; skipped.");
                    continue;
                }

                string version = f.Length > 1 ? f[1].Trim() : "";
                // The hash is lowercased here, and Evaluate also compares hashes ignoring case.
                string hash = f.Length > 2 ? f[2].Trim().ToLowerInvariant() : "";
                if (f.Length > 3 && warnings != null) warnings.Add("Mod list line " + lineNo + " has extra fields; ignored.");

                // a mod that was already required stays required
                Rule previous;
                // A later line cannot make a mod optional again, but it does replace the version
                // and hash. For example, "+a|1" followed by "a|2" leaves a required with version
                // 2.
                bool keepRequired = required || (policy._rules.TryGetValue(id, out previous) && previous.Required);
                policy._rules[id] = new Rule
                {
                    Version = version.Length == 0 || version == "*" ? null : version,
                    Hash = hash.Length == 0 ? null : hash,
                    Required = keepRequired
                };
            }
            return policy;
        }

        public ModVerdict Evaluate(IEnumerable<ReportedMod> reported)
        {
            var verdict = new ModVerdict();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ReportedMod mod in reported)
            {
                // A null Guid is looked up, and recorded as seen, under the empty id.
                string id = mod.Guid ?? "";
                seen.Add(id);
                Rule rule;
                if (!_rules.TryGetValue(id, out rule))
                {
                    verdict.Extra.Add(id);
                    continue;
                }
                // A null rule version accepts any reported version. Otherwise a null or different
                // reported version, compared ignoring case, is listed together with the version
                // needed.
                if (rule.Version != null && !string.Equals(rule.Version, mod.Version, StringComparison.OrdinalIgnoreCase))
                    verdict.WrongVersion.Add(id + " " + mod.Version + " (need " + rule.Version + ")");
                if (rule.Hash != null && !string.Equals(rule.Hash, mod.Hash, StringComparison.OrdinalIgnoreCase))
                    verdict.WrongHash.Add(id);
            }
            // Only required ids absent from the report count as Missing. A required mod that is
            // present with the wrong version or hash appears only in those lists.
            foreach (KeyValuePair<string, Rule> r in _rules)
            {
                if (r.Value.Required && !seen.Contains(r.Key)) verdict.Missing.Add(r.Key);
            }
            return verdict;
        }

        private sealed class Rule
        {
            public string Version;      // null = any version
            public string Hash;         // null = any file
            public bool Required;
        }
    }
}
