// Stand-in for the Windows Runtime buffer and reader (Windows.Storage.Streams IBuffer and
// DataReader), as the Bluetooth stand-ins in this folder hand out advertisement data.
using System;

namespace Windows.Storage.Streams;

/// <summary>A block of bytes.</summary>
public interface IBuffer
{
    /// <summary>Number of bytes held.</summary>
    uint Length { get; }
}

/// <summary>A buffer over a byte array.</summary>
internal sealed class ByteArrayBuffer : IBuffer
{
    public ByteArrayBuffer(byte[] bytes) => Bytes = bytes;

    public byte[] Bytes { get; }

    public uint Length => (uint)Bytes.Length;
}

/// <summary>Reads a buffer from its start, each read continuing where the last one ended.</summary>
public sealed class DataReader : IDisposable
{
    private readonly byte[] _bytes;
    private int _position;

    private DataReader(byte[] bytes) => _bytes = bytes;

    public static DataReader FromBuffer(IBuffer buffer) => new(((ByteArrayBuffer)buffer).Bytes);

    /// <summary>
    /// Fills <paramref name="value"/> with the next bytes; throws when fewer than its length are
    /// left.
    /// </summary>
    public void ReadBytes(byte[] value)
    {
        if (value.Length > _bytes.Length - _position)
            throw new InvalidOperationException("The buffer holds fewer bytes than requested.");
        Array.Copy(_bytes, _position, value, 0, value.Length);
        _position += value.Length;
    }

    public void Dispose()
    {
    }
}
