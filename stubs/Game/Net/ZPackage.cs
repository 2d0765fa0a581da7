// Stand-in for the game's ZPackage: a little-endian binary buffer that values are written to and read back from in order.
using System;
using System.IO;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    // A received buffer reads from its start.
    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int value) => m_writer.Write(value);
    public void Write(uint value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    // BinaryWriter refuses null, and a missing text reads back as empty on the other side anyway.
    public void Write(string value) => m_writer.Write(value ?? "");

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(byte[] data)
    {
        data ??= Array.Empty<byte>();
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public void Write(ZPackage package) => Write(package.GetArray());

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());
    public byte[] ReadByteArray() => m_reader.ReadBytes(ReadInt());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] GetArray() => m_stream.ToArray();
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;

    // RPC arguments travel as their own types in order; the handler's declared types read them back (ZRoutedRpc, ZDO values).
    internal void WriteObject(object value)
    {
        switch (value)
        {
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case long v: Write(v); break;
            case float v: Write(v); break;
            case bool v: Write(v); break;
            case string v: Write(v); break;
            case Vector3 v: Write(v); break;
            case Quaternion v: Write(v); break;
            case ZDOID v: Write(v); break;
            case byte[] v: Write(v); break;
            case ZPackage v: Write(v); break;
            case null: Write(""); break;
            default: throw new ArgumentException("ZPackage cannot carry a " + value.GetType());
        }
    }

    internal object ReadObject(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(uint)) return ReadUInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(Quaternion)) return ReadQuaternion();
        if (type == typeof(ZDOID)) return ReadZDOID();
        if (type == typeof(byte[])) return ReadByteArray();
        if (type == typeof(ZPackage)) return ReadPackage();
        throw new ArgumentException("ZPackage cannot carry a " + type);
    }
}
