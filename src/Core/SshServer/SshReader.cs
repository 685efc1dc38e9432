/*
 * Reads SSH wire fields in order from one span, advancing index as it goes. Every read passes
 * through Take, which throws InvalidDataException instead of reading past the end. Being a ref
 * struct, it cannot outlive the span it reads.
 */
using System.Buffers.Binary;
using System.Text;

namespace Daldevel.Protocols.Core.SshServer;

/// <summary>
/// Parses SSH wire data (RFC 4251 §5): the inverse of <see cref="SshWriter"/>. Returns spans into
/// the input; nothing is retained.
/// </summary>
internal ref struct SshReader
{
    private readonly ReadOnlySpan<byte> data;
    /// <summary>
    /// Position of the next unread byte. It never passes data.Length.
    /// </summary>
    private int index;

    public SshReader(ReadOnlySpan<byte> data)
    {
        this.data = data;
        index = 0;
    }

    public int Remaining => data.Length - index;

    public bool AtEnd => index >= data.Length;

    private ReadOnlySpan<byte> Take(int count)
    {
        if (count < 0 || count > Remaining)
            throw new InvalidDataException("Truncated SSH message");
        ReadOnlySpan<byte> result = data.Slice(index, count);
        index += count;
        return result;
    }

    public byte Byte() => Take(1)[0];

    public bool Bool() => Byte() != 0;

    public uint UInt32() => BinaryPrimitives.ReadUInt32BigEndian(Take(4));

    public ulong UInt64() => BinaryPrimitives.ReadUInt64BigEndian(Take(8));

    public ReadOnlySpan<byte> Raw(int count) => Take(count);

    public ReadOnlySpan<byte> String()
    {
        uint length = UInt32();
        // A length above int.MaxValue would turn negative when cast, so it is rejected first. Any
        // length beyond the remaining bytes fails in Take.
        if (length > int.MaxValue)
            throw new InvalidDataException("SSH string too long");
        return Take((int)length);
    }

    public string Utf8() => Encoding.UTF8.GetString(String());

    /// <summary>
    /// The ASCII decoder turns non-ASCII bytes into '?', so such names never match a supported
    /// algorithm.
    /// </summary>
    public string Ascii() => Encoding.ASCII.GetString(String());

    /// <summary>The rest of the payload.</summary>
    public ReadOnlySpan<byte> Rest() => Take(Remaining);
}
