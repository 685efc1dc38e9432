/*
 * The wire rules that every packet rests on: SshWriter's mpint form and SshReader's refusal to
 * read past its data.
 */
using Daldevel.Protocols.Core.SshServer;

namespace Daldevel.Protocols.Tests;

public sealed class SshWireTests
{
    [Theory]
    [InlineData("008001", "00000003008001")]
    [InlineData("00007f", "000000017f")]
    [InlineData("0000", "00000000")]
    public void MPIntStripsZerosAndKeepsSignPositive(string magnitude, string wire)
        => Assert.Equal(wire, Convert.ToHexStringLower(new SshWriter().MPInt(Convert.FromHexString(magnitude)).Span));

    [Theory]
    [InlineData("00000005010203", "Truncated SSH message")]
    [InlineData("80000000010203", "SSH string too long")]
    public void ReaderRefusesBadString(string data, string message)
        => Assert.Equal(message, Assert.Throws<InvalidDataException>(() => new SshReader(Convert.FromHexString(data)).String().Length).Message);
}
