// Stand-in for the game's network package.
using System.IO;

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();

    public ZPackage()
    {
    }

    public ZPackage(byte[] data)
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Write(int data)
    {
        new BinaryWriter(m_stream).Write(data);
    }

    public void Write(float data)
    {
        new BinaryWriter(m_stream).Write(data);
    }

    public void Write(long data)
    {
        new BinaryWriter(m_stream).Write(data);
    }

    public void Write(string data)
    {
        new BinaryWriter(m_stream).Write(data);
    }

    public byte[] GetArray()
    {
        return m_stream.ToArray();
    }

    public int ReadInt()
    {
        return new BinaryReader(m_stream).ReadInt32();
    }

    public float ReadSingle()
    {
        return new BinaryReader(m_stream).ReadSingle();
    }

    public long ReadLong()
    {
        return new BinaryReader(m_stream).ReadInt64();
    }

    public string ReadString()
    {
        return new BinaryReader(m_stream).ReadString();
    }
}
