/*
 * Encodes NV12 Direct3D 11 textures into H.264 through a Media Foundation transform, trying
 * hardware encoders that match the GPU vendor before any software encoder. Create enumerates
 * candidate transforms and hands each to the constructor, which applies codec settings, sets the
 * output type and then the input type, and starts streaming. Hardware transforms run
 * asynchronously: a background event thread turns NeedInput events into input credits that Encode
 * spends, and turns HaveOutput events into PullOutput calls. Software transforms are fed and
 * drained on the caller's thread inside Encode. Each non-empty output is copied into a byte array
 * and raised through FrameEncoded with a key-frame flag from AnnexB.ContainsIdr.
 */
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;
using NorvoRio.Remote.Desktop.Gpu;
using NorvoRio.Remote.Desktop.Native;

namespace NorvoRio.Remote.Desktop.Encoding;

/// <summary>
/// Kodues H.264 mbi Media Foundation, me preferencë për koduesin harduerik të GPU-së.
/// </summary>
public sealed class H264Encoder : IDisposable
{
    // ── konfigurimi ───────────────────────────────────────────────────────
    private static readonly Guid MF_MT_YUV_MATRIX = new("3e23d450-2c75-4d25-a00e-b91670d12327");
    private static readonly Guid MF_MT_VIDEO_NOMINAL_RANGE = new("c21b8ee5-b956-4071-8daf-325edf5cab11");
    private static readonly Guid MF_MT_VIDEO_PRIMARIES = new("dbfbe4d7-0740-4ee0-8192-850ab0e21935");
    private static readonly Guid MF_MT_TRANSFER_FUNCTION = new("5fb0fce9-be5c-4935-a811-ec838f8eed93");
    private static readonly Guid MF_MT_MPEG2_PROFILE = new(0xad76a80b, 0x2d5c, 0x4e0b, 0xb3, 0x75, 0x64, 0xe5, 0x20, 0x13, 0x70, 0x36);

    /// <summary>
    /// Interface id passed to MFCreateDXGISurfaceBuffer so the media buffer wraps the texture as an
    /// ID3D11Texture2D.
    /// </summary>
    private static readonly Guid IID_ID3D11Texture2D = typeof(ID3D11Texture2D).GUID;
    private const uint MFT_ENUM_FLAG_SYNCMFT = 0x00000001;
    private const uint MFT_ENUM_FLAG_ASYNCMFT = 0x00000002;
    private const uint MFT_ENUM_FLAG_HARDWARE = 0x00000004;
    private const uint MFT_ENUM_FLAG_SORTANDFILTER = 0x00000040;
    /// <summary>
    /// This code and STREAM_CHANGE below are the two HRESULTs that the output loops treat as
    /// non-errors.
    /// </summary>
    private const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);
    private const int MF_E_TRANSFORM_STREAM_CHANGE = unchecked((int)0xC00D6D61);
    private const uint ProfileHigh = 100;

    /// <summary>
    /// If either flag is set in the output stream info, the transform allocates output samples
    /// itself and PullOutput passes none.
    /// </summary>
    private const int MFT_OUTPUT_STREAM_PROVIDES_SAMPLES = 0x100;
    private const int MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES = 0x200;

    /// <summary>
    /// Process-wide 0/1 flag shared by all instances; Interlocked.Exchange lets only the first
    /// caller run MFStartup.
    /// </summary>
    private static int _mfStarted;

    private readonly GpuDevice _gpu;
    private readonly IMFTransform _mft;
    private readonly CodecApi? _codec;
    private readonly IMFDXGIDeviceManager? _manager;
    private readonly IMFMediaEventGenerator? _events;
    private readonly Thread? _eventThread;
    private readonly bool _providesSamples;
    private readonly int _outputSize;
    /// <summary>
    /// Serializes Encode so the credit check, the decrement and ProcessInput happen as one step per
    /// frame.
    /// </summary>
    private readonly object _inputLock = new();
    /// <summary>
    /// Created on the first software encode and reused for every later frame at Width × Height.
    /// </summary>
    private ID3D11Texture2D? _staging;

    /// <summary>Numri i ngjarjeve "input i lejuar" (NeedInput) që s'janë konsumuar ende.</summary>
    private int _inputCredits;
    /// <summary>
    /// EventLoop releases this once per credit and WaitForInput blocks on it; Encode spends credits
    /// without taking the semaphore, so its count can run ahead of the credits.
    /// </summary>
    private readonly SemaphoreSlim _creditSignal = new(0);
    /// <summary>
    /// Volatile so Encode and the event thread see Dispose's flag without taking a lock.
    /// </summary>
    private volatile bool _disposed;

    public bool IsHardware { get; }
    public string Name { get; }
    public int Width { get; }
    public int Height { get; }
    public int Fps { get; }
    public int Bitrate { get; private set; }

    /// <summary>
    /// Public fields so Interlocked can update them by reference: accepted inputs and delivered
    /// non-empty frames.
    /// </summary>
    public long InputCount;
    public long OutputCount;
    /// <summary>
    /// Holds the result of each codec and attribute setting made in the constructor.
    /// </summary>
    public List<string> Diagnostics { get; } = [];

    /// <summary>
    /// Raised on the event thread for hardware encoders and on the Encode caller's thread for
    /// software ones.
    /// </summary>
    public event Action<EncodedFrame>? FrameEncoded;
    /// <summary>
    /// Raised once from the event thread when its loop throws while not disposed; no further events
    /// are handled after that.
    /// </summary>
    public event Action<Exception>? Failed;

    public static void EnsureStarted()
    {
        // Only the call that flips the flag from 0 to 1 starts Media Foundation; later calls
        // return at once.
        if (Interlocked.Exchange(ref _mfStarted, 1) == 0)
            MediaFactory.MFStartup(true).CheckError();
    }

    public static List<(string name, bool hardware, uint vendor)> ListEncoders()
    {
        EnsureStarted();
        var result = new List<(string, bool, uint)>();
        // Hardware candidates are listed first, then software; a missing name becomes "?" and a
        // missing or unparsable vendor becomes 0.
        foreach (bool hw in new[] { true, false })
        {
            var activates = Enumerate(hw);
            foreach (var a in activates)
            {
                using (a)
                {
                    string? name = TryGetString(a, TransformAttributeKeys.MftFriendlyNameAttribute);
                    string? vendor = TryGetString(a, TransformAttributeKeys.MftEnumHardwareVendorIdAttribute);
                    result.Add((name ?? "?", hw, ParseVendor(vendor)));
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Zgjedh koduesin: më parë koduesit harduerikë pa vendor ose të vendorit të GPU-së së zgjedhur,
    /// dhe vetëm në fund softuerin.
    /// </summary>
    public static H264Encoder Create(GpuDevice gpu, int width, int height, int fps, int bitrate, bool preferHardware = true)
    {
        EnsureStarted();
        Exception? lastError = null;
        if (preferHardware)
        {
            // Hardware candidates are tried in the order MFTEnumEx returns them.
            foreach (var a in Enumerate(hardware: true))
            {
                using (a)
                {
                    uint vendor = ParseVendor(TryGetString(a, TransformAttributeKeys.MftEnumHardwareVendorIdAttribute));
                    // Vendor 0 (unknown) is accepted for any GPU; for example VEN_10DE is skipped
                    // when gpu.VendorId is 0x1002.
                    if (vendor != 0 && vendor != gpu.VendorId)
                        continue; // kodues i një GPU-je tjetër
                    // A failing constructor records its exception and the loop moves on; the using
                    // disposes the activate in both cases.
                    try { return new H264Encoder(gpu, a, hardware: true, width, height, fps, bitrate); }
                    catch (Exception ex) { lastError = ex; }
                }
            }
        }
        // Reached when preferHardware is false or every hardware candidate was skipped or failed.
        foreach (var a in Enumerate(hardware: false))
        {
            using (a)
            {
                try { return new H264Encoder(gpu, a, hardware: false, width, height, fps, bitrate); }
                catch (Exception ex) { lastError = ex; }
            }
        }
        // Carries only the last failure, or null when no transform was enumerated.
        throw new NotSupportedException("Asnjë kodues H.264 i Media Foundation nuk u nis në këtë makinë.", lastError);
    }

    private static List<IMFActivate> Enumerate(bool hardware)
    {
        // By argument position in MFTEnumEx, NV12 is the input type and H.264 the output type the
        // transform must support.
        var outInfo = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.NV12 };
        var inInfo = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.H264 };
        uint flags = MFT_ENUM_FLAG_SORTANDFILTER;
        // Hardware transforms are enumerated as asynchronous and software ones as synchronous.
        flags |= hardware ? MFT_ENUM_FLAG_HARDWARE | MFT_ENUM_FLAG_ASYNCMFT
                          : MFT_ENUM_FLAG_SYNCMFT;
        // MFTEnumEx returns a CoTaskMem block of count IMFActivate pointers.
        MediaFactory.MFTEnumEx(TransformCategoryGuids.VideoEncoder, flags, outInfo, inInfo,
            out nint array, out uint count);
        var list = new List<IMFActivate>((int)count);
        if (array != 0)
        {
            unsafe
            {
                var ptrs = (nint*)array;
                // Each pointer is wrapped in an IMFActivate that callers dispose; only the block
                // itself is freed afterwards.
                for (int i = 0; i < count; i++)
                    list.Add(new IMFActivate(ptrs[i]));
            }
            Marshal.FreeCoTaskMem(array);
        }
        return list;
    }

    private static string? TryGetString(IMFAttributes attrs, Guid key)
    {
        // Any failure, including a missing key, yields null.
        try { return attrs.GetString(key); } catch { return null; }
    }

    /// <summary>"… hardware id … ven_1002" → 0x1002.</summary>
    private static uint ParseVendor(string? s)
    {
        if (s == null) return 0;
        // Reads exactly the four hex characters after VEN_, case-insensitively;
        // "PCI\VEN_10de&DEV_1234" gives 0x10DE.
        int i = s.IndexOf("VEN_", StringComparison.OrdinalIgnoreCase);
        return i < 0
            ? 0
            : uint.TryParse(s.AsSpan(i + 4, 4), System.Globalization.NumberStyles.HexNumber, null, out uint v) ? v : 0;
    }

    private H264Encoder(GpuDevice gpu, IMFActivate activate, bool hardware, int width, int height, int fps, int bitrate)
    {
        _gpu = gpu;
        IsHardware = hardware;
        Name = TryGetString(activate, TransformAttributeKeys.MftFriendlyNameAttribute)
               ?? (hardware ? "H.264 harduerik" : "H.264 softuerik");
        Width = width; Height = height; Fps = fps; Bitrate = bitrate;

        // If any later step throws, the catch disposes the transform, codec wrapper and device
        // manager and rethrows, so Create can try the next candidate.
        _mft = activate.ActivateObject<IMFTransform>();
        try
        {
            if (hardware)
            {
                using (var attrs = _mft.Attributes)
                {
                    // Koduesit harduerikë janë shpesh asinkronë; MF_TRANSFORM_ASYNC_UNLOCK
                    // lejon mënyrën asinkrone.
                    if (attrs.GetUInt32(TransformAttributeKeys.TransformAsync) == 1)
                        attrs.Set(TransformAttributeKeys.TransformAsyncUnlock, 1u);
                }

                // DXGI Device Manager: koduesi punon me pajisjen D3D11 të GPU-së dhe lexon
                // teksturat NV12 drejtpërdrejt.
                _manager = MediaFactory.MFCreateDXGIDeviceManager();
                // The manager is bound to gpu.Device, the device the input textures come from, and
                // its pointer reaches the transform through the SetD3DManager message.
                _manager.ResetDevice(gpu.Device).CheckError();
                _mft.ProcessMessage(TMessageType.SetD3DManager, (nuint)_manager.NativePointer);
            }

            // CodecApi.From can return null; each setting's result goes to Diagnostics instead of
            // failing the constructor.
            _codec = CodecApi.From(_mft.NativePointer);
            // Low latency is also requested as an attribute on the transform's attribute store.
            using (var attrs = _mft.Attributes)
                Diagnostics.Add($"MF_LOW_LATENCY attr: {attrs.Set(CodecApi.AVLowLatencyMode, 1u).Success}");

            if (_codec != null)
            {
                Diagnostics.Add($"LowLatency: {_codec.SetBool(CodecApi.AVLowLatencyMode, true)}");
                Diagnostics.Add($"RateControl CBR: {_codec.SetUInt32(CodecApi.AVEncCommonRateControlMode, 0)}");
                Diagnostics.Add($"MeanBitRate: {_codec.SetUInt32(CodecApi.AVEncCommonMeanBitRate, (uint)bitrate)}");
                Diagnostics.Add($"BFrames 0: {_codec.SetUInt32(CodecApi.AVEncMPVDefaultBPictureCount, 0)}");
                // The GOP length is fps × 600 frames, so 18000 at 30 fps; key frames otherwise
                // come only from forceKeyFrame.
                Diagnostics.Add($"GOP: {_codec.SetUInt32(CodecApi.AVEncMPVGOPSize, (uint)(fps * 600))}");
                Diagnostics.Add($"QualityVsSpeed: {_codec.SetUInt32(CodecApi.AVEncCommonQualityVsSpeed, 33)}");
                Diagnostics.Add($"CABAC: {_codec.SetBool(CodecApi.AVEncH264CABACEnable, true)}");
            }
            else
                Diagnostics.Add("ICodecAPI mungon");

            // Dalja.
            var outType = MediaFactory.MFCreateMediaType();
            // The output type is set before the input type, the order Media Foundation encoders
            // expect.
            outType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            outType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
            outType.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)bitrate);
            // Pack puts width in the high 32 bits and height in the low ones: 1920×1080 gives
            // 0x00000780_00000438.
            outType.Set(MediaTypeAttributeKeys.FrameSize, Pack(width, height));
            // The frame rate is expressed as the ratio fps/1.
            outType.Set(MediaTypeAttributeKeys.FrameRate, Pack(fps, 1));
            outType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            // Profili High (CABAC, transform 8×8).
            outType.Set(MF_MT_MPEG2_PROFILE, ProfileHigh);
            // Ngjyrat shkruhen te VUI e SPS-së; pa to dekoderi merr parazgjedhjen e standardit
            // dhe e konverton pamjen me matricë të gabuar.
            outType.Set(MF_MT_YUV_MATRIX, (uint)1);            // BT.709
            outType.Set(MF_MT_VIDEO_NOMINAL_RANGE, (uint)2);   // MFNominalRange_16_235
            outType.Set(MF_MT_VIDEO_PRIMARIES, (uint)2);       // BT.709
            outType.Set(MF_MT_TRANSFER_FUNCTION, (uint)5);     // BT.709
            // A rejected type throws here, which the catch turns into a failed candidate.
            _mft.SetOutputType(0, outType, 0);
            outType.Dispose();

            // Hyrja: tipi NV12 që ofron MFT-ja, ose një tip i ri.
            IMFMediaType? inType = null;
            // Indexes available input types until GetInputAvailableType throws; the first NV12
            // type is kept with its other attributes, and every other candidate is disposed.
            for (int i = 0; ; i++)
            {
                IMFMediaType candidate;
                try { candidate = _mft.GetInputAvailableType(0, i); } catch { break; }
                if (candidate.GetGUID(MediaTypeAttributeKeys.Subtype) == VideoFormatGuids.NV12)
                {
                    inType = candidate;
                    break;
                }
                candidate.Dispose();
            }
            // Whichever type is used, its subtype, size, rate and interlace mode are overwritten
            // with the requested values.
            inType ??= MediaFactory.MFCreateMediaType();
            inType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            inType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12);
            inType.Set(MediaTypeAttributeKeys.FrameSize, Pack(width, height));
            inType.Set(MediaTypeAttributeKeys.FrameRate, Pack(fps, 1));
            inType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            _mft.SetInputType(0, inType, 0);
            inType.Dispose();

            var info = _mft.GetOutputStreamInfo(0);
            // Decides once whether PullOutput must allocate its own sample on each call.
            _providesSamples = (info.Flags & (MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES)) != 0;
            // Output buffers hold at least one raw NV12 frame: 1920×1080 gives 3,110,400 bytes.
            _outputSize = Math.Max(info.Size, width * height * 3 / 2);

            // Streaming starts only after both types are set and before any input is sent.
            _mft.ProcessMessage(TMessageType.NotifyBeginStreaming, 0);
            _mft.ProcessMessage(TMessageType.NotifyStartOfStream, 0);

            // The event thread is the only source of input credits, so a hardware Encode returns
            // false until the first NeedInput arrives.
            if (hardware)
            {
                _events = _mft.QueryInterface<IMFMediaEventGenerator>();
                _eventThread = new Thread(EventLoop) { IsBackground = true, Name = "H264 kodues (ngjarjet)", Priority = ThreadPriority.AboveNormal };
                _eventThread.Start();
            }
        }
        catch
        {
            _codec?.Dispose();
            _manager?.Dispose();
            _mft.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Widens hi to the top 32 bits and lo to the bottom 32; a negative int keeps its 32-bit
    /// pattern.
    /// </summary>
    private static ulong Pack(int hi, int lo) => ((ulong)(uint)hi << 32) | (uint)lo;

    /// <summary>
    /// A e pranon koduesi një kuadër tani. Koduesit harduerikë asinkronë pranojnë hyrje
    /// vetëm pasi kanë njoftuar "input i lejuar".
    /// </summary>
    public bool CanAcceptInput => !IsHardware || Volatile.Read(ref _inputCredits) > 0;

    /// <summary>Pret deri në <paramref name="timeoutMs"/> derisa të arrihet "input i lejuar". Kthen false kur s'u arrit në kohë.</summary>
    public bool WaitForInput(int timeoutMs)
    {
        // Sinjalet e kredive që Encode i ka konsumuar tashmë hidhen, që Wait të presë një kredi të re.
        while (_creditSignal.Wait(0)) { }
        // Credits left over from earlier NeedInput events satisfy the call without waiting.
        if (CanAcceptInput) return true;
        // The wait result is ignored; the credit count is re-read instead.
        _creditSignal.Wait(timeoutMs);
        return CanAcceptInput;
    }

    /// <summary>Ndryshon bitrate-in mesatar gjatë kodimit.</summary>
    public void SetBitrate(int bitrate)
    {
        // Repeated values are skipped; Bitrate changes even when no codec API is present.
        if (bitrate == Bitrate) return;
        Bitrate = bitrate;
        _codec?.SetUInt32(CodecApi.AVEncCommonMeanBitRate, (uint)bitrate);
    }

    /// <summary>Fut një kuadër. Kthen false nëse u shmang (kodues i zënë) — merre përsëri, me kohë të re.</summary>
    public bool Encode(ID3D11Texture2D nv12, long timestamp100ns, bool forceKeyFrame)
    {
        // Checked before taking the lock; a disposed encoder rejects frames like a busy one.
        if (_disposed) return false;
        lock (_inputLock) // një futje njëherësh
        {
        // CompareExchange with equal values is used as an atomic read of the credit count.
        if (IsHardware && Interlocked.CompareExchange(ref _inputCredits, 0, 0) <= 0)
            return false;
        // The force-key-frame property is set before the sample is submitted.
        if (forceKeyFrame) _codec?.SetUInt32(CodecApi.AVEncVideoForceKeyFrame, 1);

        var sample = MediaFactory.MFCreateSample();
        try
        {
            sample.SampleTime = timestamp100ns;
            // Duration in 100 ns units: 30 fps gives 10,000,000 / 30 = 333,333.
            sample.SampleDuration = 10_000_000L / Fps;

            if (IsHardware)
            {
                // Wraps subresource 0 of the texture itself, so the hardware encoder reads it
                // without a CPU copy.
                using var buffer = MediaFactory.MFCreateDXGISurfaceBuffer(IID_ID3D11Texture2D, nv12, 0, false);
                sample.AddBuffer(buffer);
                // Kredia konsumohet para ProcessInput dhe rikthehet nëse MFT-ja e refuzon kuadrin.
                Interlocked.Decrement(ref _inputCredits);
                try
                {
                    // Only a SharpGenException returns the credit and false; any other exception
                    // propagates to the caller.
                    _mft.ProcessInput(0, sample, 0);
                    Interlocked.Increment(ref InputCount);
                }
                catch (SharpGen.Runtime.SharpGenException)
                {
                    Interlocked.Increment(ref _inputCredits); // mospranim nga MFT
                    return false;
                }
            }
            else
            {
                // Kodues softuerik: futet drejtpërdrejt, sinkron.
                using var cpu = CopyToMemory(nv12);
                // Software encoders need system memory, so the texture is copied through the
                // staging texture first.
                sample.AddBuffer(cpu);
                _mft.ProcessInput(0, sample, 0);
                // Pulls every available output before Encode returns, so FrameEncoded fires inside
                // this call.
                DrainSync();
            }
        }
        finally { sample.Dispose(); }
        return true;
        }
    }

    private unsafe IMFMediaBuffer CopyToMemory(ID3D11Texture2D nv12)
    {
        // CopyResource requires the input texture to match this description in size and format.
        _staging ??= _gpu.Device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)Width, Height = (uint)Height, MipLevels = 1, ArraySize = 1,
            Format = Format.NV12, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read
        });

        // NV12 is a Y plane of Width×Height bytes followed by Height/2 interleaved UV rows of
        // Width bytes: 1280×720 gives 921,600 + 460,800 = 1,382,400.
        int size = Width * Height * 3 / 2;
        var buffer = MediaFactory.MFCreateMemoryBuffer(size);
        // The media buffer stays locked across the GPU copy and is unlocked after the context lock
        // is released.
        buffer.Lock(out nint data, out _, out _);
        // ContextLock serializes use of the immediate context shared through GpuDevice.
        lock (_gpu.ContextLock)
        {
            _gpu.Context.CopyResource(_staging, nv12);
            var map = _gpu.Context.Map(_staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
            try
            {
                var src = (byte*)map.DataPointer;
                var dst = (byte*)data;
                // Rows are copied one at a time because RowPitch can exceed Width; the destination
                // is packed at stride Width.
                int pitch = (int)map.RowPitch;
                // Y
                for (int y = 0; y < Height; y++)
                    Buffer.MemoryCopy(src + y * pitch, dst + y * Width, Width, Width);
                // UV
                var srcUv = src + (pitch * Height);
                // The UV plane begins pitch×Height bytes into the mapped source but Width×Height
                // bytes into the packed destination.
                var dstUv = dst + Width * Height;
                for (int y = 0; y < Height / 2; y++)
                    Buffer.MemoryCopy(srcUv + y * pitch, dstUv + y * Width, Width, Width);
            }
            finally { _gpu.Context.Unmap(_staging, 0); }
        }
        buffer.Unlock();
        // The transform reads exactly size bytes.
        buffer.CurrentLength = size;
        return buffer;
    }

    /// <summary>
    /// Loops until the transform asks for more input; a stream change is retried, and any other
    /// failure throws out of Encode.
    /// </summary>
    private void DrainSync()
    {
        while (true)
        {
            int hr = PullOutput();
            if (hr == MF_E_TRANSFORM_NEED_MORE_INPUT)
                return;
            if (hr < 0 && hr != MF_E_TRANSFORM_STREAM_CHANGE) Marshal.ThrowExceptionForHR(hr);
        }
    }

    /// <summary>Ndjek ngjarjet e MFT asinkron: marrjen e kredive të hyrjes dhe daljet.</summary>
    private void EventLoop()
    {
        // Any exception ends the loop; it is reported through Failed only if the encoder is not
        // yet disposed and is swallowed otherwise.
        try
        {
            while (!_disposed)
            {
                // GetEvent with flags 0 blocks until the transform queues its next event.
                var ev = _events!.GetEvent(0);
                try
                {
                    var type = ev.EventType;
                    if (type == MediaEventTypes.TransformNeedInput)
                    {
                        // The credit is added before the semaphore is released, so a woken waiter
                        // sees it.
                        Interlocked.Increment(ref _inputCredits);
                        _creditSignal.Release();
                    }
                    else if (type == MediaEventTypes.TransformHaveOutput)
                    {
                        // Each HaveOutput event pulls exactly one output; NEED_MORE_INPUT and
                        // STREAM_CHANGE are tolerated here.
                        int hr = PullOutput();
                        if (hr < 0 && hr != MF_E_TRANSFORM_NEED_MORE_INPUT && hr != MF_E_TRANSFORM_STREAM_CHANGE)
                            Marshal.ThrowExceptionForHR(hr);
                    }
                }
                finally { ev.Dispose(); }
            }
        }
        catch (Exception ex) when (!_disposed) { Failed?.Invoke(ex); }
        catch { }
    }

    /// <summary>
    /// Returns 0 after a delivered or empty output, otherwise the HRESULT from ProcessOutput.
    /// </summary>
    private int PullOutput()
    {
        IMFSample? own = null;
        if (!_providesSamples)
        {
            own = MediaFactory.MFCreateSample();
            using var b = MediaFactory.MFCreateMemoryBuffer(_outputSize);
            own.AddBuffer(b);
        }
        // Sample is null when the transform supplies its own samples.
        var outBuffer = new OutputDataBuffer { StreamID = 0, Sample = own };
        // Asks for one output buffer; the status flags are discarded.
        var result = _mft.ProcessOutput(0, 1, ref outBuffer, out _);
        try
        {
            if (result.Code == MF_E_TRANSFORM_STREAM_CHANGE)
            {
                // MFT-ja kërkon që tipi i daljes të vendoset sërish.
                using (var avail = _mft.GetOutputAvailableType(0, 0)) _mft.SetOutputType(0, avail, 0);
                // The first available output type is set again, and the code is returned so the
                // caller's loop retries.
                return result.Code; // thirrësi provon sërish me tipin e ri
            }
            if (result.Failure) return result.Code;

            var produced = outBuffer.Sample;
            // A successful call without a sample delivers nothing.
            if (produced != null) Deliver(produced);
            return 0;
        }
        finally
        {
            outBuffer.Events?.Dispose();
            // Skips own so a sample the transform hands back as ours is not disposed twice.
            if (outBuffer.Sample is { } s && s != own) s.Dispose();
            own?.Dispose();
        }
    }

    private unsafe void Deliver(IMFSample sample)
    {
        // The data is copied into a managed array under Lock so the frame outlives the sample.
        using var buffer = sample.ConvertToContiguousBuffer();
        buffer.Lock(out nint ptr, out int max, out int current);
        byte[] data;
        try { data = new ReadOnlySpan<byte>((void*)ptr, current).ToArray(); }
        finally { buffer.Unlock(); }
        // Empty outputs are neither counted nor raised.
        if (data.Length == 0) return;

        Interlocked.Increment(ref OutputCount);
        // The timestamp is the sample time the transform reports, in 100 ns units.
        FrameEncoded?.Invoke(new EncodedFrame(data, AnnexB.ContainsIdr(data), sample.SampleTime, Width, Height));
    }

    public void Dispose()
    {
        // The flag is set first so Encode and EventLoop stop before resources are released; later
        // calls return at once.
        if (_disposed) return;
        _disposed = true;
        // Each end message has its own try so one failure does not skip the rest.
        try { _mft.ProcessMessage(TMessageType.NotifyEndOfStream, 0); } catch { }
        try { _mft.ProcessMessage(TMessageType.NotifyEndStreaming, 0); } catch { }
        // IMFShutdown: mbyll MFT-në para lirimit.
        try
        {
            // Shutdown is called only when the transform exposes IMFShutdown.
            using var shutdown = _mft.QueryInterfaceOrNull<IMFShutdown>();
            shutdown?.Shutdown();
        }
        catch { }
        // Waits at most 500 ms for the background event thread before releasing the objects it
        // uses.
        _eventThread?.Join(500);
        _events?.Dispose();
        _codec?.Dispose();
        _staging?.Dispose();
        _mft.Dispose();
        _manager?.Dispose();
        _creditSignal.Dispose();
    }
}
