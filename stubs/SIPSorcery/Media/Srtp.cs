// Stand-in for SIPSorcery's SRTP: AES_CM_128_HMAC_SHA1_80 for RTP (RFC 3711) with the master key and
// salt of an SDES a=crypto line (RFC 4568). Key derivation rate 0, no MKI; SRTCP is not used.
using System.Security.Cryptography;

namespace SIPSorcery.Net;

internal static class Rtp
{
    /// Length of the fixed header, CSRCs and header extension; -1 when the packet is too short.
    internal static int HeaderLength(byte[] p, int length)
    {
        int header = 12 + 4 * (p[0] & 0x0f);
        if ((p[0] & 0x10) != 0 && length >= header + 4) header += 4 + 4 * Get16(p, header + 2);
        return header <= length ? header : -1;
    }

    internal static ushort Get16(byte[] p, int i) => (ushort)(p[i] << 8 | p[i + 1]);
    internal static uint Get32(byte[] p, int i) => (uint)(p[i] << 24 | p[i + 1] << 16 | p[i + 2] << 8 | p[i + 3]);
    internal static void Put16(byte[] p, int i, int v) { p[i] = (byte)(v >> 8); p[i + 1] = (byte)v; }
    internal static void Put32(byte[] p, int i, uint v) { p[i] = (byte)(v >> 24); p[i + 1] = (byte)(v >> 16); p[i + 2] = (byte)(v >> 8); p[i + 3] = (byte)v; }
}

/// One direction of an SRTP stream: session keys derived from one master key, and (receiving) the ROC estimate.
internal sealed class SrtpContext
{
    internal const string Suite = "AES_CM_128_HMAC_SHA1_80";
    const int TagLength = 10;
    readonly ICryptoTransform cipher;
    readonly HMACSHA1 hmac;
    readonly byte[] salt;
    uint ssrc, roc;
    int highest = -1;   // maior número de sequência recebido (s_l); -1 antes do primeiro pacote

    /// keyAndSalt: 16 bytes of master key followed by 14 bytes of master salt.
    internal SrtpContext(byte[] keyAndSalt)
    {
        var masterSalt = new byte[14];
        Array.Copy(keyAndSalt, 16, masterSalt, 0, 14);
        using var master = Ecb(keyAndSalt.Take(16).ToArray());
        cipher = Ecb(Derive(master, masterSalt, 0, 16));
        hmac = new HMACSHA1(Derive(master, masterSalt, 1, 20));
        salt = Derive(master, masterSalt, 2, 14);
    }

    static ICryptoTransform Ecb(byte[] key)
    {
        using var aes = Aes.Create();
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        aes.Key = key;
        return aes.CreateEncryptor();
    }

    // RFC 3711 §4.3.1: x = (label || r) XOR master salt with r = 0, keystream of AES-CM(master key, x * 2^16)
    static byte[] Derive(ICryptoTransform master, byte[] masterSalt, byte label, int length)
    {
        var iv = new byte[16];
        Array.Copy(masterSalt, iv, 14);
        iv[7] ^= label;
        var output = new byte[length];
        Keystream(master, iv, output, 0, length);
        return output;
    }

    // AES in counter mode (RFC 3711 §4.1.1): block j of the keystream is E(iv + j), XORed onto the data
    static void Keystream(ICryptoTransform aes, byte[] iv, byte[] data, int offset, int count)
    {
        var block = new byte[16];
        for (int j = 0; j * 16 < count; j++)
        {
            iv[14] = (byte)(j >> 8);
            iv[15] = (byte)j;
            aes.TransformBlock(iv, 0, 16, block, 0);
            for (int k = 0; k < 16 && j * 16 + k < count; k++) data[offset + j * 16 + k] ^= block[k];
        }
    }

    // IV = (k_s * 2^16) XOR (SSRC * 2^64) XOR (index * 2^16), index = ROC * 2^16 + SEQ
    void Crypt(byte[] p, int header, int end, uint packetSsrc, uint packetRoc, ushort seq)
    {
        var iv = new byte[16];
        Array.Copy(salt, iv, 14);
        var index = new byte[16];
        Rtp.Put32(index, 4, packetSsrc);
        Rtp.Put32(index, 8, packetRoc);
        Rtp.Put16(index, 12, seq);
        for (int i = 0; i < 14; i++) iv[i] ^= index[i];
        Keystream(cipher, iv, p, header, end - header);
    }

    byte[] Tag(byte[] p, int length, uint packetRoc)
    {
        var data = new byte[length + 4];
        Buffer.BlockCopy(p, 0, data, 0, length);
        Rtp.Put32(data, length, packetRoc);
        return hmac.ComputeHash(data);
    }

    /// SRTP packet from an RTP packet sent with the sender's rollover counter.
    internal byte[] Protect(byte[] rtp, uint senderRoc)
    {
        var p = new byte[rtp.Length + TagLength];
        Buffer.BlockCopy(rtp, 0, p, 0, rtp.Length);
        Crypt(p, Rtp.HeaderLength(rtp, rtp.Length), rtp.Length, Rtp.Get32(rtp, 8), senderRoc, Rtp.Get16(rtp, 2));
        Buffer.BlockCopy(Tag(p, rtp.Length, senderRoc), 0, p, rtp.Length, TagLength);
        return p;
    }

    /// The RTP packet inside an SRTP packet, or null when it fails authentication.
    internal byte[]? Unprotect(byte[] p, int length)
    {
        int header = Rtp.HeaderLength(p, length), end = length - TagLength;
        if (header < 0 || end < header) return null;
        ushort seq = Rtp.Get16(p, 2);
        uint packetSsrc = Rtp.Get32(p, 8);
        // um SSRC novo recomeça a contagem; senão estima o ROC pelo apêndice A da RFC 3711
        uint lastRoc = packetSsrc == ssrc ? roc : 0;
        int last = packetSsrc == ssrc ? highest : -1;
        uint v = lastRoc;
        if (last >= 0 && last < 32768 && seq - last > 32768) v = lastRoc - 1;
        else if (last >= 32768 && last - 32768 > seq) v = lastRoc + 1;
        var tag = Tag(p, end, v);
        int diff = 0;
        for (int i = 0; i < TagLength; i++) diff |= tag[i] ^ p[end + i];
        if (diff != 0) return null;
        var rtp = new byte[end];
        Buffer.BlockCopy(p, 0, rtp, 0, end);
        Crypt(rtp, header, end, packetSsrc, v, seq);
        if (last < 0 || v == lastRoc + 1) { roc = v; highest = seq; }
        else if (v == lastRoc && seq > last) highest = seq;
        ssrc = packetSsrc;
        return rtp;
    }
}
