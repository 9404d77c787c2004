using System;
using System.Collections.Generic;
using System.Net;

namespace SurfGuardDns
{
    /// <summary>
    /// SafeSearch — DNS-level redirection for search engines. When enabled
    /// (config safeSearch=true), DNS queries for the search hosts below
    /// return their "safe mode" IP.
    ///
    /// The DNS proxy intercepts queries for any host in <see cref="_map"/>
    /// and synthesizes a reply that points the host at the safe IP instead
    /// of resolving the real domain.
    ///
    /// Note: this only rewrites DNS answers — HTTP 403/redirect logic is
    /// per-host and not done here.
    /// </summary>
    public static class SafeSearch
    {
        // Host → safe-mode IPv4. SafeSearch ON = explicit content blocked at search engine.
        //   Google:  forcesafesearch.google.com 216.239.38.120
        //   Bing:    strict.bing.com 204.79.197.220
        //   YouTube: 216.239.38.120 (same address as Google)
        private static readonly Dictionary<string, IPAddress> _map = Build();

        /// <summary>
        /// Checks whether a DNS query is for a SafeSearch-managed host.
        /// Returns true and outputs the safe IP, or false if no override.
        /// </summary>
        public static bool TryGetIp(string host, out IPAddress ip)
        {
            if (string.IsNullOrEmpty(host)) { ip = null; return false; }
            // Only exact host names match, with no suffix walk; a subdomain not in the map is
            // resolved normally.
            return _map.TryGetValue(host.ToLowerInvariant().TrimEnd('.'), out ip);
        }

        /// <summary>Returns true if the given host is in the SafeSearch map.</summary>
        public static bool IsSafeSearchHost(string host)
        {
            IPAddress _;
            return TryGetIp(host, out _);
        }

        private static Dictionary<string, IPAddress> Build()
        {
            var m = new Dictionary<string, IPAddress>(StringComparer.OrdinalIgnoreCase);
            var googleSafe = IPAddress.Parse("216.239.38.120"); // forcesafesearch.google.com
            // Google + every listed ccTLD, so bookmarked ccTLD shortcuts like
            // google.co.in / google.co.uk are covered as well.
            foreach (var host in GoogleHosts())
            {
                // The indexer is used, so a later duplicate host overwrites an earlier one instead
                // of throwing.
                m[host] = googleSafe;
            }
            var bingSafe = IPAddress.Parse("204.79.197.220"); // strict.bing.com
            m["www.bing.com"] = bingSafe;
            m["bing.com"] = bingSafe;
            m["cn.bing.com"] = bingSafe;
            m["www.bing.co.in"] = bingSafe; m["bing.co.in"] = bingSafe;
            // YouTube — separate subdomain mapping (uses Google strict pool too)
            m["www.youtube.com"] = googleSafe; m["youtube.com"] = googleSafe;
            m["m.youtube.com"] = googleSafe;
            m["youtubei.googleapis.com"] = googleSafe;
            m["youtube.googleapis.com"] = googleSafe;
            // DuckDuckGo
            var ddgSafe = IPAddress.Parse("40.89.244.238");
            m["duckduckgo.com"] = ddgSafe; m["www.duckduckgo.com"] = ddgSafe;
            return m;
        }

        /// <summary>Google search hosts (www., bare and encrypted.) for every listed ccTLD.</summary>
        private static IEnumerable<string> GoogleHosts()
        {
            // Each of these 36 suffixes yields 3 hosts, giving 108 map entries.
            var tlds = new[] {
                "com", "co.in", "co.uk", "com.au", "ca", "de", "fr", "es", "it", "nl",
                "com.br", "com.mx", "co.jp", "co.kr", "com.hk", "com.tw", "com.sg",
                "ae", "sa", "ru", "pl", "cz", "at", "ch", "se", "no", "dk", "fi", "com.tr",
                "com.eg", "co.za", "ie", "gr", "pt", "hu", "ro"
            };
            foreach (var tld in tlds)
            {
                yield return "www.google." + tld;
                yield return "google." + tld;
                yield return "encrypted.google." + tld;
            }
        }
    }
}
