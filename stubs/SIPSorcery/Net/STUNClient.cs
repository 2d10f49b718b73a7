// Stands in for SIPSorcery's STUNClient: one RFC 5389 Binding request over UDP, the mapped address
// (XOR-MAPPED-ADDRESS, or MAPPED-ADDRESS) of the reply.
using System.Net;
using System.Net.Sockets;

namespace SIPSorcery.Net;

public static class STUNClient
{
    private const uint MagicCookie = 0x2112A442;

    /// <summary>Endereço IP público visto pelo servidor STUN; null sem resposta (repete a 0,5 s, 1 s e 2 s).</summary>
    public static IPAddress? GetPublicIPAddress(string stunServer, int port)
    {
        // This stub has no default for the port, so callers must always pass one. SIPSorcery's
        // GetPublicIPAddress defaults it to the standard STUN port 3478.
        var server = IPAddress.TryParse(stunServer, out var ip) ? ip
            : Dns.GetHostAddresses(stunServer).First(a => a.AddressFamily == AddressFamily.InterNetwork);
        var request = new byte[20];
        request[1] = 0x01; // Binding request, sem atributos
        BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)MagicCookie)).CopyTo(request, 4);
        var txId = new byte[12];
        new Random().NextBytes(txId);
        txId.CopyTo(request, 8);
        using var udp = new UdpClient(server.AddressFamily);
        foreach (int wait in new[] { 500, 1000, 2000 })
        {
            udp.Send(request, request.Length, new IPEndPoint(server, port));
            var deadline = DateTime.UtcNow.AddMilliseconds(wait);
            while (DateTime.UtcNow < deadline)
            {
                udp.Client.ReceiveTimeout = Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
                byte[] r;
                try { var from = new IPEndPoint(IPAddress.Any, 0); r = udp.Receive(ref from); }
                catch (SocketException) { break; }
                if (r.Length < 20 || r[0] != 0x01 || r[1] != 0x01 || !r.Skip(8).Take(12).SequenceEqual(txId)) continue;
                return MappedAddress(r);
            }
        }
        return null;
    }

    private static IPAddress? MappedAddress(byte[] r)
    {
        IPAddress? mapped = null;
        int pos = 20;
        while (pos + 4 <= r.Length)
        {
            int type = r[pos] << 8 | r[pos + 1], len = r[pos + 2] << 8 | r[pos + 3];
            int v = pos + 4;
            if (v + len > r.Length) break;
            if ((type == 0x0020 || type == 0x0001) && len >= 8)
            {
                int size = r[v + 1] == 0x01 ? 4 : 16;
                var addr = r.Skip(v + 4).Take(size).ToArray();
                if (type == 0x0020)
                    for (int i = 0; i < size; i++) addr[i] ^= r[4 + i]; // cookie e, no IPv6, o id da transação
                var a = new IPAddress(addr);
                if (type == 0x0020) return a;
                mapped = a;
            }
            pos = v + (len + 3) / 4 * 4;
        }
        return mapped;
    }
}
