// Stand-in for the Microsoft.Web.WebView2 package (Edge WebView2 control), used here because the real package
// needs WebView2Loader.dll and the Edge WebView2 runtime, which exist only on Windows: under Mono on Linux
// CoreWebView2Environment.CreateAsync fails with DllNotFoundException and the window stays on its splash.
// It has only the members MainWindow (AiWorker.Desktop) uses. It renders nothing: creating the environment and the
// CoreWebView2 succeed, and each navigation of the control (Source), once NavigationStarting lets it through, is
// handed to the system browser (xdg-open), so MainWindow runs its own path unchanged.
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

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
            => Task.FromResult(new CoreWebView2Environment());
    }

    public sealed class CoreWebView2
    {
        internal CoreWebView2() { }
        public CoreWebView2Settings Settings { get; } = new();
#pragma warning disable CS0067 // never raised: pages open in the system browser
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;

        /// <summary>Hands uri to xdg-open unless a NavigationStarting handler cancels it.</summary>
        internal void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, e);
            if (!e.Cancel) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdg-open", uri) { UseShellExecute = false })?.Dispose();
        }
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
    /// <summary>An empty control in the window; setting Source opens the address in the system browser.</summary>
    public class WebView2 : Control
    {
        Uri? _source;
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;   // set by EnsureCoreWebView2Async
        public Uri? Source { get => _source; set { _source = value; if (value != null) CoreWebView2?.Navigate(value.AbsoluteUri); } }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2();
            return Task.CompletedTask;
        }
    }
}
