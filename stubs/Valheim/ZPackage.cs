// Stand-in for Valheim's ZPackage (game code is not available here); written from CraftFrom's callers.
using System.IO;
using System.Text;
using UnityEngine;

/// A binary package: little-endian values, fixed sizes (bool 1, ushort 2, int/uint/float 4,
/// long/double 8, ZDOID 12); a short read throws EndOfStreamException.
public partial class ZPackage
{
    private readonly MemoryStream m_stream = new();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Write(bool value) => m_writer.Write(value);
    public void Write(ushort value) => m_writer.Write(value);
    public void Write(int value) => m_writer.Write(value);
    public void Write(uint value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(double value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value ?? "");
    public void Write(byte[] value) { m_writer.Write(value.Length); m_writer.Write(value); }
    public void Write(ZPackage package) => Write(package.GetArray());
    public void Write(Vector3 value) { m_writer.Write(value.x); m_writer.Write(value.y); m_writer.Write(value.z); }
    public void Write(Quaternion value) { m_writer.Write(value.x); m_writer.Write(value.y); m_writer.Write(value.z); m_writer.Write(value.w); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }

    public bool ReadBool() => m_reader.ReadBoolean();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();

    public byte[] ReadByteArray()
    {
        int length = m_reader.ReadInt32();
        if (length < 0 || length > m_stream.Length - m_stream.Position) throw new EndOfStreamException();
        return m_reader.ReadBytes(length);
    }

    public ZPackage ReadPackage() => new(ReadByteArray());
    public Vector3 ReadVector3() => new(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new(ReadLong(), ReadUInt());

    /// Total content length in bytes, whatever the read position.
    public int Size() => (int)m_stream.Length;
    public byte[] GetArray() => m_stream.ToArray();
    public void SetPos(int pos) => m_stream.Position = pos;

    public void Clear()
    {
        m_stream.SetLength(0);
        m_stream.Position = 0;
    }
}
