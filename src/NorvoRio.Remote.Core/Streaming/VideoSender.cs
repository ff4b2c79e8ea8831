using System.Buffers.Binary;
using System.Diagnostics;

namespace NorvoRio.Remote.Core.Streaming;

/// <summary>
/// Shkruan kuadrot H.264 në transport (rrjet, pipe ose skedar), secilin me një kokë të fiksuar
/// little-endian: gjatësia (int32), flamuri i kuadrit kyç (1 bajt), gjerësia e lartësia (uint16),
/// koha në mikrosekonda (int64), pastaj të dhënat Annex-B. Bitrate-i ndjek lidhjen.
/// </summary>
public sealed class VideoSender
{
    private const int HeaderSize = 17;
    private const int Window = 4;
    private const int MinBitrate = 300_000;

    private readonly Stream _output;
    private int _inFlight;
    private int _maxBitrate = int.MaxValue;
    private long _calmSince = Stopwatch.GetTimestamp();

    public VideoSender(Stream output, int bitrate)
    {
        _output = output;
        TargetBitrate = bitrate;
    }

    public int TargetBitrate { get; private set; }
    public int TargetFps { get; set; } = 60;
    public event Action<int>? BitrateChanged;

    /// <summary>Kuadrot që kanë nisur të shkruhen dhe s'kanë mbaruar ende.</summary>
    public int InFlight => Volatile.Read(ref _inFlight);

    public int MaxBitrate
    {
        get => _maxBitrate;
        set
        {
            _maxBitrate = value;
            if (TargetBitrate > value) SetTarget(value);
        }
    }

    /// <summary>A ka vend në dritaren e kuadrove, kur <paramref name="pending"/> presin ende.</summary>
    public bool CanSendFrame(int pending) => pending + InFlight < Window;

    public async Task SendAsync(byte[] data, bool keyFrame, int width, int height, long timestampUs)
    {
        var header = new byte[HeaderSize];
        BinaryPrimitives.WriteInt32LittleEndian(header, data.Length);
        header[4] = keyFrame ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(5), (ushort)width);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(7), (ushort)height);
        BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(9), timestampUs);

        Interlocked.Increment(ref _inFlight);
        long start = Stopwatch.GetTimestamp();
        try
        {
            await _output.WriteAsync(header);
            await _output.WriteAsync(data);
            await _output.FlushAsync();
        }
        finally { Interlocked.Decrement(ref _inFlight); }
        Adapt(Stopwatch.GetElapsedTime(start));
    }

    /// <summary>Shkrim më i gjatë se një interval kuadri → lidhja mbetet pas: -25%; një sekondë pa të → +10%.</summary>
    private void Adapt(TimeSpan took)
    {
        long now = Stopwatch.GetTimestamp();
        int rate = TargetBitrate;
        if (took.TotalMilliseconds > 1000.0 / TargetFps)
        {
            rate = Math.Max(MinBitrate, rate - rate / 4);
            _calmSince = now;
        }
        else if (Stopwatch.GetElapsedTime(_calmSince, now).TotalSeconds >= 1)
        {
            rate = (int)Math.Min(MaxBitrate, rate + rate / 10L);
            _calmSince = now;
        }
        SetTarget(rate);
    }

    private void SetTarget(int rate)
    {
        if (rate == TargetBitrate) return;
        TargetBitrate = rate;
        BitrateChanged?.Invoke(rate);
    }
}
