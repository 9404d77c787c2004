/*
 * Unit tests for the config reader, the blocklist matcher and the DNS packet helpers, each driven
 * by temporary files or hand-built byte arrays. ConfigTests check how Config.Load reads keys,
 * values and defaults. DomainMatcherTests check which blocklist line formats are taken, and how
 * lookups walk parent domains, settle names listed in two categories and honour the allowlist.
 * DnsPacketTests check reading the first question and building A, empty and NXDOMAIN replies. Each
 * temporary file is deleted right after loading, so the loaded objects must not need it
 * afterwards.
 */
using System;
using System.IO;
using Xunit;

namespace SurfGuardDns.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void LoadReadsUpstreamSafeSearchAndCategoriesInOrder()
        {
            // The keys come in either order inside a category and TRUE is upper case. The Windows
            // path uses escaped backslashes that must come back as single ones.
            string path = TestFiles.WriteTemp(
                "{ \"upstream\": \"127.0.0.2\", \"safeSearch\": TRUE, \"categories\": {\n" +
                "  \"malware\": { \"enabled\": true, \"file\": \"C:\\\\lists\\\\malware.txt\" },\n" +
                "  \"ads\": { \"file\": \"blocklists/ads.txt\", \"enabled\": false },\n" +
                "  \"adult\": { \"enabled\": yes, \"file\": \"blocklists/adult.txt\" } } }");
            var c = Config.Load(path);
            File.Delete(path);

            Assert.Equal("127.0.0.2", c.Upstream);
            Assert.True(c.SafeSearch);
            Assert.Equal(new[] { "malware", "ads", "adult" }, c.Categories.ConvertAll(e => e.Name));
            Assert.True(c.Categories[0].Enabled);
            Assert.Equal("C:\\lists\\malware.txt", c.Categories[0].File);
            Assert.False(c.Categories[1].Enabled);
            Assert.Equal("blocklists/ads.txt", c.Categories[1].File);
            // The value yes is not a JSON boolean, and the category ends up disabled instead of
            // the load failing.
            Assert.False(c.Categories[2].Enabled);
        }

        [Fact]
        public void MissingFileOrKeysKeepTheDefaults()
        {
            var missing = Config.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json"));
            Assert.Equal("1.1.1.1", missing.Upstream);
            Assert.False(missing.SafeSearch);
            Assert.Empty(missing.Categories);

            // Keys missing from an existing file keep their defaults, while the keys that are
            // present override them.
            string path = TestFiles.WriteTemp("{ \"safeSearch\": true }");
            var partial = Config.Load(path);
            File.Delete(path);
            Assert.Equal("1.1.1.1", partial.Upstream);
            Assert.True(partial.SafeSearch);
            Assert.Empty(partial.Categories);
        }
    }

    public class DomainMatcherTests
    {
        [Fact]
        public void LoadCategoryTakesEachLineFormat()
        {
            string path = TestFiles.WriteTemp(
                "# comment\n! adblock comment\n\n" +
                "0.0.0.0 hosts.test\n127.0.0.1 loopback.test\n||adblock.test^$third-party\n" +
                "Bare.Test.   # inline comment\n0.0.0.0\ttab.test\n" +
                "localhost\n0.0.0.0 one.test two.test\nhttp://url.test/ad\n");
            var m = new DomainMatcher();
            m.LoadCategory("ads", path);
            // A missing file still registers the category, with a count of zero, instead of
            // throwing.
            m.LoadCategory("missing", path + ".none");
            File.Delete(path);

            Assert.Equal(5, m.Counts["ads"]);
            Assert.Equal(0, m.Counts["missing"]);
            // Stored names are lower-cased and lose their trailing dot, so Bare.Test. matches
            // bare.test.
            foreach (var host in new[] { "hosts.test", "loopback.test", "adblock.test", "bare.test", "tab.test" })
                Assert.Equal("ads", m.MatchCategory(host));
            foreach (var host in new[] { "localhost", "one.test", "two.test", "url.test" })
                Assert.Null(m.MatchCategory(host));
        }

        [Fact]
        public void MatchWalksParentsAndAllowlistWins()
        {
            // tracker.test is in both ads and malware, and x.y.test is both blocked and
            // allowlisted.
            string ads = TestFiles.WriteTemp("tracker.test\nx.y.test\n");
            string malware = TestFiles.WriteTemp("tracker.test\nevil.test\n");
            string allow = TestFiles.WriteTemp("safe.tracker.test\nx.y.test\n");
            var m = new DomainMatcher();
            m.LoadCategory("ads", ads);
            m.LoadCategory("malware", malware);
            m.LoadAllowlist(allow);
            foreach (var f in new[] { ads, malware, allow }) File.Delete(f);

            Assert.Equal("ads", m.MatchCategory("tracker.test"));      // first loaded keeps it
            // The duplicate is not counted again for malware, which leaves only evil.test.
            Assert.Equal(1, m.Counts["malware"]);
            // Lookups drop case and the trailing dot, then try the name and each parent in turn:
            // a.b.tracker.test, b.tracker.test, tracker.test.
            Assert.Equal("ads", m.MatchCategory("A.B.Tracker.Test."));
            Assert.Equal("malware", m.MatchCategory("www.evil.test"));
            // The bare top label never matches. Parents are split on dots, so notevil.test does
            // not hit evil.test.
            Assert.Null(m.MatchCategory("test"));
            Assert.Null(m.MatchCategory("notevil.test"));
            // An allowlisted name covers itself and its subdomains, and it beats even an exact
            // blocklist entry, as x.y.test shows.
            Assert.Null(m.MatchCategory("safe.tracker.test"));
            Assert.Null(m.MatchCategory("cdn.safe.tracker.test"));
            Assert.Null(m.MatchCategory("x.y.test"));
            Assert.True(m.IsBlocked("other.tracker.test"));
        }
    }

    public class DnsPacketTests
    {
        [Fact]
        public void ReadsNameAndTypeOfFirstQuestion()
        {
            // Query lays out a 12-byte header, then the labels 3 www, 7 Example, 4 test and a zero
            // byte. The name fills bytes 12 to 29 and the qtype bytes 30 and 31, 34 bytes in all.
            // The returned name keeps its case.
            byte[] q = TestFiles.Query("www.Example.test", 28);
            Assert.Equal("www.Example.test", DnsPacket.TryReadFirstQName(q, q.Length));
            Assert.Equal(28, DnsPacket.TryReadFirstQType(q, q.Length));

            // The question name is a pointer to "example.test" later in the packet.
            byte[] ptr = { 0, 1, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0xC0, 18, 0, 1, 0, 1,
                           7, (byte)'e', (byte)'x', (byte)'a', (byte)'m', (byte)'p', (byte)'l', (byte)'e',
                           4, (byte)'t', (byte)'e', (byte)'s', (byte)'t', 0 };
            // 0xC0 18 points to offset 18. The qtype is read from the two bytes right after the
            // pointer, which hold 1.
            Assert.Equal("example.test", DnsPacket.TryReadFirstQName(ptr, ptr.Length));
            Assert.Equal(1, DnsPacket.TryReadFirstQType(ptr, ptr.Length));

            // A label that runs past the end, a pointer loop, and a short header are unreadable.
            Assert.Null(DnsPacket.TryReadFirstQName(q, 15));
            // With a length of 15, the www label needs bytes 13 to 15 and runs one byte past the
            // end. In the loop packet, offset 12 points to 14 and 14 points back to 12, so
            // following the pointers never ends.
            byte[] loop = { 0, 1, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0xC0, 14, 0xC0, 12 };
            Assert.Null(DnsPacket.TryReadFirstQName(loop, loop.Length));
            // Eleven bytes cannot hold the 12-byte header.
            Assert.Null(DnsPacket.TryReadFirstQName(q, 11));
            // Cutting three bytes leaves 31, one short of the qtype's second byte, and an
            // unreadable type comes back as 0.
            Assert.Equal(0, DnsPacket.TryReadFirstQType(q, q.Length - 3));
        }

        [Fact]
        public void RepliesEchoTheQuestionWithTheirAnswer()
        {
            byte[] q = TestFiles.Query("www.google.com", 1);
            // An additional record after the question, which the synthesized replies drop.
            byte[] req = new byte[q.Length + 11];
            Buffer.BlockCopy(q, 0, req, 0, q.Length);
            req[11] = 1;

            var a = new byte[req.Length + 32];
            // The reply keeps the header and the question, drops the additional record and appends
            // a 16-byte answer: 32 + 16 = 48, not 43 + 16.
            int n = DnsPacket.MakeARecordReply(req, req.Length, new byte[] { 216, 239, 38, 120 }, a);
            Assert.Equal(q.Length + 16, n);
            // 0x81 0x80 sets the response bit, keeps RD and sets RA. The counts become one
            // question, one answer and nothing else.
            Assert.Equal(new byte[] { 0x12, 0x34, 0x81, 0x80, 0, 1, 0, 1, 0, 0, 0, 0 }, Sub(a, 0, 12));
            // The answer names the question through the pointer 0xC0 0x0C to offset 12, then gives
            // type A, class IN, a TTL of 0x12C = 300 seconds, and a 4-byte address.
            Assert.Equal(new byte[] { 0xC0, 0x0C, 0, 1, 0, 1, 0, 0, 1, 0x2C, 0, 4, 216, 239, 38, 120 }, Sub(a, q.Length, 16));
            // A buffer of request length plus 15 bytes makes the call return 0 instead of a reply
            // length.
            Assert.Equal(0, DnsPacket.MakeARecordReply(req, req.Length, new byte[] { 1, 2, 3, 4 }, new byte[req.Length + 15]));

            var e = new byte[req.Length];
            // The empty reply is the header and question only, with an answer count of zero.
            Assert.Equal(q.Length, DnsPacket.MakeEmptyReply(req, req.Length, e));
            Assert.Equal(new byte[] { 0x12, 0x34, 0x81, 0x80, 0, 1, 0, 0, 0, 0, 0, 0 }, Sub(e, 0, 12));

            req[2] = 0x01 | 0x04 | 0x08;  // RD, AA set by the client, opcode 1
            // The NXDOMAIN reply is written into the request buffer itself and keeps its full
            // length.
            Assert.Equal(req.Length, DnsPacket.MakeNxDomainReply(req, req.Length));
            // 0x89 is the response bit with opcode 1 and RD carried over and AA cleared. 0x83 is
            // RA with rcode 3. The additional count is zeroed.
            Assert.Equal(new byte[] { 0x12, 0x34, 0x89, 0x83, 0, 1, 0, 0, 0, 0, 0, 0 }, Sub(req, 0, 12));
        }

        private static byte[] Sub(byte[] b, int start, int count)
        {
            var r = new byte[count];
            Buffer.BlockCopy(b, start, r, 0, count);
            return r;
        }
    }
}
