/*
 * Captures one monitor through DXGI Desktop Duplication into a GPU texture that it owns, and
 * converts cursor shapes into RGBA byte arrays. The constructor calls Recreate, which opens the
 * output, starts duplication and sizes the texture. Acquire is then called repeatedly: it waits
 * for a frame, copies any new desktop image into that texture, updates the stored pointer
 * position, reads a new cursor shape if one came with the frame, and releases the frame. The GPU
 * copy takes GpuDevice.ContextLock, the same lock Nv12Converter.Convert takes around its blit, so
 * capture and conversion never use the immediate context at the same time.
 */
using System.Runtime.InteropServices;
using NorvoRio.Remote.Desktop.Gpu;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace NorvoRio.Remote.Desktop.Capture;

/// <summary>Forma e kursorit, rgba e src + dimensionet.</summary>
public sealed record PointerShape(int Width, int Height, int HotX, int HotY, byte[] Rgba);

/// <summary>Rezultati i një pritjeje frame prej DXGI.</summary>
public readonly record struct CaptureResult(
    bool DesktopChanged,
    bool PointerMoved,
    bool PointerVisible,
    int PointerX,
    int PointerY,
    PointerShape? NewShape,
    bool Lost);

/// <summary>
/// DXGI Desktop Duplication — kap desktop-në GPU-side (BGRA hartë) + kursorin.
/// </summary>
public sealed partial class DesktopDuplicator : IFrameSource, IDisposable
{
    private readonly GpuDevice _gpu;
    private readonly MonitorInfo _monitor;
    private IDXGIOutputDuplication? _dup;
    private ID3D11Texture2D? _surface;
    /// <summary>
    /// Scratch buffer for cursor shape data. It grows to the largest size requested and never
    /// shrinks; a 64x64 colour cursor needs 64*64*4 = 16384 bytes, exactly the starting size.
    /// </summary>
    private byte[] _shapeBuffer = new byte[16 * 1024];

    /// <summary>
    /// Last known pointer state. It changes only when a frame reports a mouse update, and it is
    /// returned unchanged on timeouts and failures.
    /// </summary>
    private int _lastPointerX;
    private int _lastPointerY;
    private bool _lastVisible;

    /// <summary>Madhësia e desktop-it të mëparshëm (madhësi frame e capture).</summary>
    public int Width { get; private set; }
    public int Height { get; private set; }

    /// <summary>Frame-i i fundit (BGRA hartë). Lifeti: deri rikrijim.</summary>
    public ID3D11Texture2D Surface => _surface ?? throw new InvalidOperationException("Kapja nuk është nisur.");

    /// <summary>
    /// Construction runs Recreate, so an output index that cannot be enumerated, or a duplication
    /// that fails, throws from the constructor.
    /// </summary>
    public DesktopDuplicator(GpuDevice gpu, MonitorInfo monitor)
    {
        _gpu = gpu;
        _monitor = monitor;
        Recreate();
    }

    private IDXGIOutput1 OpenOutput()
    {
        // CheckError turns a failed HRESULT into an exception. The plain output is disposed once
        // IDXGIOutput1 has been queried, because the query result holds its own COM reference.
        _gpu.Adapter.EnumOutputs((uint)_monitor.OutputIndex, out IDXGIOutput? output).CheckError();
        using (output)
            return output.QueryInterface<IDXGIOutput1>();
    }

    /// <summary>Rikrijon duplicator-in (nevojitet pas ndryshim rezolucioni/SessionLost).</summary>
    public void Recreate()
    {
        // The old duplication is released before a new one is requested on the same output.
        _dup?.Dispose();
        _dup = null;

        using IDXGIOutput1 output = OpenOutput();

        // Win10 1809+ → DuplicateOutput1 me cursor capture në pipeline
        using IDXGIOutput5? output5 = output.QueryInterfaceOrNull<IDXGIOutput5>();
        // If IDXGIOutput5 is available, DuplicateOutput1 is tried with an explicit BGRA format.
        // When it returns null, after throwing, the code falls back to the older DuplicateOutput.
        if (output5 is not null)
            _dup = DuplicateOutput1(output5, _gpu.Device) ?? output.DuplicateOutput(_gpu.Device);
        else
            _dup = output.DuplicateOutput(_gpu.Device);

        OutduplDescription desc = _dup.Description;
        // The texture is replaced only on first use or when the mode size changes. At the same
        // size, Surface keeps the same object, so Nv12Converter.Convert, which rebuilds its input
        // view only when the texture reference changes, keeps its cached view.
        if (_surface is null || Width != (int)desc.ModeDescription.Width || Height != (int)desc.ModeDescription.Height)
        {
            _surface?.Dispose();
            Width = (int)desc.ModeDescription.Width;
            Height = (int)desc.ModeDescription.Height;
            _surface = _gpu.Device.CreateTexture2D(SurfaceDescription(Width, Height));
        }
    }

    /// <summary>Përshkrimi i sipërfaqes BGRA të kapjes.</summary>
    internal static Texture2DDescription SurfaceDescription(int width, int height) => new()
    {
        Width = (uint)width,
        Height = (uint)height,
        MipLevels = 1,
        ArraySize = 1,
        Format = Format.B8G8R8A8_UNorm,
        SampleDescription = new SampleDescription(1, 0),
        Usage = ResourceUsage.Default,
        BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget
    };

    /// <summary>Pret një frame-i; kthen mbi frame-in e fundit, desktop-shape/kursor-note.</summary>
    public CaptureResult Acquire(int timeoutMs)
    {
        // With no duplication there is nothing to wait on, so the result reports Lost=true and
        // repeats the last pointer state.
        if (_dup is null)
            return new CaptureResult(false, false, _lastVisible, _lastPointerX, _lastPointerY, null, true);

        Result fr = _dup.AcquireNextFrame((uint)timeoutMs, out OutduplFrameInfo info, out IDXGIResource? resource);
        // A timeout is not an error: Lost stays false and nothing changed. Any other failure, such
        // as access lost after a mode switch, reports Lost=true so the caller can call Recreate.
        if (fr.Code == Vortice.DXGI.ResultCode.WaitTimeout.Code)
            return new CaptureResult(false, false, _lastVisible, _lastPointerX, _lastPointerY, null, false);
        if (fr.Failure)
            return new CaptureResult(false, false, _lastVisible, _lastPointerX, _lastPointerY, null, true);

        // Para se të lirohet frame-i, lexojmë desktop-in dhe të dhënat e kursorit
        bool changed = false;
        PointerShape? shape = null;
        bool moved = false;
        try
        {
            // LastPresentTime is zero when only the pointer changed, so the desktop is copied only
            // when a new image was presented.
            if (info.LastPresentTime != 0 && resource is not null)
            {
                using ID3D11Texture2D tex = resource.QueryInterface<ID3D11Texture2D>();
                // Context është single-thread; serializojmë capture + encoder
                lock (_gpu.ContextLock)
                    _gpu.Context.CopyResource(_surface!, tex);
                changed = true;
            }
            // The position is read only when the mouse data was updated. Moved compares against
            // the stored state, so a frame reporting the same visible position (100,200) as before
            // gives moved=false.
            if (info.LastMouseUpdateTime != 0)
            {
                bool visible = info.PointerPosition.Visible;
                int px = info.PointerPosition.Position.X;
                int py = info.PointerPosition.Position.Y;
                moved = visible != _lastVisible || px != _lastPointerX || py != _lastPointerY;
                _lastVisible = visible;
                _lastPointerX = px;
                _lastPointerY = py;
            }
            // The shape must be read while the frame is still acquired, before ReleaseFrame in the
            // finally block.
            if (info.PointerShapeBufferSize > 0)
            {
                shape = ReadPointerShape((int)info.PointerShapeBufferSize);
            }
        }
        finally
        {
            // The frame is released even if the copy or the shape read throws. DXGI requires
            // ReleaseFrame before the next AcquireNextFrame.
            resource?.Dispose();
            _dup.ReleaseFrame();
        }

        return new CaptureResult(changed, moved, _lastVisible, _lastPointerX, _lastPointerY, shape, false);
    }

    /// <summary>DuplicateOutput1 me formatin e sipërfaqes; null kur dështon.</summary>
    private static IDXGIOutputDuplication? DuplicateOutput1(IDXGIOutput5 output, ID3D11Device device)
    {
        // SharpGen throws SharpGenException for a failed HRESULT. Returning null here lets
        // Recreate fall back to DuplicateOutput.
        try { return output.DuplicateOutput1(device, [Format.B8G8R8A8_UNorm]); }
        catch (SharpGenException) { return null; }
    }

    private unsafe PointerShape? ReadPointerShape(int size)
    {
        // The full buffer length is passed to GetFramePointerShape, not just size. The buffer is
        // reallocated only when the reported size exceeds it: a 128x128 colour cursor (65536
        // bytes) triggers growth.
        if (_shapeBuffer.Length < size)
            _shapeBuffer = new byte[size];

        fixed (byte* ptr = _shapeBuffer)
        {
            Result r = _dup!.GetFramePointerShape((uint)_shapeBuffer.Length, (nint)ptr,
                out _, out OutduplPointerShapeInfo shapeInfo);
            if (r.Failure)
                return null;

            // The converter reads from the shared buffer but copies the pixels into a new array,
            // so the buffer can be reused on the next shape.
            return PointerShapeConverter.ToRgba(shapeInfo, _shapeBuffer);
        }
    }

    public void Dispose()
    {
        _dup?.Dispose();
        _surface?.Dispose();
    }
}

/// <summary>Shndëron formën e kursorit me DXGI në rgba 32bpp (alpha-aware).</summary>
public static class PointerShapeConverter
{
    private const uint Monochrome = 0x0001;
    private const uint Color = 0x0002;
    private const uint MaskedColor = 0x0004;

    /// <summary>
    /// Produces tightly packed RGBA, width*4 bytes per row, from DXGI shape data whose rows are
    /// Pitch bytes apart. Any Type other than Monochrome takes the 32-bit branch.
    /// </summary>
    public static PointerShape ToRgba(OutduplPointerShapeInfo si, byte[] src)
    {
        int width = (int)si.Width;
        int pitch = (int)si.Pitch;
        int hx = si.HotSpot.X;
        int hy = si.HotSpot.Y;

        if (si.Type == Monochrome)
        {
            // Monochrome data stacks the AND mask above the XOR mask, so the reported height is
            // twice the cursor height.
            int height = (int)si.Height / 2; // dy rreshta: AND mask + XOR mask
            byte[] rgba = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // Each row holds one bit per pixel, most significant bit first. For x=10 the
                    // pixel is in byte 1 under mask 0x80>>2 = 0x20.
                    int byteOffset = x / 8;
                    int bitMask = 0x80 >> (x % 8);
                    bool and = (src[y * pitch + byteOffset] & bitMask) != 0;
                    bool xor = (src[(y + height) * pitch + byteOffset] & bitMask) != 0;
                    int d = (y * width + x) * 4;
                    // Pixels with AND=1 and XOR=0 keep their zero-initialised alpha, so they are
                    // transparent. AND=0, XOR=1 becomes opaque white. Both other combinations
                    // become opaque black.
                    if (and && !xor) continue; // transparent
                    byte gray = !and && xor ? (byte)0xFF : (byte)0x00;
                    rgba[d] = gray;
                    rgba[d + 1] = gray;
                    rgba[d + 2] = gray;
                    rgba[d + 3] = 0xFF;
                }
            return new PointerShape(width, height, hx, hy, rgba);
        }
        else
        {
            int height = (int)si.Height;
            bool masked = si.Type == MaskedColor;
            byte[] rgba = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Source pixels are BGRA and the output is RGBA, so the red and blue bytes are
                    // swapped.
                    int s = y * pitch + x * 4;
                    int d = (y * width + x) * 4;
                    byte b = src[s], g = src[s + 1], r = src[s + 2], a = src[s + 3];
                    if (masked)
                    {
                        // Masked colour: an alpha of 0 means the colour replaces the screen, so it
                        // is copied as opaque. A non-zero alpha with a non-zero colour becomes an
                        // opaque pixel whose RGB stays zero. A non-zero alpha with black stays
                        // fully transparent.
                        if (a == 0)
                        {
                            rgba[d] = r;
                            rgba[d + 1] = g;
                            rgba[d + 2] = b;
                            rgba[d + 3] = 0xFF;
                        }
                        else if ((r | g | b) != 0)
                        {
                            rgba[d + 3] = 0xFF;
                        }
                        continue;
                    }
                    // Plain colour cursors keep their own per-pixel alpha.
                    rgba[d] = r;
                    rgba[d + 1] = g;
                    rgba[d + 2] = b;
                    rgba[d + 3] = a;
                }
            }
            return new PointerShape(width, height, hx, hy, rgba);
        }
    }
}
