// Stand-in for Windows' Bluetooth LE API: the byte buffers of Windows.Storage.Streams.
namespace Windows.Storage.Streams;

/// <summary>
/// On Windows, IBuffer also has Capacity and a settable Length, and ToArray is an extension method.
/// </summary>
public interface IBuffer
{
    uint Length { get; }
    byte[] ToArray();
}

internal sealed class ArrayBuffer(byte[] bytes) : IBuffer
{
    public uint Length => (uint)bytes.Length;
    public byte[] ToArray() => (byte[])bytes.Clone();
}

public sealed class DataReader : IDisposable
{
    private readonly byte[] bytes;
    private int position;

    private DataReader(IBuffer buffer) => bytes = buffer.ToArray();

    public static DataReader FromBuffer(IBuffer buffer) => new(buffer);

    public void ReadBytes(byte[] value)
    {
        Array.Copy(bytes, position, value, 0, value.Length);
        position += value.Length;
    }

    public void Dispose() { }
}

public sealed class DataWriter
{
    private readonly List<byte> bytes = new();

    public void WriteBytes(byte[] value) => bytes.AddRange(value);

    public IBuffer DetachBuffer()
    {
        var buffer = new ArrayBuffer(bytes.ToArray());
        bytes.Clear();
        return buffer;
    }
}
