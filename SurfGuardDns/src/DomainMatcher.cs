using System;
using System.Collections.Generic;
using System.IO;

namespace SurfGuardDns
{
    /// <summary>
    /// DomainMatcher loads one or more category blocklist files (hosts-format) into a dictionary
    /// keyed by lowercase domain → category name. Lookups are suffix-aware: a request for
    /// "ads.tracker.com" matches category for "ads.tracker.com" or for the parent "tracker.com".
    ///
    /// Hosts-format supported: "0.0.0.0 domain", "127.0.0.1 domain", "domain" (ABP-style subset).
    /// Lines starting with '#' or '!' are skipped. Trailing inline comments are stripped.
    ///
    /// Whitelist semantics: domains in allowlist.txt override any blocklist match (and its
    /// subdomains). The allowlist is checked before the blocklist on every lookup.
    /// </summary>
    public sealed class DomainMatcher
    {
        /// <summary>
        /// Keys compare case-insensitively. Each value is the category of the first loaded file
        /// that listed the domain.
        /// </summary>
        private readonly Dictionary<string, string> _map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _allow = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public int TotalCount { get { return _map.Count; } }
        public int AllowCount { get { return _allow.Count; } }
        public IReadOnlyDictionary<string, int> Counts { get { return _counts; } }

        /// <summary>Load a category file. Per-entry category name is used (first-loaded wins on conflicts).</summary>
        public void LoadCategory(string category, string path)
        {
            // A missing file still records a zero count, so the startup log lists the category
            // with 0 domains instead of skipping it.
            if (!File.Exists(path)) { _counts[category] = 0; return; }
            int added = 0;
            foreach (var raw in File.ReadAllLines(path))
            {
                var d = Normalize(raw);
                if (d == null) continue;
                // Duplicates are neither re-tagged nor counted. The earlier-loaded category keeps
                // the domain, so the category order in the config decides attribution.
                if (!_map.ContainsKey(d)) { _map[d] = category; added++; }
            }
            _counts[category] = added;
        }

        public void LoadAllowlist(string path)
        {
            if (!File.Exists(path)) return;
            foreach (var raw in File.ReadAllLines(path))
            {
                var d = Normalize(raw);
                if (d != null) _allow.Add(d);
            }
        }

        /// <summary>Returns category name on match, null if not blocked.</summary>
        public string MatchCategory(string host)
        {
            if (string.IsNullOrEmpty(host)) return null;
            // The trailing root dot is removed so "example.com." matches the stored "example.com".
            host = host.ToLowerInvariant().TrimEnd('.');
            // Allowlist takes precedence
            if (_allow.Contains(host)) return null;
            // Walk up the labels: a.b.c.tld → b.c.tld → c.tld → tld
            int dot = 0;
            // Starting each search one past the previous dot yields every parent suffix in turn.
            // For "a.b.c" this checks "b.c", then "c".
            while ((dot = host.IndexOf('.', dot + 1)) > 0)
            {
                // Every allowlist suffix is checked before any blocklist lookup, so an allowlisted
                // parent overrides a blocklisted subdomain.
                if (_allow.Contains(host.Substring(dot + 1))) return null;
            }
            string cat;
            // The exact name is tried before its parents, so the most specific blocklist entry
            // decides the category.
            if (_map.TryGetValue(host, out cat)) return cat;
            dot = 0;
            while ((dot = host.IndexOf('.', dot + 1)) > 0)
            {
                if (_map.TryGetValue(host.Substring(dot + 1), out cat)) return cat;
            }
            return null;
        }

        public bool IsBlocked(string host) { return MatchCategory(host) != null; }

        /// <summary>
        /// Parse one line. Supports:
        ///   "# comment"           → skip
        ///   "0.0.0.0 domain.tld"  → hosts format
        ///   "127.0.0.1 domain.tld"→ hosts format
        ///   "||domain.tld^"       → AdBlock-style (common in StevenBlack/AdAway/oisd)
        ///   "domain.tld"          → bare domain
        ///   inline "#comment"     → stripped
        /// </summary>
        private static string Normalize(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // Tabs count as spaces, so a hosts line may separate address and domain with either.
            var line = raw.Trim().Replace('\t', ' ');
            if (line.StartsWith("#") || line.StartsWith("!")) return null;
            // Each prefix includes exactly one trailing space; the substring lengths 8 and 10 are
            // the prefix lengths including that space.
            if (line.StartsWith("0.0.0.0 ")) line = line.Substring(8);
            else if (line.StartsWith("127.0.0.1 ")) line = line.Substring(10);
            else if (line.StartsWith("||"))
            {
                // AdBlock-style: take up to first ^ or / or $ or |
                int end = line.IndexOfAny(new[] { '^', '/', '$', '|' }, 2);
                // If no delimiter follows the leading "||", the rest of the line is taken as the
                // domain.
                line = end > 2 ? line.Substring(2, end - 2) : line.Substring(2);
            }
            int hash = line.IndexOf('#');
            // A '#' at position 0 was already rejected above, so only a later '#' is treated as an
            // inline comment.
            if (hash > 0) line = line.Substring(0, hash).Trim();
            line = line.Trim().ToLowerInvariant().TrimEnd('.');
            // Lines that still hold a space (several names on one hosts line) or a slash (URLs)
            // are dropped rather than guessed at.
            if (line.Length == 0 || line.Contains(" ") || line.Contains("/")) return null;
            // Single-label names are never stored, so a bare TLD entry cannot block a whole TLD.
            if (!line.Contains(".")) return null;   // no TLD = not a valid hostname
            return line;
        }
    }
}
