using System.Diagnostics;
using NorvoRio.Remote.Desktop.Gpu;
using Vortice.Direct3D11;

namespace NorvoRio.Remote.Desktop.Capture;

/// <summary>
/// Burim provë në vend të desktop-it (PDR_SYNTHETIC=1): një model që rrëshqet horizontalisht,
/// deri 60 kuadro në sekondë, pa kursor.
/// </summary>
public sealed class SyntheticFrameSource : IFrameSource
{
    private static readonly long Interval = Stopwatch.Frequency / 60;

    private readonly GpuDevice _gpu;
    private readonly ID3D11Texture2D _surface;
    // Modeli dy herë më i gjerë se kuadri: çdo kuadër lexon një dritare të zhvendosur.
    private readonly byte[] _pattern;
    private long _next = Stopwatch.GetTimestamp();
    private int _shift;

    public int Width { get; }
    public int Height { get; }
    public ID3D11Texture2D Surface => _surface;

    public SyntheticFrameSource(GpuDevice gpu, int width, int height)
    {
        _gpu = gpu;
        Width = width;
        Height = height;
        _surface = gpu.Device.CreateTexture2D(DesktopDuplicator.SurfaceDescription(width, height));
        _pattern = new byte[width * 2 * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width * 2; x++)
            {
                int d = (y * width * 2 + x) * 4;
                int px = x % width;
                _pattern[d] = (byte)(px * 255 / width);                       // B
                _pattern[d + 1] = (byte)(y * 255 / height);                   // G
                _pattern[d + 2] = (byte)((px / 64 + y / 64) % 2 == 0 ? 255 : 0); // R: kuadrate
                _pattern[d + 3] = 255;
            }
    }

    /// <summary>Vizaton kuadrin e radhës kur i vjen koha, duke pritur deri <paramref name="timeoutMs"/>.</summary>
    public CaptureResult Acquire(int timeoutMs)
    {
        TimeSpan wait = Stopwatch.GetElapsedTime(Stopwatch.GetTimestamp(), _next);
        if (wait.TotalMilliseconds > timeoutMs)
        {
            Thread.Sleep(timeoutMs);
            return new CaptureResult(false, false, false, 0, 0, null, false);
        }
        if (wait > TimeSpan.Zero) Thread.Sleep(wait);
        _next = Stopwatch.GetTimestamp() + Interval;

        int shift = _shift;
        _shift = (_shift + 8) % Width;
        lock (_gpu.ContextLock)
            _gpu.Context.UpdateSubresource<byte>(_pattern.AsSpan(shift * 4), _surface, 0, (uint)(Width * 8), 0, null);
        return new CaptureResult(true, false, false, 0, 0, null, false);
    }

    public void Dispose() => _surface.Dispose();
}
