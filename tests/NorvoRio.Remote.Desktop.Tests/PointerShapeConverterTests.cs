/*
 * Feeds PointerShapeConverter.ToRgba tiny DXGI pointer shapes of types 1 (monochrome), 2 (colour)
 * and 4 (masked colour) and checks the RGBA bytes it returns.
 */
using NorvoRio.Remote.Desktop.Capture;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace NorvoRio.Remote.Desktop.Tests;

public class PointerShapeConverterTests
{
    private static OutduplPointerShapeInfo Info(uint type, uint width, uint height, uint pitch)
        => new() { Type = type, Width = width, Height = height, Pitch = pitch, HotSpot = new Int2(3, 4) };

    [Fact]
    public void Monochrome_AndXorMasks()
    {
        // Pikselat 0..3: AND 1001, XOR 0011 → transparent, i zi, i bardhë, i zi (inversioni).
        var shape = PointerShapeConverter.ToRgba(Info(1, 8, 2, 1), [0x90, 0x30]);

        // Height 2 holds the AND row and the XOR row, so the shape is one pixel high; the hotspot
        // (3, 4) passes through unchanged.
        Assert.Equal((8, 1, 3, 4), (shape.Width, shape.Height, shape.HotX, shape.HotY));
        Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0, 255, 255, 255, 255, 255, 0, 0, 0, 255 }, shape.Rgba[..16]);
    }

    [Fact]
    public void Color_SwapsBgraToRgba()
    {
        var shape = PointerShapeConverter.ToRgba(Info(2, 2, 1, 8), [1, 2, 3, 4, 5, 6, 7, 8]);

        Assert.Equal(new byte[] { 3, 2, 1, 4, 7, 6, 5, 8 }, shape.Rgba);
    }

    [Fact]
    public void MaskedColor_AlphaSelectsOpaqueOrXor()
    {
        var shape = PointerShapeConverter.ToRgba(Info(4, 3, 1, 12), [10, 20, 30, 0, 10, 20, 30, 255, 0, 0, 0, 255]);

        // Alpha 0 gives the colour fully opaque; alpha 255 marks an XOR pixel, which comes out
        // opaque black for 10,20,30 and transparent for black.
        Assert.Equal(new byte[] { 30, 20, 10, 255, 0, 0, 0, 255, 0, 0, 0, 0 }, shape.Rgba);
    }
}
