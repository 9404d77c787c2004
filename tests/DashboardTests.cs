/*
 * Runs the built dashboard executable under mono against a throwaway install folder and checks the
 * live-data.js it writes. The test lays out config.json and upstream-dns.txt one level above the
 * dashboard folder. It also replaces the shared activity and service logs under TestFiles.DataDir
 * with known lines, and puts them back or deletes them in finally. RunDashboard starts the
 * process, waits for it to end and hands back its exit code and stderr. A second run follows after
 * the service log records a stop and the page file is removed, and it checks the failure exit code
 * and that uptime drops to zero.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SurfGuardDns.Tests
{
    public class DashboardTests
    {
        private static int RunDashboard(string exe, out string stderr)
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardError = true };
            // Puts the checkout's stubs folder on the native library search path of the child
            // process only.
            psi.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(TestFiles.RepoRoot(), "stubs");
            using (var p = Process.Start(psi))
            {
                // The stand-in closes the window at once; the process must end with it.
                bool exited = p.WaitForExit(30000);
                // On timeout the process is killed before the assertion, so a hung dashboard does
                // not outlive the test. Stderr is read after the process has ended, so it holds
                // everything the run wrote.
                if (!exited) p.Kill();
                stderr = p.StandardError.ReadToEnd();
                Assert.True(exited, "the dashboard kept running after its window closed");
                return p.ExitCode;
            }
        }

        [Fact]
        public void DashboardWritesLiveDataFromLogConfigAndUpstream()
        {
            // Installed as the build lays it out: the dashboard in a folder below config.json.
            string install = Path.Combine(Path.GetTempPath(), "sg-dashboard-" + Guid.NewGuid().ToString("N"));
            string app = Path.Combine(install, "dashboard");
            string exe = Path.Combine(app, "SurfGuardDashboard.exe");
            string built = Path.Combine(TestFiles.RepoRoot(), "out", "dashboard");
            Directory.CreateDirectory(Path.Combine(app, "ui"));
            File.Copy(Path.Combine(built, "SurfGuardDashboard.exe"), exe);
            File.Copy(Path.Combine(built, "ui", "dashboard.htm"), Path.Combine(app, "ui", "dashboard.htm"));
            File.WriteAllText(Path.Combine(install, "config.json"),
                "{ \"safeSearch\": true, \"categories\": {" +
                " \"malware\": { \"enabled\": false, \"file\": \"blocklists/malware.txt\" }," +
                " \"ads\": { \"enabled\": true, \"file\": \"blocklists/ads.txt\" } } }");
            File.WriteAllText(Path.Combine(install, "upstream-dns.txt"), "# chosen in setup\n127.0.0.1\n192.0.2.53\n");

            string activity = Path.Combine(TestFiles.DataDir, "activity.jsonl");
            // Both logs live in the shared data folder, so their current text is kept here and
            // written back in finally; null means the file did not exist, and it is deleted
            // instead.
            string saved = File.Exists(activity) ? TestFiles.ReadShared(activity) : null;
            string serviceLog = Path.Combine(TestFiles.DataDir, "service.log");
            string savedLog = File.Exists(serviceLog) ? TestFiles.ReadShared(serviceLog) : null;
            string today = DateTime.Now.ToString("yyyy-MM-dd"), earlier = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
            Directory.CreateDirectory(TestFiles.DataDir);
            try
            {
                // Three of today's lines have a host (two ads, one safesearch), one is from
                // yesterday, and the last has no host. The expected totalToday of 3 and the
                // missing 08:03 timestamp show the host-less line is dropped. Yesterday's host
                // still shows in the recent list without being counted.
                File.WriteAllText(activity,
                    "{\"ts\":\"" + today + "T08:00:00\",\"cat\":\"ads\",\"host\":\"a.adserver.test\"}\n" +
                    "{\"ts\":\"" + today + "T08:01:00\",\"cat\":\"ads\",\"host\":\"b.adserver.test\"}\n" +
                    "{\"ts\":\"" + today + "T08:02:00\",\"cat\":\"safesearch\",\"host\":\"www.google.com\"}\n" +
                    "{\"ts\":\"" + earlier + "T23:00:00\",\"cat\":\"malware\",\"host\":\"old.malware.test\"}\n" +
                    "{\"ts\":\"" + today + "T08:03:00\",\"cat\":\"ads\"}\n");
                // Started, stopped, and started again five minutes ago.
                string start = "  === SurfGuardDns service starting ===\n", stop = "  === SurfGuardDns service stopping ===\n";
                // Uptime runs from the last start that has no stop after it, five minutes ago
                // here. That gives 300 seconds plus the dashboard's own run time, hence the 300 to
                // 360 range below.
                File.WriteAllText(serviceLog, DateTime.Now.AddHours(-2).ToString("yyyy-MM-dd HH:mm:ss") + start +
                    DateTime.Now.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss") + stop + DateTime.Now.AddMinutes(-5).ToString("yyyy-MM-dd HH:mm:ss") + start);

                string stderr;
                Assert.Equal(0, RunDashboard(exe, out stderr));
                string js = File.ReadAllText(Path.Combine(app, "ui", "live-data.js"));
                Assert.StartsWith("window.SG = {", js);
                Assert.Contains("\"upstream\":\"192.0.2.53\"", js);
                Assert.Contains("\"safeSearch\":true", js);
                // trackers is not in the config, so it keeps its default.
                Assert.Contains("\"enabled\":{\"malware\":false,\"trackers\":true,\"ads\":true", js);
                // The counts follow the order malware, trackers, ads, annoyances, adult,
                // safesearch rather than the config's order, with 0 for categories that have no
                // lines today.
                Assert.Contains("\"counts\":{\"malware\":0,\"trackers\":0,\"ads\":2,\"annoyances\":0,\"adult\":0,\"safesearch\":1}", js);
                Assert.Contains("\"totalToday\":3", js);
                Assert.Contains("\"host\":\"old.malware.test\"", js);
                Assert.Contains("\"host\":\"b.adserver.test\"", js);
                Assert.DoesNotContain(today + "T08:03:00", js);
                long uptime = long.Parse(System.Text.RegularExpressions.Regex.Match(js, "\"uptimeSec\":(\\d+)").Groups[1].Value);
                Assert.InRange(uptime, 300, 360);

                // A stop stamped now closes the last run, so the second pass must report uptimeSec
                // 0.
                File.AppendAllText(serviceLog, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + stop);
                File.Delete(Path.Combine(app, "ui", "dashboard.htm"));
                // With dashboard.htm gone the page load fails and the exit code is 3. live-data.js
                // is still rewritten, as the fresh zero uptime read from it shows.
                Assert.Equal(3, RunDashboard(exe, out stderr));
                Assert.Contains("SciterLoadFile failed", stderr);
                Assert.Contains("\"uptimeSec\":0,", File.ReadAllText(Path.Combine(app, "ui", "live-data.js")));
            }
            finally
            {
                if (saved != null) File.WriteAllText(activity, saved); else File.Delete(activity);
                if (savedLog != null) File.WriteAllText(serviceLog, savedLog); else File.Delete(serviceLog);
                // The recursive delete also removes the copied exe, the page and the written
                // live-data.js.
                Directory.Delete(install, true);
            }
        }
    }
}
