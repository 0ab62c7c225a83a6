using System;
using System.Security.Cryptography;

namespace CraftFrom;

// Fingerprint without retaining a placement copy: the transaction stores only
// 32 bytes instead of every slot.
internal readonly struct PayloadDigest : IEquatable<PayloadDigest>
{
    private readonly long a, b, c, d;
    private PayloadDigest(long a, long b, long c, long d)
    {
        this.a = a; this.b = b; this.c = c; this.d = d;
    }

    /// <summary>
    /// True for default(PayloadDigest), whose four parts are all zero.
    /// </summary>
    internal bool IsEmpty => (a | b | c | d) == 0;

    internal static PayloadDigest Of(ZDO state)
    {
        // The game's serializer knows the storage format, version gates and
        // every stack field. Do not reimplement that layout in a second place.
        ZPackage pkg = new();
        state.Serialize(pkg);
        return Of(pkg.GetArray());
    }

    internal static PayloadDigest Of(byte[] payload)
    {
        using SHA256 hash = SHA256.Create();
        byte[] digest = hash.ComputeHash(payload);
        // The 32-byte SHA-256 hash is split into four 8-byte parts in the platform's byte order.
        // Write and Read must keep the order a, b, c, d.
        return new(BitConverter.ToInt64(digest, 0), BitConverter.ToInt64(digest, 8),
                   BitConverter.ToInt64(digest, 16), BitConverter.ToInt64(digest, 24));
    }

    internal void Write(ZPackage packet)
    {
        packet.Write(a); packet.Write(b); packet.Write(c); packet.Write(d);
    }

    internal static PayloadDigest Read(ZPackage packet)
        => new(packet.ReadLong(), packet.ReadLong(), packet.ReadLong(), packet.ReadLong());

    public bool Equals(PayloadDigest other)
        => a == other.a && b == other.b && c == other.c && d == other.d;
    public override bool Equals(object obj)
        => obj is PayloadDigest value && Equals(value);
    public override int GetHashCode()
        => a.GetHashCode() ^ b.GetHashCode() ^ c.GetHashCode() ^ d.GetHashCode();
}
