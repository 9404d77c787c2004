/*
 * Runs the DNS proxy as a Windows service. OnStart creates a data folder under the machine-wide
 * application data directory and opens an append-only service log and a JSON-lines activity log.
 * BootstrapFromExeDir then builds the domain matcher from the config and blocklists beside the
 * executable, picks an upstream, wires the proxy's events to both logs and binds it to loopback
 * port 53. The proxy's callbacks arrive on other threads, so each writer has its own lock. OnStop
 * stops the proxy before closing the writers.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;

namespace SurfGuardDns
{
    /// <summary>
    /// Windows service wrapper for the SurfGuard DNS proxy.
    /// </summary>
    public sealed class SurfGuardService : ServiceBase
    {
        public const string ServiceName_ = "SurfGuardDns";
        private DnsProxy _proxy;
        private StreamWriter _log, _activity;
        private string _dataDir;
        /// <summary>
        /// With separate locks, block events and diagnostic lines from proxy worker threads don't
        /// wait on each other, and writes to the same file never overlap.
        /// </summary>
        private readonly object _logLock = new object();
        private readonly object _actLock = new object();

        public SurfGuardService()
        {
            ServiceName = ServiceName_;
            CanStop = true;
            CanShutdown = true;
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                _dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ServiceName_);
                if (!Directory.Exists(_dataDir)) Directory.CreateDirectory(_dataDir);
                // AutoFlush puts each entry on disk as soon as it is written, so the files can be
                // read while the service runs.
                _log = new StreamWriter(Path.Combine(_dataDir, "service.log"), append: true) { AutoFlush = true };
                _activity = new StreamWriter(Path.Combine(_dataDir, "activity.jsonl"), append: true) { AutoFlush = true };
                try {
                    // Everyone: read-only on the data dir so logs can be read without admin rights.
                    var sec = new DirectorySecurity();
                    sec.AddAccessRule(new FileSystemAccessRule(
                        new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                        FileSystemRights.ReadAndExecute,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow));
                    var di = new DirectoryInfo(_dataDir);
                    di.SetAccessControl(sec);
                } catch { /* non-fatal — service still works, readers get less access */ }
                Log("=== SurfGuardDns service starting ===");
                // A failed bootstrap stops the service instead of throwing. The reason has already
                // been written to service.log.
                if (!BootstrapFromExeDir(exeDir, out _proxy)) { Log("[FATAL] bootstrap failed — see above"); Stop(); return; }
                Log("[READY] filtering on 127.0.0.1:53");
            }
            catch (Exception ex)
            {
                Log("[FATAL] OnStart: " + ex);
                // Rethrown after logging so the start itself is reported as failed.
                throw;
            }
        }

        protected override void OnStop()
        {
            try
            {
                Log("=== SurfGuardDns service stopping ===");
                if (_proxy != null) _proxy.Stop();
                // The proxy is stopped first so no new block events arrive. Closing under _actLock
                // waits for any WriteActivity already running, and later calls see null and
                // return.
                lock (_actLock) { if (_activity != null) { _activity.Close(); _activity = null; } }
                if (_log != null) { _log.Flush(); _log.Close(); _log = null; }
            }
            catch { }
        }

        private bool BootstrapFromExeDir(string exeDir, out DnsProxy proxy)
        {
            proxy = null;
            string cfgPath = Path.Combine(exeDir, "config.json");
            var cfg = Config.Load(cfgPath);

            var matcher = new DomainMatcher();
            // Load each category the user enabled.
            foreach (var cat in cfg.Categories)
            {
                if (!cat.Enabled) { Log("[INIT] " + cat.Name + " (disabled)"); continue; }
                // Relative list paths are resolved against the executable's folder, not the
                // current directory.
                string p = Path.IsPathRooted(cat.File) ? cat.File : Path.Combine(exeDir, cat.File);
                matcher.LoadCategory(cat.Name, p);
                // Counts holds only the domains this category newly added. Domains already loaded
                // under an earlier category are not counted.
                int n; matcher.Counts.TryGetValue(cat.Name, out n);
                Log("[INIT] " + cat.Name.PadRight(10) + " " + n.ToString().PadLeft(7) + " domains");
            }
            // Optional allowlist
            string allow = Path.Combine(exeDir, "blocklists", "allowlist.txt");
            matcher.LoadAllowlist(allow);
            if (matcher.AllowCount > 0) Log("[INIT] allowlist " + matcher.AllowCount + " domains");
            Log("[INIT] total blocked: " + matcher.TotalCount);

            // Pick upstream: prefer the first valid address in upstream-dns.txt
            // over the cfg.Upstream default.
            string upstream = cfg.Upstream;
            {
                var pickPath = Path.Combine(exeDir, "upstream-dns.txt");
                // The first line that is not blank, not a # comment, not a loopback address and
                // parses as an IP wins. If no line qualifies, cfg.Upstream stays.
                if (System.IO.File.Exists(pickPath))
                    foreach (var line in System.IO.File.ReadAllLines(pickPath)) {
                        var t = line.Trim();
                        if (t.Length == 0 || t.StartsWith("#")) continue;
                        IPAddress _parse;
                        if (t == "127.0.0.1" || t == "::1") continue; // never forward to ourselves
                        if (!IPAddress.TryParse(t, out _parse)) continue;
                        upstream = t;
                        break;
                    }
            }
            Log("[INIT] upstream: " + upstream);
            // An unparseable cfg.Upstream makes Parse throw here, which OnStart logs as fatal and
            // rethrows.
            proxy = new DnsProxy(matcher, IPAddress.Parse(upstream));
            proxy.SafeSearchEnabled = cfg.SafeSearch;
            Log("[INIT] SafeSearch: " + (cfg.SafeSearch ? "ON" : "off"));

            // Every block event, including safesearch rewrites, goes to both service.log and
            // activity.jsonl.
            proxy.OnBlock += delegate(string host, IPEndPoint who, string cat) {
                Log("[BLOCKED] [" + cat + "] " + host);
                WriteActivity(cat, host);
            };
            proxy.OnError += delegate(string msg) { Log("[warn] " + msg); };
            // A bind failure, for example when port 53 is already taken, returns false so OnStart
            // stops the service.
            try { proxy.Start(IPAddress.Loopback, 53); }
            catch (Exception ex) { Log("[FATAL] bind :53 failed: " + ex.Message); return false; }
            return true;
        }

        private void Log(string msg)
        {
            lock (_logLock)
            {
                // Writes made before OnStart opens the log, or after OnStop closes it, are
                // dropped.
                if (_log == null) return;
                _log.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg);
            }
        }

        private void WriteActivity(string cat, string host)
        {
            lock (_actLock)
            {
                if (_activity == null) return;
                var sb = new System.Text.StringBuilder(128);
                // Produces one object per line, such as
                // {"ts":"...","cat":"ads","host":"ads.example.com"}.
                sb.Append("{\"ts\":\"").Append(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
                sb.Append("\",\"cat\":\"").Append(cat).Append("\",\"host\":\"")
                  .Append(SurfGuardService.EscapeJson(host)).Append("\"}");
                _activity.WriteLine(sb.ToString());
            }
        }
        private static string EscapeJson(string s)
        {
            if (s == null) return "";
            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled again: a\"b becomes a\\\"b.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
