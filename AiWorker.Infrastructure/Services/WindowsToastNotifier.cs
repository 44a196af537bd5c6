/*
 * Shows Windows toast notifications and opens a local panel address when a toast is activated. The
 * constructor subscribes to the toolkit's activation event. Its handler reads the "link" argument
 * and appends it to the configured base URL. Show builds the toast and puts that same argument on
 * both the toast body and its button, so either click reaches the handler. Errors from
 * registration or display are logged and never rethrown.
 */
using System.Diagnostics;
using AiWorker.Core.Abstractions;
using AiWorker.Core.Domain;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Toolkit.Uwp.Notifications;

namespace AiWorker.Infrastructure.Services;

/// <summary>
/// Powiadomienia systemowe Windows (toasty) przez Microsoft.Toolkit.Uwp.Notifications.
/// Kliknięcie toastu otwiera panel AI Workplace Assistant pod adresem z argumentu "link".
/// </summary>
public sealed class WindowsToastNotifier : IToastNotifier
{
    private readonly ILogger<WindowsToastNotifier> _log;
    private readonly string _baseUrl;

    public WindowsToastNotifier(ILogger<WindowsToastNotifier> log, IOptions<ToastOptions> opts)
    {
        _log = log;
        _baseUrl = opts.Value.BaseUrl.TrimEnd('/');
        // Aktywacja toastu (COM callback dostarczony w tym samym procesie).
        try
        {
            // The handler is attached to a static event each time an instance is constructed.
            ToastNotificationManagerCompat.OnActivated += args =>
            {
                var a = ToastArguments.Parse(args.Argument);
                if (a.TryGetValue("link", out var link))
                {
                    // UseShellExecute lets the shell open the URL in the default browser.
                    Process.Start(new ProcessStartInfo(_baseUrl + link) { UseShellExecute = true });
                }
            };
        }
        catch (Exception ex) { _log.LogDebug(ex, "Rejestracja aktywacji toastów nieudana"); }
    }

    public void Show(NotificationLevel level, string title, string body, string? link)
    {
        try
        {
            var builder = new ToastContentBuilder()
                .AddText(title)
                .AddText(body.Length > 200 ? body[..200] + "…" : body)
                .AddAttributionText("AI Workplace Assistant");

            if (link is not null)
            {
                builder.AddArgument("link", link);
                builder.AddButton(new ToastButton().SetContent("Otwórz").AddArgument("link", link));
                // The alarm scenario applies only to Incident-level toasts that also carry a link.
                if (level == NotificationLevel.Incident)
                {
                    builder.SetToastScenario(ToastScenario.Alarm);
                }
            }

            builder.Show();
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, not the stack trace.
            _log.LogWarning("Nie można wyświetlić powiadomienia Windows: {Error}", ex.Message);
        }
    }
}

/// <summary>
/// This default base URL is used when configuration does not supply one.
/// </summary>
public sealed class ToastOptions { public string BaseUrl { get; set; } = "http://127.0.0.1:5080"; }
