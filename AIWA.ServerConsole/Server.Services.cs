/*
 * Turns a named Windows service's status into a Polish label for the console, returning fixed
 * labels instead of throwing when the service manager fails.
 */
using System.ComponentModel;
using System.ServiceProcess;

namespace AiWorker.ServerConsole;

internal static partial class Server
{
    /// <summary>Stan usługi Windows po polsku; „brak”, gdy nie jest zainstalowana, „unknown”, gdy menedżer usług nie odpowiada (np. Mono).</summary>
    public static string ServiceState(string serviceName)
    {
        // The first catch must stay first, because its InvalidOperationException with an inner
        // Win32Exception would also match the broader second filter and give "unknown" instead of
        // "brak".
        try
        {
            using var sc = new ServiceController(serviceName);
            // Statuses without a case, such as ContinuePending or PausePending, fall through to
            // their English enum name.
            return sc.Status switch
            {
                ServiceControllerStatus.Running => "działa",
                ServiceControllerStatus.Stopped => "zatrzymana",
                ServiceControllerStatus.StartPending => "uruchamia się",
                ServiceControllerStatus.StopPending => "zatrzymuje się",
                ServiceControllerStatus.Paused => "wstrzymana",
                _ => sc.Status.ToString(),
            };
        }
        catch (InvalidOperationException ex) when (ex.InnerException is Win32Exception) { return "brak"; }
        catch (Exception ex) when (ex is NotImplementedException or PlatformNotSupportedException or InvalidOperationException or Win32Exception) { return "unknown"; }
    }
}
