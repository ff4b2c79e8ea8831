/*
 * Converts a BGRA texture to NV12 on the GPU using a D3D11 video processor built for fixed input
 * and output sizes, with optional rotation. The constructor creates the processor, sets the colour
 * spaces, and allocates a ring of NV12 textures, each with its own output view. Each Convert call
 * blits into the next ring slot under GpuDevice.ContextLock and returns that texture. A returned
 * texture is overwritten after poolSize more calls. The input view is cached for the last input
 * texture and rebuilt only when a different texture object is passed in.
 */
using NorvoRio.Remote.Desktop.Gpu;
using Vortice;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace NorvoRio.Remote.Desktop.Encoding;

/// <summary>
/// Shndërron BGRA (hartë DDA) → NV12 me Video Processor blitter në GPU.
/// Hyrja mund të jetë në madhësinë e rrotulluar — kthim 0/90/180/270 sipas konfigurimit.
/// </summary>
public sealed class Nv12Converter : IDisposable
{
    private readonly GpuDevice _gpu;
    private readonly ID3D11VideoDevice _vd;
    private readonly ID3D11VideoContext _vc;
    private ID3D11VideoProcessorEnumerator _enum;
    private ID3D11VideoProcessor _vp;

    // Tekstura dalëse pool — rreth të encoderit, asnjëherë përdorim dysh njëkohësisht.
    private readonly ID3D11Texture2D[] _pool;
    private readonly ID3D11VideoProcessorOutputView[] _outViews;
    private int _next;
    private ID3D11Texture2D? _lastInput;
    private ID3D11VideoProcessorInputView? _inView;

    public int InputWidth { get; }
    public int InputHeight { get; }
    public int OutputWidth { get; }
    public int OutputHeight { get; }

    /// <param name="rotationDegrees">0/90/180/270 — ku 90/270 kanë dhe swap të dalja.</param>
    /// <param name="poolSize">Sa tekstura dalëse ka rrethi (parazgjedhje 4).</param>
    public Nv12Converter(GpuDevice gpu, int inW, int inH, int outW, int outH, int rotationDegrees = 0, int poolSize = 4)
    {
        _gpu = gpu;
        _vd = gpu.VideoDevice ?? throw new NotSupportedException("Pajisja s'ka Video Processor (D3D11 Video).");
        _vc = gpu.VideoContext ?? throw new NotSupportedException("Pajisja s'ka Video Context.");
        InputWidth = inW;
        InputHeight = inH;
        // NV12 stores chroma at half resolution in both directions, so output dimensions are
        // rounded down to even numbers, for example 1921 becomes 1920. Input sizes are kept as
        // given.
        OutputWidth = outW & ~1;
        OutputHeight = outH & ~1;

        VideoProcessorContentDescription contentDesc = new()
        {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputWidth = (uint)inW,
            InputHeight = (uint)inH,
            OutputWidth = (uint)OutputWidth,
            OutputHeight = (uint)OutputHeight,
            InputFrameRate = new Rational(60, 1),
            OutputFrameRate = new Rational(60, 1),
            Usage = VideoUsage.OptimalSpeed
        };

        // The enumerator describes the content sizes and rates. The processor is then created with
        // rate-conversion index 0.
        ThrowIfFailed(_vd.CreateVideoProcessorEnumerator(ref contentDesc, out _enum));
        ThrowIfFailed(_vd.CreateVideoProcessor(_enum, 0, out _vp));

        // BT.709 limited-range si dalje.
        _vc.VideoProcessorSetStreamColorSpace(_vp, 0, new VideoProcessorColorSpace
        {
            Usage = 0,
            RGB_Range = 0,
            YCbCr_Matrix = 1, // BT.709
            Nominal_Range = 2 // 0..255
        });
        _vc.VideoProcessorSetOutputColorSpace(_vp, new VideoProcessorColorSpace
        {
            Usage = 0,
            RGB_Range = 0,
            YCbCr_Matrix = 1,
            Nominal_Range = 1 // 16..235
        });
        _vc.VideoProcessorSetStreamFrameFormat(_vp, 0, VideoFrameFormat.Progressive);
        // Automatic processing is disabled on the stream.
        _vc.VideoProcessorSetStreamAutoProcessingMode(_vp, 0, false);

        if (rotationDegrees != 0)
        {
            // The rotation enum value is rotationDegrees/90, so 90 gives 1 and 270 gives 3. With
            // integer division, 45 gives 0, which is applied as no rotation.
            _vc.VideoProcessorSetStreamRotation(_vp, 0, true,
                (VideoProcessorRotation)(rotationDegrees / 90));
        }

        // poolSize must be at least 1. With 0, the modulo in Convert throws DivideByZeroException.
        _pool = new ID3D11Texture2D[poolSize];
        _outViews = new ID3D11VideoProcessorOutputView[poolSize];
        for (int i = 0; i < poolSize; i++)
        {
            _pool[i] = gpu.Device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)OutputWidth,
                Height = (uint)OutputHeight,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.NV12,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget
            });
            VideoProcessorOutputViewDescription ovd = new()
            {
                ViewDimension = VideoProcessorOutputViewDimension.Texture2D
            };
            ThrowIfFailed(_vd.CreateVideoProcessorOutputView(_pool[i], _enum, ovd, out _outViews[i]));
        }
    }

    /// <summary>Shndërron; kthen teksturën NV12 (majtas zbatueshëm deri në frame-in tjetër).</summary>
    public ID3D11Texture2D Convert(ID3D11Texture2D bgra)
    {
        // Input view e rikrijojmë nëse hartë DDA është rikrijuar (ose madhësia ka ndryshuar)
        if (!ReferenceEquals(bgra, _lastInput))
        {
            _inView?.Dispose();
            VideoProcessorInputViewDescription ivd = new()
            {
                FourCC = 0,
                ViewDimension = VideoProcessorInputViewDimension.Texture2D,
                Texture2D = new Texture2DVideoProcessorInputView { MipSlice = 0, ArraySlice = 0 }
            };
            ThrowIfFailed(_vd.CreateVideoProcessorInputView(bgra, _enum, ivd, out _inView));
            _lastInput = bgra;
        }

        // The ring index advances round-robin: with a pool of 4, successive calls use slots 0, 1,
        // 2, 3, 0.
        int idx = _next;
        _next = (_next + 1) % _pool.Length;

        VideoProcessorStream stream = new() { Enable = true, InputSurface = _inView };

        // The rectangles and the blit share the immediate context with DesktopDuplicator's
        // CopyResource, so they are done under the same lock.
        lock (_gpu.ContextLock)
        {
            _vc.VideoProcessorSetStreamSourceRect(_vp, 0, true,
                new RawRect(0, 0, InputWidth, InputHeight));
            _vc.VideoProcessorSetStreamDestRect(_vp, 0, true,
                new RawRect(0, 0, OutputWidth, OutputHeight));
            _vc.VideoProcessorSetOutputTargetRect(_vp, true,
                new RawRect(0, 0, OutputWidth, OutputHeight));

            // A single enabled stream is blitted at output frame index 0.
            ThrowIfFailed(_vc.VideoProcessorBlt(_vp, _outViews[idx], 0, 1, new[] { stream }));
        }
        // The texture remains owned by the converter; callers must not dispose it.
        return _pool[idx];
    }

    public void Dispose()
    {
        // _lastInput is not disposed because the converter did not create it; only the view over
        // it is released.
        _inView?.Dispose();
        foreach (ID3D11VideoProcessorOutputView v in _outViews) v?.Dispose();
        foreach (ID3D11Texture2D t in _pool) t?.Dispose();
        _vp?.Dispose();
        _enum?.Dispose();
    }

    /// <summary>
    /// CheckError throws for a failed HRESULT and does nothing for success.
    /// </summary>
    private static void ThrowIfFailed(SharpGen.Runtime.Result r) => r.CheckError();
}
