/*
 * Saves an Outlook mail draft over late-bound COM, as a reply to an item found by ID or as a new
 * message, returning success or the error text rather than throwing.
 */
using AiWorker.Core.Abstractions;
using AiWorker.Core.Domain;

namespace AiWorker.Infrastructure.Mail;

public sealed partial class OutlookComConnector : IMailConnector, ICalendarConnector, IDraftWriter, IDisposable
{
    public async Task<(bool ok, string message)> SaveDraftAsync(MailAccount account, string? replyToSourceId, string to, string subject, string body, CancellationToken ct)
    {
        return await InvokeAsync(account.OutlookProfile, () =>
        {
            try
            {
                dynamic app = App();
                dynamic draft;

                if (!string.IsNullOrEmpty(replyToSourceId))
                {
                    dynamic original = app.GetNamespace("MAPI").GetItemFromID(replyToSourceId);
                    draft = original.Reply();
                    // New text sits above the quoted body that Reply() created; to and subject are
                    // ignored on this path.
                    draft.Body = body + "\r\n\r\n" + (string)draft.Body;
                    Release(original);
                }
                else
                {
                    // Item type 0 creates a mail item.
                    draft = app.CreateItem(0); // olMailItem
                    draft.To = to;
                    draft.Subject = subject;
                    draft.Body = body;
                }

                draft.Save();
                Release(draft);
                return (true, "Szkic zapisano w folderze Kopie robocze w Outlooku.");
            }
            catch (Exception ex)
            {
                // Any failure, such as an unknown source ID, becomes a false result carrying the
                // exception message.
                return (false, "Nie udało się utworzyć szkicu: " + ex.Message);
            }
        }, ct);
    }
}
