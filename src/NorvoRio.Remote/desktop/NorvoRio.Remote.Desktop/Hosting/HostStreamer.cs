/*
 * Streams the host screen. A dedicated capture thread duplicates a monitor, converts each image to
 * NV12 on the GPU and hands it to an H.264 encoder. The encoder's FrameEncoded callback queues
 * frames into a bounded channel, and a separate send task drains that channel into the
 * VideoSender. Control methods only set volatile fields that the capture loop reads on its next
 * pass, so monitor switches, keyframe requests, pauses and bitrate changes take effect
 * asynchronously. The _pending counter tracks frames from encode submission until they are sent or
 * dropped, and the sender uses it to gate new encodes.
 */
using System.Buffers;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using NorvoRio.Remote.Core.Streaming;
using NorvoRio.Remote.Desktop.Capture;
using NorvoRio.Remote.Desktop.Encoding;
using NorvoRio.Remote.Desktop.Gpu;
using NorvoRio.Remote.Desktop.Native;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace NorvoRio.Remote.Desktop.Hosting;

public sealed class HostStreamer : IDisposable
{
    readonly VideoSender _sender;
    readonly Action<CursorUpdate> _onCursor;
    readonly Action<string>? _log;
    readonly Thread _thread;
    readonly Task _sendTask;
    /// <summary>
    /// Holds at most 8 frames; OnEncoded uses TryWrite, so a full channel drops the frame instead
    /// of blocking the encoder callback.
    /// </summary>
    readonly Channel<EncodedFrame> _out = Channel.CreateBounded<EncodedFrame>(new BoundedChannelOptions(8)
    {
        SingleReader = true,
        FullMode = BoundedChannelFullMode.Wait
    });
    volatile bool _stop;
    volatile bool _keyRequested = true;
    volatile int _requestedMonitor;
    /// <summary>
    /// Latest bitrate from the sender, with 0 meaning no change is pending; the capture loop
    /// consumes it and resets it to 0.
    /// </summary>
    volatile int _pendingBitrate;
    volatile int _maxFps = 60;
    volatile bool _paused;
    /// <summary>
    /// Frames submitted to the encoder but not yet sent or dropped; it is changed only through
    /// Interlocked.
    /// </summary>
    int _pending;

    public int ActiveMonitor { get; private set; } = -1;
    public string EncoderName { get; private set; } = "";
    public IReadOnlyList<MonitorInfo> MonitorList => _monitors;
    public int Width { get; private set; }
    public int Height { get; private set; }
    public double EncodeMs { get; private set; }
    public double Fps { get; private set; }
    List<MonitorInfo> _monitors = Monitors.Enumerate();
    /// <summary>
    /// Raised with a message when capture fails with a new error, and with null once a pipeline is
    /// built again after that failure.
    /// </summary>
    public event Action<string?>? CaptureBlocked;

    public HostStreamer(VideoSender sender, Action<CursorUpdate> onCursor, int monitor = 0, Action<string>? log = null)
    {
        _sender = sender;
        _onCursor = onCursor;
        _log = log;
        _requestedMonitor = monitor;
        // The handler only stores the value; the capture thread applies it, so pipeline changes
        // stay on one thread.
        _sender.BitrateChanged += b => _pendingBitrate = b;
        _sendTask = Task.Run(SendLoop);
        _thread = new Thread(CaptureLoop) { IsBackground = true, Name = "Kapja e ekranit", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    public void SelectMonitor(int index)
    {
        _requestedMonitor = index;
        _keyRequested = true;
    }

    public void RequestKeyFrame() => _keyRequested = true;

    /// <summary>Caps capture/encode rate (5–60).</summary>
    public void SetMaxFps(int fps) => _maxFps = Math.Clamp(fps, 5, 60);

    /// <summary>Pauses capture and encode; resuming forces a keyframe.</summary>
    public void SetPaused(bool paused)
    {
        _paused = paused;
        if (!paused) _keyRequested = true;
    }

    /// <summary>
    /// Downscales at once but scales up with hysteresis. For a 1920-wide source, 1,000,000 bps
    /// wants 0.75 and 700,000 wants 0.5. With current 0.5 and 1,100,000 bps, want is 0.75, but 0.5
    /// ≤ 0.75 and the bitrate is under 1,950,000, so 0.5 is kept; at 2,000,000 want is 1.0 and is
    /// returned.
    /// </summary>
    static double ScaleFor(int bitrate, int srcW, double current)
    {
        double want = 1.0;
        if (srcW > 1600 && bitrate < 1_500_000) want = 0.75;
        if (srcW > 1280 && bitrate < 800_000) want = 0.5;
        if (want > current)
        {
            if (current <= 0.5 && bitrate < 1_040_000) return current;
            if (current <= 0.75 && bitrate < 1_950_000) return current;
        }
        return want;
    }

    async Task SendLoop()
    {
        await foreach (var f in _out.Reader.ReadAllAsync())
        {
            // Dividing by 10 turns 100 ns units into microseconds. Send errors are ignored so the
            // loop keeps running, and finally releases the frame's _pending slot.
            try { await _sender.SendAsync(f.Data, f.KeyFrame, f.Width, f.Height, f.Timestamp100ns / 10); }
            catch { }
            finally { Interlocked.Decrement(ref _pending); }
        }
    }

    void CaptureLoop()
    {
        // Sets a 1 ms Windows timer resolution so the Thread.Sleep(1) waits stay short;
        // timeEndPeriod undoes it after the loop.
        timeBeginPeriod(1);
        Pipeline? pipe = null;
        long forceAt = 0;
        long lastSent = 0;
        long warmupAt = Stopwatch.GetTimestamp();
        int refreshes = 0;
        int frames = 0;
        var sw = Stopwatch.StartNew();
        double scale = 1.0;
        long lastRescale = 0;
        bool dirty = true;
        string? captureError = null;
        long retryAt = 0;
        while (!_stop)
        {
            try
            {
                long now = Stopwatch.GetTimestamp();
                int want = _requestedMonitor;
                // Rebuilds when no pipeline exists or another monitor was requested; retryAt holds
                // rebuilds back 100 ms after a lost duplication and 500 ms after an error.
                if (pipe is null || pipe.MonitorIndex != want)
                {
                    if (now < retryAt) { Thread.Sleep(50); continue; }
                    pipe?.Dispose(); pipe = null;
                    InputDesktop.SwitchThreadToInputDesktop();
                    _monitors = Monitors.Enumerate();
                    // An index past the current monitor list falls back to 0 and is written back,
                    // so the next pass does not rebuild again.
                    if (want >= _monitors.Count) want = _requestedMonitor = 0;
                    pipe = Pipeline.Create(_monitors[want], scale, Math.Max(_sender.TargetBitrate, 300_000), _maxFps, OnEncoded);
                    ActiveMonitor = want;
                    // About 0.09 bits per pixel at 60 frames, clamped to 2–30 Mbps; 1920x1080
                    // gives 1920*1080*60*0.09 ≈ 11.2 Mbps.
                    _sender.MaxBitrate = (int)Math.Clamp(pipe.Encoder.Width * pipe.Encoder.Height * 60 * 0.09, 2_000_000, 30_000_000);
                    _sender.TargetFps = _maxFps;
                    EncoderName = pipe.Encoder.Name;
                    Width = pipe.Encoder.Width;
                    Height = pipe.Encoder.Height;
                    _keyRequested = true;
                    dirty = true;
                    if (captureError is not null) { captureError = null; CaptureBlocked?.Invoke(null); }
                    _log?.Invoke($"Kapja: monitori {want} {pipe.Duplicator.Width}x{pipe.Duplicator.Height} → {Width}x{Height}, {EncoderName}");
                }

                // A timeout of 0 polls without blocking.
                var res = pipe.Duplicator.Acquire(0);
                if (res.Lost) { pipe.Dispose(); pipe = null; retryAt = now + Stopwatch.Frequency / 10; continue; }
                if (res.NewShape is not null || res.PointerMoved)
                    _onCursor(new CursorUpdate(res.NewShape, res.PointerVisible, res.PointerX, res.PointerY));
                // Marks the frame dirty and arms two follow-up refreshes timed from this change.
                if (res.DesktopChanged) { dirty = true; forceAt = now; refreshes = 2; }

                int bps = _pendingBitrate;
                if (bps != 0)
                {
                    _pendingBitrate = 0;
                    double wantScale = ScaleFor(bps, pipe.Duplicator.Width, scale);
                    // Rescaling rebuilds the pipeline, so it happens at most once per 5 seconds;
                    // the rebuild reads the sender's target bitrate, so SetBitrate is skipped.
                    if (wantScale != scale && Stopwatch.GetElapsedTime(lastRescale, now).TotalSeconds > 5)
                    {
                        scale = wantScale; lastRescale = now;
                        pipe.Dispose(); pipe = null;
                        continue;
                    }
                    pipe.Encoder.SetBitrate(bps);
                }

                // Resends an unchanged screen after a change: the first refresh once more than 150
                // ms have passed since the change, the second after 500 ms; each successful forced
                // encode decrements refreshes.
                bool forced = !dirty && refreshes > 0 && Stopwatch.GetElapsedTime(forceAt, now).TotalMilliseconds > (refreshes == 2 ? 150 : 500);
                double minGap = 1000.0 / _maxFps;
                // At 60 fps the gap is 16.67 ms, with 0.5 ms allowed for sleep jitter.
                bool ready = Stopwatch.GetElapsedTime(lastSent, now).TotalMilliseconds >= minGap - 0.5;
                // An encode needs a reason (dirty, forced or keyframe), the pacing gap, room at
                // the sender for the pending count, and encoder input credit.
                if (!_paused && (dirty || forced || _keyRequested) && ready && _sender.CanSendFrame(Volatile.Read(ref _pending)) && pipe.Encoder.CanAcceptInput)
                {
                    bool wantKey = _keyRequested;
                    _keyRequested = false;
                    long t0 = Stopwatch.GetTimestamp();
                    var nv12 = pipe.Converter.Convert(pipe.Duplicator.Surface);
                    // Converts the Stopwatch reading to 100 ns units.
                    long ts = (long)(Stopwatch.GetTimestamp() * (1e7 / Stopwatch.Frequency));
                    // Counted before Encode so the frame is already tracked when its output
                    // arrives; undone if Encode returns false, which also restores the key
                    // request.
                    Interlocked.Increment(ref _pending);
                    if (pipe.Encoder.Encode(nv12, ts, wantKey))
                    {
                        if (forced) refreshes--;
                        dirty = false;
                        lastSent = now;
                        frames++;
                        // Exponential moving average giving the newest sample a weight of 0.1.
                        EncodeMs = EncodeMs * 0.9 + Stopwatch.GetElapsedTime(t0).TotalMilliseconds * 0.1;
                    }
                    else { Interlocked.Decrement(ref _pending); _keyRequested |= wantKey; }
                }
                else Thread.Sleep(1);

                double elapsed = Stopwatch.GetElapsedTime(warmupAt).TotalSeconds;
                if (elapsed >= 1.0 && Environment.GetEnvironmentVariable("PDR_DEBUG") == "1")
                    _log?.Invoke($"debug: in={pipe.Encoder.InputCount} out={pipe.Encoder.OutputCount} pending={_pending} inflight={_sender.InFlight} dirty={dirty} refresh={refreshes} credit={pipe.Encoder.CanAcceptInput}");
                if (elapsed >= 1.0)
                {
                    Fps = frames / elapsed;
                    frames = 0;
                    warmupAt = Stopwatch.GetTimestamp();
                }
            }
            catch (Exception ex)
            {
                pipe?.Dispose(); pipe = null;
                // The access-denied result code gets a message about a protected screen; other
                // errors use the exception text.
                string? msg = ex is SharpGen.Runtime.SharpGenException { ResultCode.Code: unchecked((int)0x80070005) }
                    ? "Ekrani aktual është i mbrojtur nga Windows-i (UAC ose ekrani i hyrjes). Shfaqet vetëm kur NorvoRio Connect punon si shërbim."
                    : "Kapja e ekranit dështoi: " + ex.Message;
                // Only a changed message is raised and logged, so a lasting failure reports once.
                if (msg != captureError) { captureError = msg; CaptureBlocked?.Invoke(msg); _log?.Invoke(msg); }
                retryAt = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 2;
            }
        }
        pipe?.Dispose();
        // Lets SendLoop finish after it drains the queued frames.
        _out.Writer.TryComplete();
        timeEndPeriod(1);
    }

    void OnEncoded(EncodedFrame f)
    {
        // The frame is dropped, so its pending count is released here.
        if (!_out.Writer.TryWrite(f)) Interlocked.Decrement(ref _pending);
    }

    /// <summary>
    /// Holds the device, source, converter and encoder built for one monitor at one scale; any
    /// change to these is applied by disposing it and creating a new one.
    /// </summary>
    sealed class Pipeline : IDisposable
    {
        public required int MonitorIndex;
        public required GpuDevice Gpu;
        public required IFrameSource Duplicator;
        public required Nv12Converter Converter;
        public required H264Encoder Encoder;

        public static Pipeline Create(MonitorInfo mon, double scale, int bitrate, int fps, Action<EncodedFrame> onFrame)
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            // GpuDevice takes over the adapter and disposes it.
            factory.EnumAdapters1((uint)mon.AdapterIndex, out var adapter).CheckError();
            var gpu = new GpuDevice(adapter);
            IFrameSource? src = null;
            Nv12Converter? conv = null;
            try
            {
                // PDR_SYNTHETIC=1 uses a synthetic 1920x1080 source instead of desktop
                // duplication.
                src = Environment.GetEnvironmentVariable("PDR_SYNTHETIC") == "1"
                    ? new SyntheticFrameSource(gpu, 1920, 1080)
                    : new DesktopDuplicator(gpu, mon);
                bool rotated = mon.RotationDegrees is 90 or 270;
                // A rotation of 90 or 270 degrees swaps the output width and height.
                int srcW = rotated ? src.Height : src.Width;
                int srcH = rotated ? src.Width : src.Height;
                // At least 320x240 and rounded down to even numbers; 1920x1080 at 0.75 gives
                // 1440x810.
                int ow = Math.Max(320, (int)(srcW * scale)) & ~1;
                int oh = Math.Max(240, (int)(srcH * scale)) & ~1;
                conv = new Nv12Converter(gpu, src.Width, src.Height, ow, oh, mon.RotationDegrees);
                var enc = H264Encoder.Create(gpu, conv.OutputWidth, conv.OutputHeight, fps, bitrate);
                enc.FrameEncoded += onFrame;
                return new Pipeline { MonitorIndex = mon.Index, Gpu = gpu, Duplicator = src, Converter = conv, Encoder = enc };
            }
            catch
            {
                conv?.Dispose();
                src?.Dispose();
                gpu.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            // The device goes last because the other parts were created on it.
            Encoder.Dispose();
            Converter.Dispose();
            Duplicator.Dispose();
            Gpu.Dispose();
        }
    }

    [DllImport("winmm.dll")] static extern uint timeBeginPeriod(uint ms);
    [DllImport("winmm.dll")] static extern uint timeEndPeriod(uint ms);

    /// <summary>
    /// Waits up to 2 s for the capture thread and up to 1 s for the send task; TryComplete still
    /// ends the channel if the thread has not exited.
    /// </summary>
    public void Dispose()
    {
        _stop = true;
        _thread.Join(2000);
        _out.Writer.TryComplete();
        try { _sendTask.Wait(1000); } catch { }
    }
}
