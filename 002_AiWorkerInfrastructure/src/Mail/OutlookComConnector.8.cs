using System.Runtime.InteropServices;
using AiWorker.Core.Abstractions;

namespace AiWorker.Infrastructure.Mail;

/// <summary>
/// Connector that reads the user's mailbox via classic Outlook desktop's COM/MAPI
/// interface. STA-thread only, Windows only.
///
///   - <c>Outlook.Application.GetNamespace("MAPI").GetDefaultFolder(olFolderInbox).Items</c>
///     is used to enumerate inbox items through late-bound COM calls (no PIA dependency).
///   - Replies are only saved as drafts so the user must Send manually — the connector
///     never auto-sends.
/// </summary>
public sealed class OutlookComConnector : IMailConnector, ICalendarConnector, IDraftWriter, IDisposable
{
    public async Task<IReadOnlyList<MailMessage>> FetchRecentAsync(
        DateTimeOffset since,
        CancellationToken cancellationToken)
    {
        // Outlook's COM objects are used only on a dedicated STA thread, so RunSta starts one per
        // call. Task.Run keeps the caller from blocking while that thread is joined. The token is
        // only observed before the work starts; a running enumeration is not interrupted.
        return await Task.Run(() => RunSta(() =>
        {
            var app = ConnectOrStart();
            var ns = app.GetType().InvokeMember("GetNamespace",
                System.Reflection.BindingFlags.InvokeMethod, null, app, new object[] { "MAPI" });
            var inbox = ns?.GetType().InvokeMember("GetDefaultFolder",
                System.Reflection.BindingFlags.InvokeMethod, null, ns,
                new object[] { 6 /* olFolderInbox */ });
            var items = inbox?.GetType().InvokeMember("Items",
                System.Reflection.BindingFlags.GetProperty, null, inbox, null);
            var results = new List<MailMessage>();
            if (items == null) return (IReadOnlyList<MailMessage>)results;
            // OutlookItems implements IEnumerable; iterate via reflection
            var enumerator = items.GetType().GetMethod("GetEnumerator")?.Invoke(items, null);
            if (enumerator != null)
            {
                var moveNext = enumerator.GetType().GetMethod("MoveNext");
                var current = enumerator.GetType().GetProperty("Current");
                while (moveNext?.Invoke(enumerator, null) is true)
                {
                    var item = current?.GetValue(enumerator);
                    if (item == null) continue;
                    try
                    {
                        var msg = ToMailMessage(item);
                        // The date filter runs after each item is converted, so every inbox item
                        // is read even when only recent mail is wanted. Passing
                        // DateTimeOffset.MinValue keeps all of them.
                        if (msg.ReceivedAt >= since) results.Add(msg);
                    }
                    catch { /* skip malformed item */ }
                }
            }
            return (IReadOnlyList<MailMessage>)results;
        }), cancellationToken);
    }

    public async Task<MailMessage?> GetByIdAsync(string sourceMessageId, CancellationToken cancellationToken)
    {
        // Reads the entire inbox and matches EntryID with an ordinal, case-sensitive comparison.
        // Returns null when nothing matches.
        var all = await FetchRecentAsync(DateTimeOffset.MinValue, cancellationToken);
        return all.FirstOrDefault(m => string.Equals(m.SourceMessageId, sourceMessageId, StringComparison.Ordinal));
    }

    public async Task<reply_created_result> CreateReplyDraftAsync(
        string replyToSourceId,
        string to,
        string subject,
        string body,
        CancellationToken cancellationToken)
    {
        // DRAFT-ONLY: COM Items.Add("IPM.Note") creates a draft. Never .Send().
        return await Task.Run(() => RunSta(() =>
        {
            var app = ConnectOrStart();
            // A non-blank source id always goes down the reply path. It either saves a reply draft
            // or throws when the source message is not found.
            if (!string.IsNullOrWhiteSpace(replyToSourceId))
                return TryFromPromptOrDraftReply(app, replyToSourceId, to, subject, body);

            var ns = app.GetType().InvokeMember("GetNamespace",
                System.Reflection.BindingFlags.InvokeMethod, null, app, new object[] { "MAPI" });
            var items = ns?.GetType().InvokeMember("Items", System.Reflection.BindingFlags.GetProperty, null, ns, null);
            var itemsType = items!.GetType();
            var newMail = itemsType.InvokeMember("Add",
                System.Reflection.BindingFlags.InvokeMethod, null, items,
                new object[] { "IPM.Note" });
            var nmType = newMail!.GetType();
            nmType.InvokeMember("To", System.Reflection.BindingFlags.SetProperty, null, newMail, new object[] { to });
            nmType.InvokeMember("Subject", System.Reflection.BindingFlags.SetProperty, null, newMail, new object[] { subject });
            nmType.InvokeMember("Body", System.Reflection.BindingFlags.SetProperty, null, newMail, new object[] { body });
            nmType.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, newMail, null);
            var entryId = (string?)nmType.InvokeMember("EntryID",
                System.Reflection.BindingFlags.GetProperty, null, newMail, null) ?? Guid.NewGuid().ToString();
            return new reply_created_result(entryId, Draft: true);
        }), cancellationToken);
    }

    private static reply_created_result TryFromPromptOrDraftReply(
        dynamic app, string source, string? to, string? subject, string? body)
    {
        dynamic session = app.Application.Session;
        var inbox = session.GetDefaultFolder(6); // olFolderInbox
        foreach (dynamic message in inbox.Items)
        {
            bool match = false;
            string? candidate1 = null;
            // Items whose EntryID cannot be read are skipped entirely, including for the
            // InternetMessageId comparison.
            try { candidate1 = (string)message.EntryID; } catch { continue; }
            match = string.Equals(candidate1, source, StringComparison.Ordinal);
            string? candidate2 = null;
            if (!match)
            {
                // The source may be either an EntryID or an InternetMessageId. The first item that
                // matches either one is used.
                try { candidate2 = (string)message.InternetMessageId; } catch { continue; }
                match = string.Equals(candidate2, source, StringComparison.Ordinal);
            }

            if (!match) continue;

            // ReplyAll seeds the reply from the original message, then To, Subject and Body are
            // overwritten with the caller's values. Save stores it as a draft without sending.
            var reply = message.ReplyAll();
            reply.To = to; reply.Subject = subject; reply.Body = body;
            reply.Save();
            return new reply_created_result(
                Native: "OutlookComConnector",
                ConversationId: source,
                Ok: true);
        }

        // Reached only after every inbox item has been checked without a match.
        throw new InvalidOperationException($"Outlook source email {source} not found.");
    }

    public async Task<IReadOnlyList<CalendarEvent>> FetchDayAsync(
        DateTimeOffset day,
        CancellationToken cancellationToken)
    {
        // DateTimeOffset.Date drops the time of day, so the range runs from midnight to the next
        // midnight. For example, 14:30 on a given day covers 00:00 of that day up to 00:00 of the
        // following day.
        var since = day.Date;
        var until = since.AddDays(1);
        var all = await GetRangeAsync(since, until, cancellationToken);
        return all;
    }

    public async Task<IReadOnlyList<CalendarEvent>> GetRangeAsync(
        DateTimeOffset start,
        DateTimeOffset end,
        CancellationToken cancellationToken)
    {
        return await Task.Run(() => RunSta<IReadOnlyList<CalendarEvent>>(() =>
        {
            var app = ConnectOrStart();
            var ns = app.GetType().InvokeMember("GetNamespace",
                System.Reflection.BindingFlags.InvokeMethod, null, app, new object[] { "MAPI" });
            var calendar = ns?.GetType().InvokeMember("GetDefaultFolder",
                System.Reflection.BindingFlags.InvokeMethod, null, ns,
                new object[] { 9 /* olFolderCalendar */ });
            var items = calendar?.GetType().InvokeMember("Items",
                System.Reflection.BindingFlags.GetProperty, null, calendar, null);
            var results = new List<CalendarEvent>();
            if (items == null) return (IReadOnlyList<CalendarEvent>)results;
            // The "g" format writes the short date and time in the current culture with minute
            // precision, so the bounds are matched to the minute.
            var restriction = $"[Start] >= '{start:g}' AND [Start] < '{end:g}'";
            var filtered = items;
            try
            {
                var method = items.GetType().GetMethod("Restrict");
                // If Restrict is missing or throws, the whole calendar is enumerated unfiltered
                // and events outside the range are returned too.
                if (method != null) filtered = method.Invoke(items, new object[] { restriction })!;
            }
            catch { /* ignore — fall back to whole collection */ }
            var enumerator = filtered.GetType().GetMethod("GetEnumerator")?.Invoke(filtered, null);
            if (enumerator != null)
            {
                var moveNext = enumerator.GetType().GetMethod("MoveNext");
                var current = enumerator.GetType().GetProperty("Current");
                while (moveNext?.Invoke(enumerator, null) is true)
                {
                    var appt = current?.GetValue(enumerator);
                    if (appt == null) continue;
                    // An appointment that fails to convert is dropped silently.
                    try { results.Add(ToCalendarEvent(appt)); } catch { }
                }
            }
            return (IReadOnlyList<CalendarEvent>)results;
        }), cancellationToken);
    }

    [DllImport("oleaut32.dll", PreserveSig = false)]
    private static extern void GetActiveObject(
        ref Guid rclsid,
        IntPtr reserved,
        [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);

    /// <summary>
    /// Attaches to a running Outlook instance if there is one; otherwise it creates a new one from
    /// the same class id.
    /// </summary>
    private static dynamic ConnectOrStart()
    {
        var clsid = Guid.Parse("0006F03A-0000-0000-C000-000000000046");
        try
        {
            // With PreserveSig = false, a failing HRESULT such as "no running instance" surfaces
            // as an exception, which the catch turns into a start.
            GetActiveObject(ref clsid, IntPtr.Zero, out var active);
            return active ?? StartOutlook(clsid);
        }
        catch
        {
            return StartOutlook(clsid);
        }

        static dynamic StartOutlook(Guid clsid) =>
            Activator.CreateInstance(Type.GetTypeFromCLSID(clsid)!)!;
    }

    /// <summary>Run <paramref name="work"/> on a freshly-created STA thread.</summary>
    private static IReadOnlyList<MailMessage> RunSta(Func<IReadOnlyList<MailMessage>> work)
    {
        IReadOnlyList<MailMessage>? result = null;
        Exception? error = null;
        var thread = new Thread(() =>
        {
            try { result = work(); }
            catch (Exception ex) { error = ex; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        // An exception from the worker thread is captured and rethrown on the calling thread, so
        // the caller sees the failure.
        if (error != null) throw error;
        // A null result from the work is turned into an empty list.
        return result ?? Array.Empty<MailMessage>();
    }

    private static T RunSta<T>(Func<T> work)
    {
        T result = default!;
        Exception? error = null;
        var thread = new Thread(() =>
        {
            try { result = work(); }
            catch (Exception ex) { error = ex; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (error != null) throw error;
        return result;
    }

    private static MailMessage ToMailMessage(dynamic item)
    {
        string entryId = item.EntryID;
        string subject = item.Subject ?? "";
        string body = item.Body ?? "";
        string from = item.SenderEmailAddress ?? item.SenderName ?? "";
        // The received time is given a zero offset as it stands. A missing value falls back to the
        // current UTC time, which still passes any "since" filter in the past.
        DateTimeOffset received = item.ReceivedTime is DateTime dt ? new DateTimeOffset(dt, TimeSpan.Zero) : DateTimeOffset.UtcNow;
        var to = new List<string>();
        // Recipients whose Address cannot be read are left out of the To list.
        foreach (dynamic r in item.Recipients) { try { to.Add((string)r.Address); } catch { } }
        return new MailMessage(
            Provider: "OutlookComConnector",
            AccountKey: "default",
            SourceMessageId: entryId,
            ConversationId: subject,
            From: from,
            To: to,
            Subject: subject,
            BodyPreview: body.Length > 240 ? body[..240] : body,
            BodyText: body,
            ReceivedAt: received,
            Read: false);
    }

    private static CalendarEvent ToCalendarEvent(dynamic appt)
    {
        var body = TryRead(() => (string)appt.Body);
        var status = TryRead(() => (int?)appt.MeetingStatus);
        return new CalendarEvent(
            Id: TryRead(() => (string)appt.GlobalAppointmentID) ?? TryRead(() => (string)appt.EntryID) ?? string.Empty,
            Subject: TryRead(() => (string)appt.Subject) ?? "",
            Description: body ?? "",
            Location: TryRead(() => (string)appt.Location),
            StartUtc: appt.Start is DateTime s ? new DateTimeOffset(s, TimeSpan.Zero) : default,
            EndUtc: appt.End is DateTime e ? new DateTimeOffset(e, TimeSpan.Zero) : null,
            AllDay: TryRead(() => (bool?)appt.AllDayEvent) ?? false,
            Status: status is int code ? ((OutlookMeetingStatus)code).ToString() : "Scheduled",
            Organizer: TryRead(() => (string)appt.Organizer));
    }

    /// <summary>Reads a COM property, returning the default value when the read fails.</summary>
    private static T? TryRead<T>(Func<T> read)
    {
        // Any exception is swallowed, so for reference types the result is null on failure.
        try { return read(); }
        catch { return default; }
    }

    public void Dispose()
    {
    }
}
