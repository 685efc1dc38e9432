/*
 * Appends SSH wire encodings to a growable byte array through chained calls that each return the
 * writer. Grow reserves room at the end and advances length, so every encoder writes straight into
 * the buffer. Span, Memory and ToArray expose only the written part.
 */
using System.Buffers.Binary;
using System.Text;

namespace Daldevel.Protocols.Core.SshServer;

/// <summary>
/// Serialises SSH wire data (RFC 4251 §5): big-endian integers, length-prefixed strings and
/// multiple-precision integers. The buffer grows on demand.
/// </summary>
internal sealed class SshWriter
{
    /// <summary>
    /// Only the first length bytes are valid; the rest is spare capacity.
    /// </summary>
    private byte[] buffer;
    private int length;

    public SshWriter(int capacity = 256)
    {
        buffer = new byte[capacity];
    }

    public int Length => length;

    public ReadOnlySpan<byte> Span => buffer.AsSpan(0, length);

    public ReadOnlyMemory<byte> Memory => buffer.AsMemory(0, length);

    public byte[] ToArray() => Span.ToArray();

    /// <summary>
    /// Keeps the array and its capacity, so later writes overwrite the old bytes in place.
    /// </summary>
    public void Clear() => length = 0;

    /// <summary>
    /// Grows to double the capacity or to the exact need, whichever is larger. Example: 250 of 256
    /// bytes used and 300 asked for gives max(512, 550) = 550.
    /// </summary>
    private Span<byte> Grow(int count)
    {
        if (length + count > buffer.Length)
            Array.Resize(ref buffer, Math.Max(buffer.Length * 2, length + count));
        var span = buffer.AsSpan(length, count);
        length += count;
        return span;
    }

    public SshWriter Byte(byte value)
    {
        Grow(1)[0] = value;
        return this;
    }

    public SshWriter Bool(bool value) => Byte(value ? (byte)1 : (byte)0);

    public SshWriter UInt32(uint value)
    {
        BinaryPrimitives.WriteUInt32BigEndian(Grow(4), value);
        return this;
    }

    public SshWriter UInt64(ulong value)
    {
        BinaryPrimitives.WriteUInt64BigEndian(Grow(8), value);
        return this;
    }

    public SshWriter Raw(ReadOnlySpan<byte> data)
    {
        data.CopyTo(Grow(data.Length));
        return this;
    }

    /// <summary>
    /// A uint32 length, then the bytes themselves.
    /// </summary>
    public SshWriter String(ReadOnlySpan<byte> data)
    {
        UInt32((uint)data.Length);
        return Raw(data);
    }

    public SshWriter String(string text) => String(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// An integer in SSH's two's-complement, length-prefixed form; the callers pass unsigned
    /// magnitudes, leading zeros are stripped here and a zero octet is added where the top bit is set.
    /// </summary>
    public SshWriter MPInt(ReadOnlySpan<byte> magnitude)
    {
        // Example: 00 80 01 trims to 80 01, whose top bit is set, so it is written as length 3
        // followed by 00 80 01. An all-zero input trims to nothing and gives the empty string that
        // stands for zero.
        int start = 0;
        while (start < magnitude.Length && magnitude[start] == 0)
            start++;
        ReadOnlySpan<byte> trimmed = magnitude[start..];
        if (trimmed.Length > 0 && (trimmed[0] & 0x80) != 0)
        {
            // A leading zero octet keeps the value positive.
            UInt32((uint)trimmed.Length + 1);
            Byte(0);
            return Raw(trimmed);
        }
        return String(trimmed);
    }
}
