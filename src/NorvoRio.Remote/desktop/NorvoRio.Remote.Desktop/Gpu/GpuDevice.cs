/*
 * Creates a Direct3D 11 device and immediate context on a given DXGI adapter, turns on multithread
 * protection, and queries the optional video device and video context. It also records the
 * adapter's vendor id and name. The instance owns everything it holds, including the adapter
 * passed in, and releases it all in Dispose.
 */
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace NorvoRio.Remote.Desktop.Gpu;

public sealed class GpuDevice : IDisposable
{
    public ID3D11Device Device { get; }
    public ID3D11DeviceContext Context { get; }
    public ID3D11VideoDevice VideoDevice { get; }
    public ID3D11VideoContext VideoContext { get; }
    public IDXGIAdapter1 Adapter { get; }
    public uint VendorId { get; }
    public string AdapterName { get; }
    /// <summary>
    /// A lock object for callers that share Context; nothing in this class takes it.
    /// </summary>
    public object ContextLock { get; } = new();

    /// <summary>Pajisja D3D11 mbi adapterin e dhënë, me mbrojtje shumë-fillëshe për koduesin e Media Foundation.</summary>
    public GpuDevice(IDXGIAdapter1 adapter)
    {
        Adapter = adapter;
        D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
            null!, out ID3D11Device? device, out ID3D11DeviceContext? context).CheckError();
        Device = device!;
        Context = context!;
        using (var multithread = Context.QueryInterface<ID3D11Multithread>())
            multithread.SetMultithreadProtected(true);
        // Mund të mungojnë: Nv12Converter hedh mesazhin e vet.
        VideoDevice = Device.QueryInterfaceOrNull<ID3D11VideoDevice>()!;
        VideoContext = Context.QueryInterfaceOrNull<ID3D11VideoContext>()!;
        AdapterDescription1 desc = adapter.Description1;
        VendorId = desc.VendorId;
        AdapterName = desc.Description;
    }

    public void Dispose()
    {
        // The video interfaces may be null when the device lacks them, hence the null checks; the
        // adapter is released last.
        VideoContext?.Dispose();
        VideoDevice?.Dispose();
        Context.Dispose();
        Device.Dispose();
        Adapter.Dispose();
    }
}
