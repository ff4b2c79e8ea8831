// Zëvendësim i paketës Vortice.MediaFoundation (regjistri nuk e shërben), shkruar nga thirrjet e
// H264Encoder: çdo funksion thërret eksportin e vërtetë të MFPlat.DLL në Windows.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    private const string Lib = "mfplat.dll";
    private const uint MF_VERSION = 0x00020070;

    public static Result MFStartup(bool lite) => new(Startup(MF_VERSION, lite ? 1u : 0u));

    public static void MFTEnumEx(Guid category, uint flags, RegisterTypeInfo input, RegisterTypeInfo output, out nint activates, out uint count)
        => Check(TEnumEx(category, flags, input, output, out activates, out count));

    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager()
    {
        Check(CreateDXGIDeviceManager(out uint token, out nint p));
        return new IMFDXGIDeviceManager(p) { ResetToken = token };
    }

    public static IMFMediaType MFCreateMediaType()
    {
        Check(CreateMediaType(out nint p));
        return new IMFMediaType(p);
    }

    public static IMFSample MFCreateSample()
    {
        Check(CreateSample(out nint p));
        return new IMFSample(p);
    }

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength)
    {
        Check(CreateMemoryBuffer((uint)maxLength, out nint p));
        return new IMFMediaBuffer(p);
    }

    public static IMFMediaBuffer MFCreateDXGISurfaceBuffer(Guid riid, ComObject surface, uint subresource, bool bottomUp)
    {
        Check(CreateDXGISurfaceBuffer(riid, surface.NativePointer, subresource, bottomUp ? 1 : 0, out nint p));
        return new IMFMediaBuffer(p);
    }

    /// <summary>HRESULT i dështuar → SharpGenException.</summary>
    internal static void Check(int hr) => new Result(hr).CheckError();

    [DllImport(Lib, EntryPoint = "MFStartup")] private static extern int Startup(uint version, uint flags);
    [DllImport(Lib, EntryPoint = "MFTEnumEx")] private static extern int TEnumEx(Guid category, uint flags, in RegisterTypeInfo input, in RegisterTypeInfo output, out nint activates, out uint count);
    [DllImport(Lib, EntryPoint = "MFCreateDXGIDeviceManager")] private static extern int CreateDXGIDeviceManager(out uint resetToken, out nint manager);
    [DllImport(Lib, EntryPoint = "MFCreateMediaType")] private static extern int CreateMediaType(out nint type);
    [DllImport(Lib, EntryPoint = "MFCreateSample")] private static extern int CreateSample(out nint sample);
    [DllImport(Lib, EntryPoint = "MFCreateMemoryBuffer")] private static extern int CreateMemoryBuffer(uint maxLength, out nint buffer);
    [DllImport(Lib, EntryPoint = "MFCreateDXGISurfaceBuffer")] private static extern int CreateDXGISurfaceBuffer(in Guid riid, nint surface, uint subresource, int bottomUp, out nint buffer);
}

public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

public struct OutputStreamInfo
{
    public int Flags;
    public int Size;
    public int Alignment;
}

/// <summary>
/// Holds only five message values; Vortice's TMessageType also has the flush and drain commands (0
/// and 1) and the other transform messages.
/// </summary>
public enum TMessageType
{
    SetD3DManager = 2,
    NotifyBeginStreaming = 0x10000000,
    NotifyEndStreaming = 0x10000001,
    NotifyEndOfStream = 0x10000002,
    NotifyStartOfStream = 0x10000003
}

/// <summary>
/// Only the two transform events are listed; Vortice's MediaEventTypes covers the whole Media
/// Foundation event list.
/// </summary>
public enum MediaEventTypes
{
    TransformNeedInput = 601,
    TransformHaveOutput = 602
}

/// <summary>
/// Only Progressive is defined; Vortice's VideoInterlaceMode also has the field and mixed modes.
/// </summary>
public enum VideoInterlaceMode
{
    Progressive = 2
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
}

public static class VideoFormatGuids
{
    public static readonly Guid NV12 = new("3231564e-0000-0010-8000-00aa00389b71");
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
}

public static class TransformAttributeKeys
{
    public static readonly Guid MftFriendlyNameAttribute = new("314ffbae-5b41-4c95-9c19-4e7d586face3");
    public static readonly Guid MftEnumHardwareVendorIdAttribute = new("3aecb0cc-035b-4bcc-8185-2b8d551ef3af");
    public static readonly Guid TransformAsync = new("f81a699a-649a-497d-8c73-29f8fed6ad7a");
    public static readonly Guid TransformAsyncUnlock = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
}

public static class TransformCategoryGuids
{
    public static readonly Guid VideoEncoder = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
}
