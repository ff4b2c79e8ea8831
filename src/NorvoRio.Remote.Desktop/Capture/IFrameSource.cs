using Vortice.Direct3D11;

namespace NorvoRio.Remote.Desktop.Capture;

/// <summary>Burimi i kuadrove BGRA për tubacionin (desktop-i ose burimi sintetik).</summary>
public interface IFrameSource : IDisposable
{
    int Width { get; }
    int Height { get; }
    ID3D11Texture2D Surface { get; }
    CaptureResult Acquire(int timeoutMs);
}
