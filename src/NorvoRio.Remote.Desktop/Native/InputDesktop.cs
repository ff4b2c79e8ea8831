using System.Runtime.InteropServices;

namespace NorvoRio.Remote.Desktop.Native;

/// <summary>Kalon fillin e kapjes te desktop-i që merr hyrjen (ekrani i hyrjes, UAC).</summary>
public static class InputDesktop
{
    private const uint GENERIC_ALL = 0x10000000;

    [ThreadStatic] private static nint _current;

    /// <summary>Kur s'mundet, filli mbetet ku është.</summary>
    public static void SwitchThreadToInputDesktop()
    {
        nint desktop = OpenInputDesktop(0, false, GENERIC_ALL);
        if (desktop == 0) return;
        if (!SetThreadDesktop(desktop))
        {
            CloseDesktop(desktop);
            return;
        }
        if (_current != 0) CloseDesktop(_current);
        _current = desktop;
    }

    [DllImport("user32.dll")] private static extern nint OpenInputDesktop(uint flags, bool inherit, uint desiredAccess);
    [DllImport("user32.dll")] private static extern bool SetThreadDesktop(nint desktop);
    [DllImport("user32.dll")] private static extern bool CloseDesktop(nint desktop);
}
