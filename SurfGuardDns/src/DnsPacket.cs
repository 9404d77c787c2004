using System;
using System.Text;

namespace SurfGuardDns
{
    /// <summary>
    /// Static helpers for parsing DNS requests and crafting NXDOMAIN, A-record and empty replies.
    /// </summary>
    public static class DnsPacket
    {
        /// <summary>Read the QNAME from the first question.</summary>
        public static string TryReadFirstQName(byte[] buf, int len)
        {
            try
            {
                // The DNS header is 12 bytes, so the first question name starts at offset 12.
                if (buf == null || len < 12) return null;
                int pos = 12;
                var sb = new StringBuilder(64);
                int safety = 0;
                while (pos < len)
                {
                    // This caps the walk at 64 labels, so a malformed packet cannot keep the loop
                    // going.
                    if (safety++ > 63) return null;
                    int lab = buf[pos++];
                    if (lab == 0) break;
                    // A length byte with its top two bits set is a compression pointer. The
                    // remaining 14 bits are an offset; for example, 0xC0 0x0C points to offset 12.
                    if ((lab & 0xC0) == 0xC0)
                    {
                        if (pos >= len) return null;
                        int ptr = ((lab & 0x3F) << 8) | buf[pos++];
                        return ReadNameAt(buf, len, ptr, 0);
                    }
                    // A label longer than 63 bytes, or one that runs past the received length,
                    // makes the packet unparseable.
                    if (lab > 63 || pos + lab > len) return null;
                    if (sb.Length > 0) sb.Append('.');
                    sb.Append(Encoding.ASCII.GetString(buf, pos, lab));
                    pos += lab;
                }
                return sb.ToString();
            }
            catch { return null; }
        }

        private static string ReadNameAt(byte[] buf, int len, int pos, int depth)
        {
            // The depth limit stops pointer chains that loop back on themselves.
            if (depth > 5) return null;
            var sb = new StringBuilder(64);
            int safety = 0;
            while (pos < len)
            {
                if (safety++ > 63) return null;
                int lab = buf[pos++];
                if (lab == 0) break;
                if ((lab & 0xC0) == 0xC0)
                {
                    if (pos >= len) return null;
                    int ptr = ((lab & 0x3F) << 8) | buf[pos++];
                    var rest = ReadNameAt(buf, len, ptr, depth + 1);
                    if (rest == null) return null;
                    if (sb.Length > 0) sb.Append('.');
                    sb.Append(rest);
                    return sb.ToString();
                }
                if (lab > 63 || pos + lab > len) return null;
                if (sb.Length > 0) sb.Append('.');
                sb.Append(Encoding.ASCII.GetString(buf, pos, lab));
                pos += lab;
            }
            return sb.ToString();
        }

        /// <summary>Build NXDOMAIN reply. Returns total bytes written or 0 on error.</summary>
        public static int MakeNxDomainReply(byte[] buf, int len)
        {
            if (buf == null || len < 12) return 0;
            // This keeps the opcode bits (0x78) and RD (0x01), sets QR, and clears AA and TC.
            buf[2] = (byte)(0x80 | (buf[2] & 0x78) | (buf[2] & 0x01)); // QR=1
            // 0x83 sets RA with RCODE 3 and clears the Z, AD and CD bits.
            buf[3] = 0x83; // RA=1, RCODE=3 (NXDOMAIN)
            // ANCOUNT, NSCOUNT and ARCOUNT are zeroed; QDCOUNT is kept so the question is echoed.
            // The request buffer is rewritten in place and its length is returned unchanged.
            buf[6] = 0; buf[7] = 0; buf[8] = 0; buf[9] = 0; buf[10] = 0; buf[11] = 0;
            return len;
        }

        /// <summary>QTYPE of the first question (0 if unparseable).</summary>
        public static ushort TryReadFirstQType(byte[] buf, int len)
        {
            try
            {
                if (buf == null || len < 12) return 0;
                int pos = 12;
                int safety = 0;
                while (pos < len)
                {
                    if (safety++ > 63) return 0;
                    int lab = buf[pos++];
                    if (lab == 0) break;
                    // A pointer occupies two bytes and always ends the name, so QTYPE follows the
                    // second pointer byte.
                    if ((lab & 0xC0) == 0xC0) { pos++; break; }
                    if (lab > 63 || pos + lab > len) return 0;
                    pos += lab;
                }
                // Two bytes must remain for QTYPE, or 0 is returned.
                if (pos + 2 > len) return 0;
                return (ushort)((buf[pos] << 8) | buf[pos + 1]);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Build a reply carrying a single A record that points the queried name at
        /// the given IPv4 address. Copies the question section, appends the answer
        /// with a name pointer to 0xC00C, sets QR+RA and RCODE=0.
        /// Returns total bytes written or 0 on error.
        /// </summary>
        public static int MakeARecordReply(byte[] req, int reqLen, byte[] ipv4, byte[] outBuf)
        {
            if (req == null || outBuf == null || ipv4 == null || ipv4.Length != 4) return 0;
            // The answer adds 16 bytes: 2 for the name pointer, 2 type, 2 class, 4 TTL, 2 RDLENGTH
            // and 4 address.
            if (reqLen < 12 || outBuf.Length < reqLen + 16) return 0;
            // Skip the question section to find where answers go.
            int pos = 12; int safety = 0;
            while (pos < reqLen)
            {
                if (safety++ > 63) return 0;
                int lab = req[pos++];
                if (lab == 0) break;
                if ((lab & 0xC0) == 0xC0) { pos++; break; }
                if (lab > 63 || pos + lab > reqLen) return 0;
                pos += lab;
            }
            // QTYPE and QCLASS (4 bytes) must follow the name.
            if (pos + 4 > reqLen) return 0;
            int questionEnd = pos + 4; // QTYPE + QCLASS
            // Only the header and question are copied; any later request sections are dropped,
            // which is why NSCOUNT and ARCOUNT are zeroed below.
            Buffer.BlockCopy(req, 0, outBuf, 0, questionEnd);
            outBuf[2] = (byte)(0x80 | (outBuf[2] & 0x78) | (outBuf[2] & 0x01));
            outBuf[3] = 0x80; // RA=1, RCODE=0
            outBuf[6] = 0; outBuf[7] = 1; // ANCOUNT=1
            outBuf[8] = 0; outBuf[9] = 0; outBuf[10] = 0; outBuf[11] = 0;
            int w = questionEnd;
            // This points at offset 12, where the question name begins.
            outBuf[w++] = 0xC0; outBuf[w++] = 0x0C;             // name → question
            outBuf[w++] = 0; outBuf[w++] = 1;                   // TYPE A
            outBuf[w++] = 0; outBuf[w++] = 1;                   // CLASS IN
            // 0x012C is 300 seconds.
            outBuf[w++] = 0; outBuf[w++] = 0; outBuf[w++] = 0x01; outBuf[w++] = 0x2C; // TTL 300
            outBuf[w++] = 0; outBuf[w++] = 4;                   // RDLENGTH
            outBuf[w++] = ipv4[0]; outBuf[w++] = ipv4[1]; outBuf[w++] = ipv4[2]; outBuf[w++] = ipv4[3];
            return w;
        }

        /// <summary>
        /// Build an empty (NODATA) reply: the question section is copied back with
        /// QR+RA set, RCODE=0 and no answers. Returns total bytes written or 0 on error.
        /// </summary>
        public static int MakeEmptyReply(byte[] req, int reqLen, byte[] outBuf)
        {
            if (req == null || outBuf == null || reqLen < 12 || outBuf.Length < reqLen) return 0;
            // Skip the question section to find where answers go.
            int pos = 12; int safety = 0;
            while (pos < reqLen)
            {
                if (safety++ > 63) return 0;
                int lab = req[pos++];
                if (lab == 0) break;
                if ((lab & 0xC0) == 0xC0) { pos++; break; }
                if (lab > 63 || pos + lab > reqLen) return 0;
                pos += lab;
            }
            if (pos + 4 > reqLen) return 0;
            int questionEnd = pos + 4; // QTYPE + QCLASS
            Buffer.BlockCopy(req, 0, outBuf, 0, questionEnd);
            outBuf[2] = (byte)(0x80 | (outBuf[2] & 0x78) | (outBuf[2] & 0x01));
            outBuf[3] = 0x80; // RA=1, RCODE=0
            outBuf[6] = 0; outBuf[7] = 0; outBuf[8] = 0; outBuf[9] = 0; outBuf[10] = 0; outBuf[11] = 0;
            return questionEnd;
        }
    }
}
