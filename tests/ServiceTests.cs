/*
 * Runs the service in-process against a local dnsmasq and sends it real UDP queries on loopback
 * port 53. Config, blocklists, allowlist and upstream list are written beside the test assembly,
 * where OnStart reads them. OnStart and OnStop are reached through reflection because they are not
 * public. The replies are checked for blocking, allowlist forwarding, safe search rewriting and
 * forwarding of a disabled category. The new tail of the shared activity log is checked for what
 * got logged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

namespace SurfGuardDns.Tests
{
    public class ServiceTests
    {
        private static byte[] Ask(string name, int qtype)
        {
            using (var client = new UdpClient())
            {
                // A five-second timeout makes a missing reply throw instead of hanging the test.
                client.Client.ReceiveTimeout = 5000;
                var q = TestFiles.Query(name, qtype);
                client.Send(q, q.Length, new IPEndPoint(IPAddress.Loopback, 53));
                var from = new IPEndPoint(IPAddress.Any, 0);
                return client.Receive(ref from);
            }
        }

        private static string LastAddress(byte[] reply)
        {
            // The last four bytes are the address of the final answer record, which is an A record
            // in every use here.
            return string.Join(".", reply[reply.Length - 4], reply[reply.Length - 3], reply[reply.Length - 2], reply[reply.Length - 1]);
        }

        [Fact]
        public void StartedServiceBlocksRewritesAndForwards()
        {
            // Written beside the exe, where OnStart reads them.
            string exeDir = Path.GetDirectoryName(typeof(SurfGuardService).Assembly.Location);
            Directory.CreateDirectory(Path.Combine(exeDir, "blocklists"));
            File.WriteAllText(Path.Combine(exeDir, "config.json"),
                "{ \"upstream\": \"127.0.0.3\", \"safeSearch\": true, \"categories\": {" +
                " \"ads\": { \"enabled\": true, \"file\": \"blocklists/ads.txt\" }," +
                " \"adult\": { \"enabled\": false, \"file\": \"blocklists/adult.txt\" } } }");
            File.WriteAllText(Path.Combine(exeDir, "blocklists", "ads.txt"), "0.0.0.0 adserver.test\n");
            File.WriteAllText(Path.Combine(exeDir, "blocklists", "adult.txt"), "0.0.0.0 example.test\n");
            File.WriteAllText(Path.Combine(exeDir, "blocklists", "allowlist.txt"), "cdn.adserver.test\n");
            // The pick passes over the comment, the service's own address and a non-address.
            File.WriteAllText(Path.Combine(exeDir, "upstream-dns.txt"), "# local stand-in\n127.0.0.1\nresolver\n127.0.0.2\n");

            string hosts = Path.Combine(exeDir, "upstream-hosts");
            File.WriteAllText(hosts, "192.0.2.10 example.test\n192.0.2.30 img.cdn.adserver.test\n");
            var upstream = Process.Start(new ProcessStartInfo("dnsmasq",
                "-k --user=root --no-resolv --no-hosts --bind-interfaces --listen-address=127.0.0.2 --addn-hosts=" + hosts)
                { UseShellExecute = false });
            var service = new SurfGuardService();
            MethodInfo onStart = typeof(SurfGuardService).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance);
            MethodInfo onStop = typeof(SurfGuardService).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance);
            string activity = Path.Combine(TestFiles.DataDir, "activity.jsonl");
            // Only the log text appended after this length is checked, since the shared file may
            // hold earlier runs.
            int before = TestFiles.ReadShared(activity).Length;
            try
            {
                onStart.Invoke(service, new object[] { new string[0] });

                byte[] r = Ask("adserver.test", 1);
                // The low four bits of byte 3 are the rcode, and 3 is NXDOMAIN, both for the
                // listed name and for its subdomain.
                Assert.Equal(3, r[3] & 0x0F);                      // NXDOMAIN
                Assert.Equal(3, Ask("tag.adserver.test", 1)[3] & 0x0F);

                r = Ask("img.cdn.adserver.test", 1);               // allowlisted parent: forwarded
                Assert.Equal(0, r[3] & 0x0F);
                Assert.Equal("192.0.2.30", LastAddress(r));

                // Byte 7 is the low byte of the answer count. The A query gets one rewritten
                // answer, while the AAAA query (type 28) gets NOERROR with no answer.
                r = Ask("www.google.com", 1);
                Assert.Equal(1, r[7]);
                Assert.Equal("216.239.38.120", LastAddress(r));
                r = Ask("www.google.com", 28);
                Assert.Equal(0, r[3] & 0x0F);
                Assert.Equal(0, r[7]);

                r = Ask("example.test", 1);                        // its category is disabled
                Assert.Equal("192.0.2.10", LastAddress(r));

                string added = TestFiles.ReadShared(activity).Substring(before);
                Assert.Contains("\"cat\":\"ads\",\"host\":\"adserver.test\"", added);
                Assert.Contains("\"cat\":\"ads\",\"host\":\"tag.adserver.test\"", added);
                Assert.Contains("\"cat\":\"safesearch\",\"host\":\"www.google.com\"", added);
                // The name from the disabled category was forwarded and left no line in the log.
                Assert.DoesNotContain("example.test", added);
            }
            finally
            {
                // OnStop and the dnsmasq kill run even when an assertion fails, and the stopping
                // line is checked only after OnStop has run.
                onStop.Invoke(service, null);
                if (!upstream.HasExited) upstream.Kill();
                upstream.WaitForExit();
            }
            Assert.Contains("service stopping", TestFiles.ReadShared(Path.Combine(TestFiles.DataDir, "service.log")));
        }
    }
}
