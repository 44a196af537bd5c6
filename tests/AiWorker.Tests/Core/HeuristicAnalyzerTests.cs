/*
 * Checks HeuristicAnalyzer.Analyze, the rule-based mail analysis, on Polish messages. It covers
 * categories, importance, summary, tasks with deadlines, newsletter and phishing handling,
 * commitments and delegations from sent mail, and missing details in invitations. All mails use
 * one Thursday morning as both now and the sent date.
 */
using AiWorker.Core.Analysis;
using AiWorker.Core.Domain;

namespace AiWorker.Tests.Core;

public class HeuristicAnalyzerTests
{
    static readonly DateTime Now = new(2026, 6, 4, 9, 0, 0); // czwartek

    /// <summary>
    /// Mail defaults to an internal inbound Inbox message without a list-unsubscribe header,
    /// addressed to the user's own mailbox; each test overrides only what it varies.
    /// </summary>
    static AnalysisInput Mail(string subject, string body, MessageDirection dir = MessageDirection.Inbound,
        bool external = false, bool unsubscribe = false, string to = "ja@urzad.pl") => new()
    {
        Now = Now, Date = Now, MyName = "Ja", MyEmails = ["ja@urzad.pl"], Organization = "Urząd",
        Direction = dir, Folder = FolderKind.Inbox, From = "Jan Nowak", FromEmail = "jan@firma.pl",
        To = to, Cc = "", Subject = subject, Body = body, IsExternal = external, HasListUnsubscribe = unsubscribe,
    };

    [Fact]
    public void Inbound_request_becomes_a_task_with_its_deadline()
    {
        var r = HeuristicAnalyzer.Analyze(Mail("RE: Raport kwartalny", "Dzień dobry,\nProszę o przesłanie raportu do 15.06.2026.\nPozdrawiam"));
        Assert.Equal(["wymaga_dzialania", "termin"], r.Categories);
        // The reply prefix is stripped from the topic.
        Assert.Equal(("wazne", "Raport kwartalny", true, false), (r.Importance, r.Topic, r.NeedsAction, r.NeedsReply));
        Assert.Equal("Proszę o przesłanie raportu do 15.06.2026.", r.Summary);
        var t = Assert.Single(r.Tasks);
        // The task title turns the request's noun phrase into an infinitive, and the deadline is
        // the written date in ISO form.
        Assert.Equal(("Przesłać raportu do 15.06.2026", "2026-06-15"), (t.Title, t.Deadline));
        Assert.Equal(2, r.Urgency);
    }

    [Fact]
    public void Newsletter_is_never_an_alert_and_never_needs_a_reply()
    {
        // The list-unsubscribe header makes the message a plain newsletter: low importance, no
        // security alert despite its subject, and no reply needed despite the question.
        var r = HeuristicAnalyzer.Analyze(Mail("Atak ransomware – webinar", "Czy możesz dołączyć? Zapisz się.", unsubscribe: true));
        Assert.Equal(["newsletter"], r.Categories);
        Assert.Equal(("malo_istotne", false, false), (r.Importance, r.Security.IsAlert, r.NeedsReply));
    }

    [Fact]
    public void Phishing_needs_two_pattern_words_in_external_mail()
    {
        const string body = "Zaloguj się i podaj hasło, inaczej blokada konta.";
        // The same body with two pattern words counts as phishing only when the mail is external,
        // and one word repeated does not count as two.
        Assert.True(HeuristicAnalyzer.Analyze(Mail("Konto", body, external: true)).Security.PhishingSuspected);
        Assert.False(HeuristicAnalyzer.Analyze(Mail("Konto", body)).Security.PhishingSuspected);
        Assert.False(HeuristicAnalyzer.Analyze(Mail("Konto", "Zaloguj się. Zaloguj ponownie.", external: true)).Security.PhishingSuspected);
    }

    [Fact]
    public void Sent_mail_yields_a_commitment_and_a_delegation_to_the_first_recipient()
    {
        // In outbound mail a first-person promise becomes a commitment to the first recipient's
        // display name, due the Friday after the Thursday now. A request becomes a delegation, and
        // outbound mail yields no tasks.
        var r = HeuristicAnalyzer.Analyze(Mail("Zestawienie", "Przygotuję zestawienie do piątku.\nProszę o przesłanie danych.",
            MessageDirection.Outbound, to: "\"Anna Kowal\" <anna@x.pl>; b@y.pl"));
        var c = Assert.Single(r.Commitments);
        Assert.Equal(("Anna Kowal", "2026-06-05"), (c.ToWhom, c.Deadline));
        var d = Assert.Single(r.Delegations);
        Assert.Equal("Przesłać danych", d.What);
        Assert.Empty(r.Tasks);
    }

    [Fact]
    public void Event_without_time_and_place_asks_for_both()
    {
        // An invitation with a date but no hour and no place lists both as missing; adding an hour
        // and a room leaves nothing missing.
        var r = HeuristicAnalyzer.Analyze(Mail("Zaproszenie", "Zapraszam na spotkanie 20.06.2026 w sprawie wdrożenia."));
        var m = Assert.Single(r.MissingInfo);
        Assert.Equal(["godzina", "miejsce lub forma (stacjonarnie / Teams)"], m.Missing);
        Assert.Contains("termin", r.Categories);
        Assert.Empty(HeuristicAnalyzer.Analyze(Mail("Zaproszenie", "Zapraszam na spotkanie 20.06.2026 o 10:00 w sali 104.")).MissingInfo);
    }
}
