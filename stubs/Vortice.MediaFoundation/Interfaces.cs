// Zëvendësim i paketës Vortice.MediaFoundation (regjistri nuk e shërben), shkruar nga thirrjet e
// H264Encoder: çdo metodë thërret vendin e saj në vtable-in COM të Media Foundation.
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using static Vortice.MediaFoundation.MediaFactory;

namespace Vortice.MediaFoundation;

/// <summary>
/// Vortice's IMFMediaType also wraps the interface's own methods, but here IMFMediaType declares no
/// members of its own and only inherits the attribute calls.
/// </summary>
[Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
public unsafe class IMFAttributes(nint pointer) : ComObject(pointer)
{
    public string GetString(Guid key)
    {
        nint text;
        uint length;
        Check(((delegate* unmanaged<nint, Guid*, nint*, uint*, int>)this[13])(NativePointer, &key, &text, &length));
        try { return Marshal.PtrToStringUni(text, (int)length); }
        finally { Marshal.FreeCoTaskMem(text); }
    }

    public uint GetUInt32(Guid key)
    {
        uint value;
        Check(((delegate* unmanaged<nint, Guid*, uint*, int>)this[7])(NativePointer, &key, &value));
        return value;
    }

    public Guid GetGUID(Guid key)
    {
        Guid value;
        Check(((delegate* unmanaged<nint, Guid*, Guid*, int>)this[10])(NativePointer, &key, &value));
        return value;
    }

    public Result Set(Guid key, uint value) => new(((delegate* unmanaged<nint, Guid*, uint, int>)this[21])(NativePointer, &key, value));

    public void Set(Guid key, ulong value) => Check(((delegate* unmanaged<nint, Guid*, ulong, int>)this[22])(NativePointer, &key, value));

    public void Set(Guid key, Guid value) => Check(((delegate* unmanaged<nint, Guid*, Guid*, int>)this[24])(NativePointer, &key, &value));
}

[Guid("7fee9e9a-4a89-47a6-899c-b6a53a70fb67")]
public unsafe class IMFActivate(nint pointer) : IMFAttributes(pointer)
{
    public T ActivateObject<T>() where T : ComObject
    {
        Guid iid = typeof(T).GUID;
        nint p;
        Check(((delegate* unmanaged<nint, Guid*, nint*, int>)this[33])(NativePointer, &iid, &p));
        return MarshallingHelpers.FromPointer<T>(p)!;
    }
}

[Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555")]
public class IMFMediaType(nint pointer) : IMFAttributes(pointer);

[Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4")]
public unsafe class IMFSample(nint pointer) : IMFAttributes(pointer)
{
    public long SampleTime
    {
        get
        {
            long value;
            Check(((delegate* unmanaged<nint, long*, int>)this[35])(NativePointer, &value));
            return value;
        }
        set => Check(((delegate* unmanaged<nint, long, int>)this[36])(NativePointer, value));
    }

    /// <summary>
    /// Only a setter is given here; Vortice's IMFSample also lets the sample duration be read back.
    /// </summary>
    public long SampleDuration
    {
        set => Check(((delegate* unmanaged<nint, long, int>)this[38])(NativePointer, value));
    }

    public void AddBuffer(IMFMediaBuffer buffer) => Check(((delegate* unmanaged<nint, nint, int>)this[42])(NativePointer, buffer.NativePointer));

    public IMFMediaBuffer ConvertToContiguousBuffer()
    {
        nint p;
        Check(((delegate* unmanaged<nint, nint*, int>)this[41])(NativePointer, &p));
        return new IMFMediaBuffer(p);
    }
}

[Guid("df598932-f10c-4e39-bba2-c308f101daa3")]
public unsafe class IMFMediaEvent(nint pointer) : IMFAttributes(pointer)
{
    public MediaEventTypes EventType
    {
        get
        {
            uint type;
            Check(((delegate* unmanaged<nint, uint*, int>)this[33])(NativePointer, &type));
            return (MediaEventTypes)type;
        }
    }
}

[Guid("045fa593-8799-42b8-bc8d-8968c6453507")]
public unsafe class IMFMediaBuffer(nint pointer) : ComObject(pointer)
{
    public void Lock(out nint data, out int maxLength, out int currentLength)
    {
        nint d;
        int max, current;
        Check(((delegate* unmanaged<nint, nint*, int*, int*, int>)this[3])(NativePointer, &d, &max, &current));
        (data, maxLength, currentLength) = (d, max, current);
    }

    public void Unlock() => Check(((delegate* unmanaged<nint, int>)this[4])(NativePointer));

    /// <summary>
    /// Only a setter is given here; Vortice's IMFMediaBuffer also lets the current length be read.
    /// </summary>
    public int CurrentLength
    {
        set => Check(((delegate* unmanaged<nint, int, int>)this[6])(NativePointer, value));
    }
}

/// <summary>MFT_OUTPUT_DATA_BUFFER: Sample është objekti i thirrësit kur MFT-ja e mbushi atë, ndryshe një IMFSample i ri.</summary>
public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
    public IMFCollection? Events;
}

[Guid("bf94c121-5b05-4e6f-8000-ba598961414d")]
public unsafe class IMFTransform(nint pointer) : ComObject(pointer)
{
    private struct NativeOutputDataBuffer
    {
        public int StreamID;
        public nint Sample;
        public int Status;
        public nint Events;
    }

    public IMFAttributes Attributes
    {
        get
        {
            nint p;
            Check(((delegate* unmanaged<nint, nint*, int>)this[8])(NativePointer, &p));
            return new IMFAttributes(p);
        }
    }

    public OutputStreamInfo GetOutputStreamInfo(int stream)
    {
        OutputStreamInfo info;
        Check(((delegate* unmanaged<nint, int, OutputStreamInfo*, int>)this[7])(NativePointer, stream, &info));
        return info;
    }

    public IMFMediaType GetInputAvailableType(int stream, int index) => GetAvailableType(13, stream, index);

    public IMFMediaType GetOutputAvailableType(int stream, int index) => GetAvailableType(14, stream, index);

    private IMFMediaType GetAvailableType(int slot, int stream, int index)
    {
        nint p;
        Check(((delegate* unmanaged<nint, int, int, nint*, int>)this[slot])(NativePointer, stream, index, &p));
        return new IMFMediaType(p);
    }

    public void SetInputType(int stream, IMFMediaType type, int flags) => SetType(15, stream, type, flags);

    public void SetOutputType(int stream, IMFMediaType type, int flags) => SetType(16, stream, type, flags);

    private void SetType(int slot, int stream, IMFMediaType type, int flags)
        => Check(((delegate* unmanaged<nint, int, nint, int, int>)this[slot])(NativePointer, stream, type.NativePointer, flags));

    public void ProcessMessage(TMessageType message, nuint param)
        => Check(((delegate* unmanaged<nint, TMessageType, nuint, int>)this[23])(NativePointer, message, param));

    public void ProcessInput(int stream, IMFSample sample, int flags)
        => Check(((delegate* unmanaged<nint, int, nint, int, int>)this[24])(NativePointer, stream, sample.NativePointer, flags));

    public Result ProcessOutput(int flags, int count, ref OutputDataBuffer buffer, out int status)
    {
        nint own = buffer.Sample?.NativePointer ?? 0;
        var native = new NativeOutputDataBuffer { StreamID = buffer.StreamID, Sample = own };
        int s;
        int hr = ((delegate* unmanaged<nint, int, int, NativeOutputDataBuffer*, int*, int>)this[25])(NativePointer, flags, count, &native, &s);
        status = s;
        if (native.Sample != own)
            buffer.Sample = native.Sample == 0 ? null : new IMFSample(native.Sample);
        buffer.Events = native.Events == 0 ? null : new IMFCollection(native.Events);
        return new Result(hr);
    }
}

/// <summary>
/// IMFCollection is empty here, with no element count or element access, both of which Vortice's
/// IMFCollection provides.
/// </summary>
[Guid("5bc8a76b-869a-46a3-9b03-fa218a66aebe")]
public class IMFCollection(nint pointer) : ComObject(pointer);

[Guid("eb533d5d-2db6-40f8-97a9-494692014f07")]
public unsafe class IMFDXGIDeviceManager(nint pointer) : ComObject(pointer)
{
    /// <summary>Shenja që ktheu MFCreateDXGIDeviceManager.</summary>
    internal uint ResetToken { get; init; }

    public Result ResetDevice(ComObject device)
        => new(((delegate* unmanaged<nint, nint, uint, int>)this[7])(NativePointer, device.NativePointer, ResetToken));
}

[Guid("2cd0bd52-bcd5-4b89-b62c-eadc0c031e7d")]
public unsafe class IMFMediaEventGenerator(nint pointer) : ComObject(pointer)
{
    public IMFMediaEvent GetEvent(int flags)
    {
        nint p;
        Check(((delegate* unmanaged<nint, int, nint*, int>)this[3])(NativePointer, flags, &p));
        return new IMFMediaEvent(p);
    }
}

[Guid("97ec2ea4-0e42-4937-97ac-9d6d328824e1")]
public unsafe class IMFShutdown(nint pointer) : ComObject(pointer)
{
    public void Shutdown() => Check(((delegate* unmanaged<nint, int>)this[3])(NativePointer));
}
