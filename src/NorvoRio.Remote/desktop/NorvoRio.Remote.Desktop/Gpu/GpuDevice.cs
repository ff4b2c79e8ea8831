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
    public object ContextLock { get; } = new();

    public void Dispose()
    {
        VideoContext?.Dispose();
        VideoDevice?.Dispose();
        Context.Dispose();
        Device.Dispose();
        Adapter.Dispose();
    }
}
