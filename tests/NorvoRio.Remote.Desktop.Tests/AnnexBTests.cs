/*
 * Checks AnnexB on hand-built H.264 byte streams: IDR detection after a three- or four-byte start
 * code, and the codec string built from an SPS.
 */
using NorvoRio.Remote.Desktop.Encoding;

namespace NorvoRio.Remote.Desktop.Tests;

public class AnnexBTests
{
    [Fact]
    public void ContainsIdr_FindsIdrAfterEitherStartCode()
    {
        byte[] sps = [0, 0, 0, 1, 0x67, 0x64, 0x00, 0x1f];
        Assert.True(AnnexB.ContainsIdr([.. sps, 0, 0, 1, 0x65, 0x88]));
        Assert.True(AnnexB.ContainsIdr([.. sps, 0, 0, 0, 1, 0x65, 0x88]));
        Assert.False(AnnexB.ContainsIdr([0, 0, 0, 1, 0x41, 0x9a, 0, 0, 1, 0x41, 0x9b]));
    }

    [Fact]
    public void CodecString_ReadsProfileAndLevelFromSps()
    {
        Assert.Equal("avc1.64001f", AnnexB.CodecString([0, 0, 0, 1, 0x67, 0x64, 0x00, 0x1f, 0xac]));
        // A stream that begins with an IDR slice instead of an SPS must give null.
        Assert.Null(AnnexB.CodecString([0, 0, 0, 1, 0x65, 0x88, 0x84, 0x00, 0x10]));
    }
}
