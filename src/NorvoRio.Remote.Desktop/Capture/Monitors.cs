/*
 * Builds a list of the monitors that are part of the desktop by walking every DXGI adapter and
 * each of its outputs in turn. Each entry records where it sits in the list, the raw adapter and
 * output positions, and the screen rotation in degrees.
 */
using Vortice.DXGI;

namespace NorvoRio.Remote.Desktop.Capture;

/// <summary>Një dalje DXGI e lidhur me desktop-in.</summary>
public sealed record MonitorInfo(int Index, int AdapterIndex, int OutputIndex, int RotationDegrees);

public static class Monitors
{
    /// <summary>Të gjitha daljet e lidhura me desktop-in, në të gjithë adapterët; Index është vendi në listë.</summary>
    public static List<MonitorInfo> Enumerate()
    {
        var list = new List<MonitorInfo>();
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        // EnumAdapters1 fails once the index passes the last adapter, which ends the loop, so no
        // adapter count is needed in advance.
        for (uint a = 0; factory.EnumAdapters1(a, out IDXGIAdapter1? adapter).Success; a++)
        {
            using (adapter)
            {
                for (uint o = 0; adapter!.EnumOutputs(o, out IDXGIOutput? output).Success; o++)
                {
                    using (output)
                    {
                        OutputDescription desc = output!.Description;
                        // Outputs that are not attached are skipped, so Index counts only attached
                        // outputs while the output position keeps its raw value. For example, if
                        // adapter 0 has a detached output 0 and an attached output 1, the entry is
                        // (0, 0, 1, rotation).
                        if (!desc.AttachedToDesktop) continue;
                        // Identity and unspecified rotation both map to 0.
                        int rotation = desc.Rotation switch
                        {
                            ModeRotation.Rotate90 => 90,
                            ModeRotation.Rotate180 => 180,
                            ModeRotation.Rotate270 => 270,
                            _ => 0
                        };
                        list.Add(new MonitorInfo(list.Count, (int)a, (int)o, rotation));
                    }
                }
            }
        }
        return list;
    }
}
