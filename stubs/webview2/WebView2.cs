// Stand-in for the Microsoft.Web.WebView2 package (Edge WebView2 control), used here because the real package
// needs WebView2Loader.dll and the Edge WebView2 runtime, which exist only on Windows: under Mono on Linux
// CoreWebView2Environment.CreateAsync fails with DllNotFoundException and the window stays on its splash.
// It has only the members MainWindow (004_Desktop) uses. As on a Windows machine without the runtime, creating
// the environment reports WebView2RuntimeNotFoundException, so MainWindow takes its own browser fallback.
// AiWorker.Desktop.csproj compiles this file in where $(OS) is not Windows_NT; on Windows the real package is used.
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public sealed class CoreWebView2Environment
    {
        CoreWebView2Environment() { }

        /// <summary>No WebView2 runtime can be found here, so creation fails as it does on Windows without one.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
            => Task.FromException<CoreWebView2Environment>(NotInstalled());

        internal static WebView2RuntimeNotFoundException NotInstalled()
            => new("Couldn't find a compatible WebView2 Runtime installation to host WebViews (" + Environment.OSVersion.Platform + ").");
    }

    public sealed class CoreWebView2
    {
        CoreWebView2() { }
        public CoreWebView2Settings Settings { get; } = new();
#pragma warning disable CS0067 // never raised: no browser runs
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
#pragma warning restore CS0067
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; } = "";
        public CoreWebView2PermissionKind PermissionKind { get; set; }
        public CoreWebView2PermissionState State { get; set; }
        public bool SavesInProfile { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; } = "";
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; } = "";
        public bool Cancel { get; set; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>An empty control in the window; it never gets a CoreWebView2 because no runtime exists.</summary>
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;   // never set: no runtime
        public Uri? Source { get; set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
            => Task.FromException(CoreWebView2Environment.NotInstalled());
    }
}
