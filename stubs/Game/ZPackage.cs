// Stand-in for the game's ZPackage (not the game): a byte buffer that values are written to and read
// back from, in order. Base64 is the text form used where a package is kept in a string.
using System;
using System.IO;
using System.Text;
using UnityEngine;

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(string base64) : this()
    {
        if (!string.IsNullOrEmpty(base64)) Load(Convert.FromBase64String(base64));
    }

    public ZPackage(byte[] data) : this() { Load(data); }

    public ZPackage(byte[] data, int dataSize) : this()
    {
        m_writer.Write(data, 0, dataSize);
        m_stream.Position = 0L;
    }

    public void Load(byte[] data)
    {
        Clear();
        if (data != null) m_writer.Write(data);
        m_stream.Position = 0L;
    }

    public void Clear()
    {
        m_stream.Position = 0L;
        m_stream.SetLength(0L);
    }

    public void Write(ZPackage pkg)
    {
        byte[] a = pkg.GetArray();
        m_writer.Write(a.Length);
        m_writer.Write(a);
    }

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(bool data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector3 v3)
    {
        m_writer.Write(v3.x);
        m_writer.Write(v3.y);
        m_writer.Write(v3.z);
    }

    public void Write(Vector2i v2)
    {
        m_writer.Write(v2.x);
        m_writer.Write(v2.y);
    }

    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public bool ReadBool() => m_reader.ReadBoolean();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Vector2i ReadVector2i() => new Vector2i(m_reader.ReadInt32(), m_reader.ReadInt32());

    public ZPackage ReadPackage()
    {
        int n = m_reader.ReadInt32();
        return new ZPackage(m_reader.ReadBytes(n));
    }

    public void ReadPackage(ref ZPackage pkg)
    {
        int n = m_reader.ReadInt32();
        pkg.Load(m_reader.ReadBytes(n));
    }

    public byte[] ReadByteArray()
    {
        int n = m_reader.ReadInt32();
        return m_reader.ReadBytes(n);
    }

    public string GetBase64() => Convert.ToBase64String(GetArray());

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public void SetPos(int pos) => m_stream.Position = pos;
    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }
}
