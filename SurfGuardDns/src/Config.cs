/*
 * Reads the service's settings file with plain string searches, not a JSON parser. Load takes the
 * upstream address and the safeSearch flag, then uses MatchBrace to cut out the categories object
 * and walks it one entry at a time. ExtractStringValue and ExtractBoolValue find the first
 * occurrence of a quoted key in the text they are given, so for categories they only see one
 * entry's body. Missing or unreadable values fall back to defaults rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SurfGuardDns
{
    /// <summary>
    /// Single tiny config for the DNS service. Layout:
    ///
    ///   {
    ///     "upstream":   "1.1.1.1",
    ///     "safeSearch": false,
    ///     "categories": {
    ///       "malware":     { "enabled": true,  "file": "blocklists/malware.txt" },
    ///       "trackers":    { "enabled": false, "file": "blocklists/trackers.txt" },
    ///       "ads":         { "enabled": true,  "file": "blocklists/ads.txt" },
    ///       "adult":       { "enabled": false, "file": "blocklists/adult.txt" },
    ///       "gambling":    { "enabled": false, "file": "blocklists/gambling.txt" },
    ///       "annoyances":  { "enabled": false, "file": "blocklists/annoyances.txt" },
    ///       "doh_bypass":  { "enabled": false, "file": "blocklists/doh_bypass.txt" }
    ///     }
    ///   }
    /// </summary>
    public sealed class Config
    {
        /// <summary>
        /// Name comes from the entry's key. File is null when the body has no "file" string.
        /// </summary>
        public sealed class CategoryEntry { public string Name; public bool Enabled; public string File; }

        /// <summary>
        /// Filled in file order. It stays empty when the file or the categories object is missing.
        /// </summary>
        public List<CategoryEntry> Categories = new List<CategoryEntry>();
        public string Upstream = "1.1.1.1";
        // Off by default.
        public bool SafeSearch;

        public static Config Load(string path)
        {
            var c = new Config();
            if (!File.Exists(path)) return c;
            var s = File.ReadAllText(path);
            // Upstream — "upstream": "1.1.1.1" (regex-free manual parse).
            var upstream = ExtractStringValue(s, "\"upstream\"");
            // An absent or empty upstream value keeps the default.
            if (!string.IsNullOrEmpty(upstream)) c.Upstream = upstream;
            c.SafeSearch = ExtractBoolValue(s, "\"safeSearch\"");

            // Walk past the opening of the "categories" object.
            int catIdx = s.IndexOf("\"categories\"", StringComparison.Ordinal);
            if (catIdx < 0) return c;
            int objOpen = s.IndexOf('{', catIdx);
            if (objOpen < 0) return c;
            int objClose = MatchBrace(s, objOpen);
            if (objClose < 0) return c;
            // cat holds only the text between the categories braces, so the entry loop never sees
            // top-level keys.
            string cat = s.Substring(objOpen + 1, objClose - objOpen - 1);

            // Each category entry is `"name": { "enabled": true|false, "file": "..." }`
            int p = 0;
            while (p < cat.Length)
            {
                int q1 = cat.IndexOf('"', p);
                if (q1 < 0) break;
                int q2 = cat.IndexOf('"', q1 + 1);
                if (q2 < 0) break;
                // The entry name is whatever sits between the next pair of quotes, e.g. ads in
                // "ads": { ... }.
                string name = cat.Substring(q1 + 1, q2 - q1 - 1);
                int inner = cat.IndexOf('{', q2);
                if (inner < 0) break;
                int innerEnd = MatchBrace(cat, inner);
                if (innerEnd < 0) break;
                string body = cat.Substring(inner + 1, innerEnd - inner - 1);
                var entry = new CategoryEntry();
                entry.Name    = name;
                entry.Enabled = ExtractBoolValue(body, "\"enabled\"");
                entry.File    = ExtractStringValue(body, "\"file\"");
                c.Categories.Add(entry);
                // Resume after this entry's closing brace so the next search starts at the
                // following key.
                p = innerEnd + 1;
            }
            return c;
        }

        private static int MatchBrace(string s, int open)
        {
            // Counts nesting from the opening brace. For {a{b}c} depth goes 1, 2, 1, 0, and the
            // index of the last brace is returned. The result is -1 if depth never gets back to
            // zero.
            int depth = 0;
            for (int i = open; i < s.Length; i++)
            {
                if (s[i] == '{') depth++;
                else if (s[i] == '}') { depth--; if (depth == 0) return i; }
            }
            return -1;
        }
        private static string ExtractStringValue(string s, string keyQuoted)
        {
            int k = s.IndexOf(keyQuoted, StringComparison.Ordinal);
            if (k < 0) return null;
            int colon = s.IndexOf(':', k);
            if (colon < 0) return null;
            int q1 = s.IndexOf('"', colon);
            if (q1 < 0) return null;
            int q2 = s.IndexOf('"', q1 + 1);
            if (q2 < 0) return null;
            // Doubled backslashes are collapsed, so a path written as C:\\lists in the file comes
            // back as C:\lists.
            return s.Substring(q1 + 1, q2 - q1 - 1).Replace("\\\\", "\\");
        }
        private static bool ExtractBoolValue(string s, string keyQuoted)
        {
            int k = s.IndexOf(keyQuoted, StringComparison.Ordinal);
            if (k < 0) return false;
            int colon = s.IndexOf(':', k);
            if (colon < 0) return false;
            // The value runs from the colon to the next comma or closing brace. For "enabled":
            // True } that is " True ", which trims and lowercases to true. Any other text, or a
            // missing key, gives false.
            int end = s.IndexOfAny(new[] { ',', '}' }, colon);
            if (end < 0) end = s.Length;
            string v = s.Substring(colon + 1, end - colon - 1).Trim().ToLowerInvariant();
            return v == "true";
        }
    }
}
