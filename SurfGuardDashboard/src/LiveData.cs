/*
 * Reads the local DNS filter's activity log, upstream-address file, config and service log, and
 * turns them into one JavaScript statement that assigns a JSON-like object to window.SG. Build
 * reads each source in turn, and each has its own try block, so a missing or unreadable file
 * leaves that section at its defaults instead of failing the whole snapshot. Extract,
 * ExtractBoolValue and ExtractBoolNear are plain string scans rather than a JSON parser. Escape
 * only doubles backslashes and quotes before values go into the output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Text;

internal static class LiveData {
    public static string Build(string appDir) {
        string pd = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        string dataDir = Path.Combine(pd, "SurfGuardDns");
        // The install directory is the parent of appDir, and config.json and upstream-dns.txt are
        // read from there; GetFullPath resolves the ".." segment.
        string installDir = Path.GetFullPath(Path.Combine(appDir, ".."));
        string cfg = Path.Combine(installDir, "config.json");
        string upstreamFile = Path.Combine(installDir, "upstream-dns.txt");
        string logFile = Path.Combine(dataDir, "activity.jsonl");

        // Counts and recents
        Dictionary<string, long> counts = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // Seeding each category with zero makes it appear in counts even when the log has no
        // entries for it; a category seen only in the log is added by the counting loop.
        counts["malware"] = 0;
        counts["trackers"] = 0;
        counts["ads"] = 0;
        counts["annoyances"] = 0;
        counts["adult"] = 0;
        counts["safesearch"] = 0;
        long totalToday = 0;
        List<string> recent = new List<string>();

        if (File.Exists(logFile)) {
            // Any read or parse failure is swallowed, keeping whatever was counted before it.
            try {
                // ReadWrite and Delete sharing let the log be read while another process still
                // holds it open for writing or removes it.
                using (FileStream fs = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader sr = new StreamReader(fs)) {
                    // Only entries whose ts begins with today's local date in this yyyy-MM-dd form
                    // are counted; the rest still go to recent.
                    string today = DateTime.Now.ToString("yyyy-MM-dd");
                    string line;
                    while ((line = sr.ReadLine()) != null) {
                        string ts = Extract(line, "\"ts\":\"");
                        string cat = Extract(line, "\"cat\":\"");
                        string host = Extract(line, "\"host\":\"");
                        // Lines missing any of the three fields are skipped entirely, for both
                        // counts and recent.
                        if (ts == null || cat == null || host == null) continue;
                        if (ts.StartsWith(today)) {
                            // TryGetValue leaves v at 0 for an unseen category, so a new category
                            // starts at 1.
                            long v; counts.TryGetValue(cat, out v);
                            counts[cat] = v + 1;
                            totalToday++;
                        }
                        recent.Add("{\"ts\":\"" + ts + "\",\"cat\":\"" + cat + "\",\"host\":\"" + Escape(host) + "\"}");
                        // Dropping index 0 keeps the last 200 valid lines of the file, oldest
                        // first; with 250 valid lines, the first 50 are discarded.
                        if (recent.Count > 200) recent.RemoveAt(0);
                    }
                }
            } catch {}
        }

        // Upstream
        string upstream = "1.1.1.1";
        // The first non-empty, non-comment line that parses as an IP address wins, and loopback
        // entries are passed over; without a match the default stays.
        try {
            if (File.Exists(upstreamFile)) {
                foreach (string ln in File.ReadAllLines(upstreamFile)) {
                    string t = ln.Trim();
                    if (t.Length == 0 || t.StartsWith("#")) continue;
                    if (t == "127.0.0.1" || t == "::1") continue;
                    System.Net.IPAddress pa;
                    if (System.Net.IPAddress.TryParse(t, out pa)) { upstream = t; break; }
                }
            }
        } catch {}

        // Config
        Dictionary<string, bool> enabled = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        enabled["malware"] = true; enabled["trackers"] = true; enabled["ads"] = true;
        enabled["annoyances"] = true; enabled["adult"] = true;
        bool safeSearch = false;
        try {
            if (File.Exists(cfg)) {
                string cfgText = File.ReadAllText(cfg);
                foreach (string k in new string[] { "malware", "trackers", "ads", "annoyances", "adult" }) {
                    // Each category keeps its true default unless the config names it; see
                    // ExtractBoolNear.
                    enabled[k] = ExtractBoolNear(cfgText, "\"" + k + "\"", enabled[k]);
                }
                // A missing safeSearch key yields false.
                safeSearch = ExtractBoolValue(cfgText, "\"safeSearch\"");
            }
        } catch {}

        // Service state
        string svcState = QueryService("SurfGuardDns");

        // Uptime / process info
        long uptimeSec = 0;
        try {
            string logService = Path.Combine(dataDir, "service.log");
            if (File.Exists(logService)) {
                // Uptime is measured from the time stamp of the last "starting" line; a "stopping"
                // line after it means the service is not up, and uptime stays 0.
                using (FileStream fs = new FileStream(logService, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader sr = new StreamReader(fs)) {
                    string line;
                    DateTime? started = null;
                    while ((line = sr.ReadLine()) != null) {
                        // The first 19 characters are the time stamp; a line whose prefix does not
                        // parse throws, and the catch below leaves uptime at 0.
                        if (line.EndsWith("=== SurfGuardDns service starting ===")) started = DateTime.ParseExact(line.Substring(0, 19), "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                        else if (line.EndsWith("=== SurfGuardDns service stopping ===")) started = null;
                    }
                    // Seconds between now and the last start, truncated toward zero.
                    if (started.HasValue) uptimeSec = (long)(DateTime.Now - started.Value).TotalSeconds;
                }
            }
        } catch {}

        // Build payload
        StringBuilder b = new StringBuilder(2048);
        // The "window.SG = " prefix and the trailing semicolon make the result a script statement
        // rather than bare JSON.
        b.Append("window.SG = ");
        b.Append("{ ");
        b.Append("\"generatedAt\":\"").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("\",");
        b.Append("\"upstream\":\"").Append(Escape(upstream)).Append("\",");
        b.Append("\"svcState\":\"").Append(Escape(svcState)).Append("\",");
        b.Append("\"uptimeSec\":").Append(uptimeSec).Append(",");
        b.Append("\"safeSearch\":").Append(safeSearch ? "true" : "false").Append(",");
        b.Append("\"enabled\":{");
        // first suppresses the comma before the first pair, so the object has no leading
        // separator.
        bool first = true;
        foreach (KeyValuePair<string, bool> kv in enabled) {
            if (!first) b.Append(",");
            b.Append("\"").Append(kv.Key).Append("\":").Append(kv.Value ? "true" : "false");
            first = false;
        }
        b.Append("},");
        b.Append("\"counts\":{");
        first = true;
        foreach (KeyValuePair<string, long> kv in counts) {
            if (!first) b.Append(",");
            b.Append("\"").Append(kv.Key).Append("\":").Append(kv.Value);
            first = false;
        }
        b.Append("},");
        b.Append("\"totalToday\":").Append(totalToday).Append(",");
        // Recent entries are already serialized objects, so joining them with commas forms the
        // array.
        b.Append("\"recent\":[").Append(String.Join(",", recent.ToArray())).Append("]");
        b.Append(" };\n");
        return b.ToString();
    }

    /// <summary>
    /// Returns the service's status name, such as Running or Stopped; any exception, including one
    /// for a service that does not exist, reports NotInstalled.
    /// </summary>
    private static string QueryService(string name) {
        try {
            using (ServiceController sc = new ServiceController(name)) {
                return sc.Status.ToString();
            }
        } catch {
            return "NotInstalled";
        }
    }

    /// <summary>
    /// Returns the text between key and the next double quote, or null if either is absent; for the
    /// key "cat":" in {"cat":"ads","host":"x.test"} it returns ads.
    /// </summary>
    private static string Extract(string line, string key) {
        int i = line.IndexOf(key, StringComparison.Ordinal);
        if (i < 0) return null;
        int start = i + key.Length;
        int end = line.IndexOf('"', start);
        if (end < 0) return null;
        return line.Substring(start, end - start);
    }

    /// <summary>
    /// Null becomes an empty string; backslashes are doubled before quotes are escaped, so the
    /// backslashes added for quotes are not doubled again.
    /// </summary>
    private static string Escape(string s) {
        if (s == null) return "";
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    /// <summary>
    /// Takes the text after the first colon that follows the key, up to the next comma, closing
    /// brace or end, then trims and lower-cases it; only "true" counts, so "safeSearch": True }
    /// gives true and a missing key gives false.
    /// </summary>
    private static bool ExtractBoolValue(string s, string keyQuoted) {
        int i = s.IndexOf(keyQuoted, StringComparison.Ordinal);
        if (i < 0) return false;
        int colon = s.IndexOf(':', i);
        if (colon < 0) return false;
        int end = s.IndexOfAny(new char[] { ',', '}' }, colon);
        if (end < 0) end = s.Length;
        string val = s.Substring(colon + 1, end - colon - 1).Trim().ToLowerInvariant();
        return val == "true";
    }

    /// <summary>
    /// Finds the category name, then the next brace pair after it, and reads "enabled" inside; for
    /// "ads": { "enabled": false } the inner text is { "enabled": false } and the result is false.
    /// Without the name or braces the default is returned, but an object lacking "enabled" gives
    /// false.
    /// </summary>
    private static bool ExtractBoolNear(string s, string catQuoted, bool defaultValue) {
        int i = s.IndexOf(catQuoted, StringComparison.Ordinal);
        if (i < 0) return defaultValue;
        // Look for the enabled flag in the surrounding object.
        int open = s.IndexOf('{', i);
        if (open < 0) return defaultValue;
        int close = s.IndexOf('}', open);
        if (close < 0) return defaultValue;
        string inner = s.Substring(open, close - open + 1);
        return ExtractBoolValue(inner, "\"enabled\"");
    }
}
