using System.Diagnostics;
using System.Runtime.InteropServices;

// Members of newer .NET (Core 3.0 / 6) that the desktop calls, supplied for net48 (.NET Framework on Windows,
// Mono elsewhere), so the sources stay as they are.

namespace System.Windows.Forms
{
    /// <summary>Tryb DPI procesu (WinForms .NET Core 3.0+); wartości to konteksty DPI_AWARENESS_CONTEXT.</summary>
    enum HighDpiMode { PerMonitorV2 = -4 }
}

static class Net48Compat
{
    [DllImport("user32.dll")]
    static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    extension(Application)
    {
        /// <summary>Ustawia świadomość DPI procesu, jak WinForms .NET Core; poza Windows nic nie robi.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode)
        {
            if (!IsWindows) return false;
            // Windows 10 1703+ only; older systems keep the DPI mode from the manifest.
            try { return SetProcessDpiAwarenessContext(new IntPtr((int)mode)); }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    extension(Environment)
    {
        /// <summary>Ścieżka programu (pod Mono proces to mono, a program to ten plik .exe).</summary>
        public static string? ProcessPath => Application.ExecutablePath;
    }

    /// <summary>Zabija proces, a z <paramref name="entireProcessTree"/> także jego potomków (na Windows przez taskkill /T).</summary>
    public static void Kill(this Process process, bool entireProcessTree)
    {
        if (entireProcessTree && IsWindows)
        {
            using var taskkill = Process.Start(new ProcessStartInfo("taskkill", "/T /F /PID " + process.Id)
            { UseShellExecute = false, CreateNoWindow = true });
            taskkill?.WaitForExit(5000);
            if (process.HasExited) return;
        }
        process.Kill();
    }
}
