using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SurfGuardDns
{
    /// <summary>
    /// Minimal DNS proxy. Listens on the given endpoint and looks at every incoming query:
    ///   - if SafeSearch is on and the QNAME is a search host, replies with the safe-mode address
    ///   - if the QNAME matches our blocklist, replies with NXDOMAIN immediately
    ///   - otherwise forwards to upstream (1.1.1.1 by default), forwards reply verbatim back
    /// </summary>
    public sealed class DnsProxy
    {
        private readonly DomainMatcher _blocklist;
        private readonly IPEndPoint _upstream;
        private UdpClient _listener;
        private bool _running;

        public bool SafeSearchEnabled = false;
        public long Queries;
        public long Blocked;
        public long Forwarded;

        public event Action<string, IPEndPoint, string> OnBlock; // host, client, category
        public event Action<string> OnError;                     // diagnostic messages

        public DnsProxy(DomainMatcher blocklist, IPAddress upstream)
        {
            _blocklist = blocklist;
            // The upstream resolver is always contacted on port 53.
            _upstream = new IPEndPoint(upstream, 53);
        }

        public void Start(IPAddress bindTo, int port)
        {
            _listener = new UdpClient(new IPEndPoint(bindTo, port));
            _running = true;
            // A background thread does not keep the process alive after the service stops.
            var t = new Thread(ReceiveLoop) { IsBackground = true, Name = "DnsProxy-Recv" };
            t.Start();
        }

        public void Stop()
        {
            // Closing the socket unblocks Receive with an exception, which ends the receive loop.
            _running = false;
            try { if (_listener != null) _listener.Close(); } catch { }
        }

        private void ReceiveLoop()
        {
            while (_running)
            {
                try
                {
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    byte[] req = _listener.Receive(ref remote);
                    Interlocked.Increment(ref Queries);

                    // hand each query to the thread pool so the receive loop keeps going
                    ThreadPool.QueueUserWorkItem(_ => Handle(req, remote));
                }
                catch (SocketException) { if (!_running) break; }
                catch (ObjectDisposedException) { break; }
                catch (Exception ex)
                {
                    var onErr = OnError;
                    if (onErr != null) onErr("recv: " + ex.Message);
                }
            }
        }

        private void Handle(byte[] req, IPEndPoint client)
        {
            try
            {
                // A null host (unparseable packet) skips all filtering and is forwarded upstream
                // unchanged.
                var host = DnsPacket.TryReadFirstQName(req, req.Length);

                // SafeSearch: rewrite search-engine hosts to safe-mode IPs BEFORE
                // blocklist + allowlist checks. Returns a synthesized A record.
                System.Net.IPAddress safeSearchIp;
                // SafeSearch runs before the allowlist and blocklist, so neither can override the
                // rewrite for a mapped host.
                if (host != null && SafeSearchEnabled &&
                    SafeSearch.TryGetIp(host, out safeSearchIp))
                {
                    ushort qt = DnsPacket.TryReadFirstQType(req, req.Length);
                    // The extra 32 bytes exceed the 16 that the A reply needs.
                    var outBuf = new byte[req.Length + 32];
                    // 0x1C is 28, the AAAA type. Returning no data for AAAA makes clients use the
                    // rewritten A record.
                    int outLen = (qt == 0x1C) // AAAA — return NODATA (IPv6 variant unsupported)
                        ? DnsPacket.MakeEmptyReply(req, req.Length, outBuf)
                        : DnsPacket.MakeARecordReply(req, req.Length, safeSearchIp.GetAddressBytes(), outBuf);
                    if (outLen > 0)
                    {
                        _listener.Send(outBuf, outLen, client);
                        // A rewrite is counted as Forwarded, not Blocked, but it is still raised
                        // through OnBlock with category "safesearch" so it gets logged.
                        Interlocked.Increment(ref Forwarded);
                        var onBlock = OnBlock;
                        if (onBlock != null) onBlock(host, client, "safesearch");
                    }
                    return;
                }

                if (host != null)
                {
                    var category = _blocklist.MatchCategory(host);
                    if (category != null)
                    {
                        // The NXDOMAIN reply is built in the request buffer itself, which is then
                        // sent back.
                        int n = DnsPacket.MakeNxDomainReply(req, req.Length);
                        if (n > 0)
                        {
                            _listener.Send(req, n, client);
                            Interlocked.Increment(ref Blocked);
                            var onBlock = OnBlock;
                            if (onBlock != null) onBlock(host, client, category);
                        }
                        return;
                    }
                }

                // forward to upstream and return whatever it says
                using (var up = new UdpClient())
                {
                    // After 3 seconds without a datagram, Receive throws; the client gets no reply
                    // and the error is reported through OnError.
                    up.Client.ReceiveTimeout = 3000;
                    up.Send(req, req.Length, _upstream);
                    var remote2 = new IPEndPoint(IPAddress.Any, 0);
                    byte[] resp;
                    // Only the upstream's answer to this transaction ID is relayed; other datagrams
                    // are skipped.
                    do resp = up.Receive(ref remote2);
                    while (!remote2.Equals(_upstream) || resp.Length < 2 || resp[0] != req[0] || resp[1] != req[1]);
                    _listener.Send(resp, resp.Length, client);
                    Interlocked.Increment(ref Forwarded);
                }
            }
            catch (Exception ex)
            {
                var onErr = OnError;
                if (onErr != null) onErr("handle: " + ex.Message);
            }
        }
    }
}
