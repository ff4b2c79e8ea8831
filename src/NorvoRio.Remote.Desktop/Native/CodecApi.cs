/*
 * Takes the ICodecAPI interface from an encoder MFT through QueryInterface and sets encoder
 * properties with it. Each value is packed into a VARIANT on the stack and passed to SetValue by
 * calling the COM vtable directly, with no interop wrapper. Callers learn from the result whether
 * the encoder accepted the value. The instance owns the reference that QueryInterface returned
 * until Dispose releases it.
 */
using System.Runtime.InteropServices;

namespace NorvoRio.Remote.Desktop.Native;

/// <summary>ICodecAPI i MFT-së koduese: vendos vetitë CODECAPI_* me një VARIANT.</summary>
public sealed unsafe class CodecApi : IDisposable
{
    /// <summary>
    /// This is the interface ID passed to QueryInterface in From.
    /// </summary>
    private static readonly Guid IID_ICodecAPI = new("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");

    /// <summary>I njëjti GUID si MF_LOW_LATENCY.</summary>
    public static readonly Guid AVLowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    public static readonly Guid AVEncCommonRateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    public static readonly Guid AVEncCommonMeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    public static readonly Guid AVEncMPVDefaultBPictureCount = new("8d390aac-dc5c-4200-b57f-814d04babab2");
    public static readonly Guid AVEncMPVGOPSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    public static readonly Guid AVEncCommonQualityVsSpeed = new("98332df8-03cd-476b-89fa-3f9e442dec9f");
    public static readonly Guid AVEncH264CABACEnable = new("ee6cad62-d305-4248-a50e-e1b255f7caf8");
    public static readonly Guid AVEncVideoForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");

    /// <summary>
    /// These are the COM VARIANT type tags for VARIANT_BOOL and a 32-bit unsigned integer.
    /// </summary>
    private const ushort VT_BOOL = 11;
    private const ushort VT_UI4 = 19;
    /// <summary>
    /// ICodecAPI's vtable holds the three IUnknown methods first, followed by IsSupported,
    /// IsModifiable, GetParameterRange, GetParameterValues, GetDefaultValue and GetValue. That puts
    /// SetValue at index 9.
    /// </summary>
    private const int SetValueSlot = 9;

    private nint _ptr;

    private CodecApi(nint ptr) => _ptr = ptr;

    /// <summary>QueryInterface për ICodecAPI; null kur MFT-ja s'e ka.</summary>
    public static CodecApi? From(nint unknown)
        => Marshal.QueryInterface(unknown, IID_ICodecAPI, out nint ptr) >= 0 ? new CodecApi(ptr) : null;

    /// <summary>
    /// VARIANT_TRUE is -1 as a 16-bit value, so true is written as 0xFFFF in the value's low two
    /// bytes.
    /// </summary>
    public bool SetBool(Guid api, bool value) => SetValue(api, VT_BOOL, value ? 0xFFFFu : 0u);

    public bool SetUInt32(Guid api, uint value) => SetValue(api, VT_UI4, value);

    /// <summary>ICodecAPI::SetValue; kthen nëse koduesi e pranoi vlerën.</summary>
    private bool SetValue(Guid api, ushort type, uint value)
    {
        // VARIANT: vt në zhvendosjen 0, vlera në 8; 24 bajt në x64.
        byte* variant = stackalloc byte[24];
        // The buffer is cleared so the reserved fields and the unused value bytes are zero and not
        // stack leftovers.
        new Span<byte>(variant, 24).Clear();
        *(ushort*)variant = type;
        *(uint*)(variant + 8) = value;
        // The object's first pointer is its vtable, and the entry at SetValueSlot is called with
        // the interface pointer as the implicit this.
        var setValue = (delegate* unmanaged<nint, Guid*, byte*, int>)(*(void***)_ptr)[SetValueSlot];
        // A non-negative HRESULT means success.
        return setValue(_ptr, &api, variant) >= 0;
    }

    public void Dispose()
    {
        // Zeroing the pointer after the release makes a second Dispose do nothing.
        if (_ptr != 0) Marshal.Release(_ptr);
        _ptr = 0;
    }
}
