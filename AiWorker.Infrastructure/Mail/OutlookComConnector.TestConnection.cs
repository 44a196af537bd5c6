using AiWorker.Core.Abstractions;
using AiWorker.Core.Domain;
using Microsoft.Extensions.Logging;

namespace AiWorker.Infrastructure.Mail;

public sealed partial class OutlookComConnector : IMailConnector, ICalendarConnector, IDraftWriter, IDisposable
{
    /// <summary>Test połączenia z kontem Outlook: błąd COM (albo brak Outlooka) wraca jako komunikat, nie wyjątek.</summary>
    public async Task<(bool Ok, string Message)> TestAsync(MailAccount account, CancellationToken ct)
    {
        try { return await TestComAsync(account, ct); }
        catch (Exception ex) { _app = null; return (false, "Brak dostępu do Outlooka: " + ex.Message); }
    }

    /// <summary>
    /// Wykonuje pracę na wątku STA Outlooka. COM łączy się z uruchomionym Outlookiem i jego
    /// bieżącym profilem, więc nazwa profilu nie zmienia tu celu.
    /// </summary>
    private Task<(bool ok, string message)> InvokeAsync(string? profile, Func<(bool ok, string message)> work, CancellationToken ct)
        => ct.IsCancellationRequested ? Task.FromCanceled<(bool ok, string message)>(ct) : _sta.Run(work);
}
