/*
 * Seeds the database once with a demo mailbox, five cases, a set of demo mails, VIP and
 * organization data for contacts, ten calendar events and one incident. SeedAsync writes the
 * account and cases first, then builds the mails in memory with BuildMails and passes them to
 * MailSyncService.StoreAsync. After that it edits the Contacts rows, queues the events built by Ev
 * and the incident, and commits the rest with a second save. All dates are computed from the
 * current day, so the demo looks recent whenever it runs.
 */
using AiWorker.Core.Domain;
using AiWorker.Core.Options;
using AiWorker.Infrastructure.Data;
using AiWorker.Infrastructure.Mail;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace AiWorker.Infrastructure.Demo;

/// <summary>
/// Zasila bazę danymi demonstracyjnymi (konto poczty, sprawy, wiadomości, kontakty VIP, kalendarz, incydent),
/// żeby panele od pierwszego uruchomienia nie były puste. Wiadomości trafiają do bazy przez StoreAsync.
/// Seeder nic nie robi, jeśli w bazie jest już konto demonstracyjne.
/// </summary>
public sealed class DemoDataSeeder
{
    /// <summary>
    /// Injected dependencies. The context is shared with the sync service only if both come from
    /// the same DI scope, which the shown code does not control.
    /// </summary>
    readonly AiWorkerDbContext db;
    readonly MailSyncService sync;
    readonly IOptions<AiWorkerOptions> options;

    /// <summary>
    /// Only stores the dependencies. All seeding work happens in SeedAsync.
    /// </summary>
    public DemoDataSeeder(AiWorkerDbContext db, MailSyncService sync, IOptions<AiWorkerOptions> options)
    {
        this.db = db;
        this.sync = sync;
        this.options = options;
    }

    const string Dom = "urzad.example.gov.pl";

    public async Task SeedAsync(CancellationToken ct)
    {
        // The only idempotency check is whether an account with source type Demo exists. The
        // account is committed by the first save, so if a later step throws, a rerun finds it and
        // adds nothing further.
        if (await db.Accounts.AnyAsync(a => a.SourceType == MailSourceType.Demo, ct)) return;

        var me = options.Value.Me;
        // Takes the first configured address of the current user, or a fixed demo address when the
        // list is empty. The same value is used as the account address and as the sender of the
        // "sent" demo mails.
        var myEmail = me.Emails.FirstOrDefault() ?? "jnowak@urzad.example.gov.pl";
        // now stamps sync and activity times. today, which is midnight, is the base for all
        // relative dates, so hour offsets such as AddHours(10) mean 10:00 today.
        var now = DateTime.Now;
        var today = DateTime.Today;

        var account = new MailAccount
        {
            Name = "Skrzynka demonstracyjna",
            Address = myEmail,
            SourceType = MailSourceType.Demo,
            Enabled = true,
            LastSyncAt = now,
        };
        // Only queued here. It is written together with the cases by the save below.
        db.Accounts.Add(account);

        // The fifth case's EzdSignature is the same string as the signature quoted in the EZD
        // notification and UPS demo mails, so those mails carry the case number in their text.
        db.Cases.AddRange(
            new Case { Name = "SZBI", Keywords = "SZBI, FortCyber, lista pytań, RODO–IOD, ISO 27001", Description = "Wdrożenie Systemu Zarządzania Bezpieczeństwem Informacji z FortCyber.", Color = "#1f5f8b", IsPinned = true, CreatedAt = today.AddDays(-40), LastActivityAt = now },
            new Case { Name = "Wdrożenie LOG Plus", Keywords = "LOG Plus, ServiceDesk, ITSM, IAM, Katalog spraw", Description = "Wdrożenie systemu ServiceDesk/ITSM.", Color = "#b5651d", CreatedAt = today.AddDays(-60), LastActivityAt = now },
            new Case { Name = "Kontrola NASK – Cyberbezpieczny Rząd", Keywords = "NASK, Cyberbezpieczny Rząd, grant, kontrola", Color = "#a8323e", CreatedAt = today.AddDays(-20), LastActivityAt = now },
            new Case { Name = "Plan ewakuacji RMP", Keywords = "ewakuacji, RMP, przydziały mobilizacyjne", Color = "#2e7d4f", CreatedAt = today.AddDays(-10), LastActivityAt = now },
            new Case { Name = "Zakup UPS", Keywords = "UPS, zasilacz, zapytanie ofertowe", EzdSignature = "WO.V.272.4.46.2026", Color = "#7b3fa0", CreatedAt = today.AddDays(-5), LastActivityAt = now });

        // Commits the account and cases before StoreAsync is called, so the account handed to it
        // already exists in the database.
        await db.SaveChangesAsync(ct);

        // VIP dla modułu Kontakty wskazuje się z użyciem adresów z maili demo (poniżej).
        var vip = new[] { "p.sowa@urzad.example.gov.pl" };

        // BuildMails only builds objects in memory. Nothing is persisted until StoreAsync runs.
        var mails = BuildMails(myEmail, today);
        // The contact queries below read rows that this call is expected to create from the mail
        // addresses. If no contact matches the VIP address, the loop below changes nothing.
        await sync.StoreAsync(account, mails, ct);

        // VIP + wzmocnienie ważności relacji (importance_weight = 15).
        foreach (var c in await db.Contacts.Where(c => vip.Contains(c.Email)).ToListAsync(ct))
        {
            // These changes stay tracked in memory and are written by the final save, together
            // with the organization updates, events and incident.
            c.IsVip = true;
            c.ImportanceWeight = 15;
        }

        // Organizacja kontaktów.
        foreach (var c in await db.Contacts.ToListAsync(ct))
            c.Organization = c.Domain switch
            {
                "fortcyber.example.pl" => "FortCyber",
                "log-systems.example.com" => "LOG Plus",
                "nask.example.pl" => "NASK",
                _ => c.Organization,
            };

        // Kalendarz: 10 zdarzeń.
        db.Events.AddRange(
            Ev(today, null, true, "Start kontroli grantu „Cyberbezpieczny Rząd” (NASK)", EventKind.Kontrola, location: "mail NASK"),
            Ev(today.AddHours(10), today.AddHours(13), false, "ZENRORA – wspólne testy procesów ITSM i IAM oraz katalog spraw", EventKind.Spotkanie, true, location: "Organizator: K. Lis (LOG Plus)"),
            Ev(today.AddDays(1).AddHours(7.5), today.AddDays(1).AddHours(12), false, "Przegląd klimatyzacji (CLIMAG) w Urzędzie Statystycznym – dostęp na dach", EventKind.Kontrola, location: "ul. Przykładowa 1-3"),
            Ev(today.AddDays(1).AddHours(9), today.AddDays(1).AddHours(10), false, "KP – odprawa tygodniowa", EventKind.Spotkanie, true),
            Ev(today.AddDays(-2).AddHours(9), today.AddDays(-2).AddHours(10), false, "Zespół IT – status projektów", EventKind.Spotkanie, location: "sala 104"),
            Ev(today.AddDays(-1).AddHours(12), today.AddDays(-1).AddHours(13), false, "Odbiór dokumentacji powykonawczej", EventKind.Spotkanie),
            Ev(NextMonday(today).AddHours(10), NextMonday(today).AddHours(12), false, "Testy odbiorcze LOG Plus", EventKind.Spotkanie, true),
            Ev(today.AddDays(7).AddHours(12), today.AddDays(7).AddHours(13), false, "SZBI – spotkanie projektowe z FortCyber", EventKind.Spotkanie, true),
            Ev(today.AddDays(9).AddHours(9), today.AddDays(9).AddHours(14), false, "Szkolenie SZBI – grupa I", EventKind.Kontrola, location: "sala konferencyjna"),
            // Wydarzenie odwołane.
            Ev(today.AddDays(3).AddHours(14), today.AddDays(3).AddHours(15), false, "Spotkanie z dostawcą UPS (odwołane)", EventKind.Spotkanie, false, cancelled: true));

        // Jeden wykryty incydent (demo: seria nieudanych logowań VPN).
        db.Incidents.Add(new Incident
        {
            Title = "Seria nieudanych logowań do VPN (podejrzenie brute force)",
            Description = "Alert SIEM: 1 240 nieudanych logowań z 3 adresów IP w ciągu 40 minut. Konta zablokowane, trwa analiza.",
            DetectedAt = now.AddHours(-10),
            IsSignificant = true,
            Status = IncidentStatus.Wykryty,
        });

        // A single commit for the contact edits, events and incident. If it fails, the demo
        // account and mails already exist, and the seeder will not run again.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Returns the next Monday strictly after t, never t itself. Sunday (0) gives (1-0+7)%7 = 1
    /// day. Saturday (6) gives 2 days. Monday (1) gives 0, which is replaced by 7, so the result is
    /// the following Monday.
    /// </summary>
    static DateTime NextMonday(DateTime t) => t.AddDays((1 - (int)t.DayOfWeek + 7) % 7 == 0 ? 7 : (1 - (int)t.DayOfWeek + 7) % 7);

    /// <summary>
    /// Builds one demo calendar event. When teams is true, Location is replaced by fixed Teams text
    /// and a demo join URL is set. Organizer is still taken from the location argument. A location
    /// that starts with "Organizator" has its first 13 characters, "Organizator: ", cut off, so
    /// "Organizator: K. Lis (LOG Plus)" gives "K. Lis (LOG Plus)". DedupKey gets a new random GUID
    /// on each call, so no two seeded events share a key.
    /// </summary>
    static CalendarEvent Ev(DateTime start, DateTime? end, bool allDay, string title, EventKind kind,
        bool teams = false, string? location = null, bool cancelled = false) => new()
        {
            Source = EventSource.Kalendarz,
            Kind = kind,
            Title = title,
            StartAt = start,
            EndAt = end,
            AllDay = allDay,
            IsTeams = teams,
            JoinUrl = teams ? "https://teams.microsoft.com/l/meetup-join/demo" : null,
            Location = teams ? "Spotkanie w aplikacji Microsoft Teams" : location,
            Organizer = location?.StartsWith("Organizator") == true ? location[13..] : null,
            IsCancelled = cancelled,
            IsConfirmed = true,
            DedupKey = "demo:" + Guid.NewGuid().ToString("N"),
            UpdatedAt = DateTime.Now,
            IsOnline = teams,
        };

    /// <summary>
    /// Builds the demo messages in creation order, using local helpers. Mail appends each message
    /// to list and numbers it with the shared counter n. Times are given relative to t, which is
    /// midnight of the current day.
    /// </summary>
    static List<Core.Abstractions.RawMail> BuildMails(string me, DateTime t)
    {
        var list = new List<Core.Abstractions.RawMail>();
        // Incremented by Mail before each message is built. It makes SourceId, InternetMessageId
        // and the default ConversationId unique (demo-1, demo-2, …) and drives the clamping of
        // future times.
        int n = 0;

        // The user's own address from options. Mails sent "from Jan" therefore come from whatever
        // address the account uses.
        var jnowak = new Core.Abstractions.MailAddress(me, "Jan Nowak");
        var antosik = A("a.kowalczyk@urzad.example.gov.pl", "Adam Kowalczyk (Pełnomocnik ds. Cyberbezpieczeństwa)");
        var switek = A("k.lis@log-systems.example.com", "Karol Lis");
        var malinowski = A("p.sowa@urzad.example.gov.pl", "Paweł Sowa");
        var kasprzak = A("r.dudek@fortcyber.example.pl", "Rafał Dudek");
        var wojtas = A("l.bak@urzad.example.gov.pl", "Leszek Bąk");
        var nask = A("kontrole@nask.example.pl", "Zespół Kontroli NASK");

        // A short factory so the sender lists below stay compact.
        static Core.Abstractions.MailAddress A(string email, string name) => new(email, name);

        // The attachment size is the UTF-8 byte count, which for text with Polish letters is more
        // than the character count.
        static Core.Abstractions.RawAttachment Csv(string name, string content)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(content);
            return new(name, "text/csv", bytes.Length, bytes);
        }

        // Pojedyncza wiadomość demo — dopisywana do listy z kolejnym numerem.
        Core.Abstractions.RawMail Mail(Core.Abstractions.MailAddress from, Core.Abstractions.MailAddress[] to,
            string subject, string body, DateTime when,
            FolderKind folder = FolderKind.Odebrane, string? conv = null, string? inReplyTo = null,
            bool unsub = false, Core.Abstractions.MailAddress[]? cc = null,
            Core.Abstractions.RawAttachment[]? att = null, int importance = 1)
        {
            n++;
            // Offsets such as t.AddHours(20.4) can lie later than the current time of day. Such
            // times are moved into the past, to 60 minus n minutes ago. The third mail, for
            // example, becomes 57 minutes old, so later-built mails stay newer and no mail is
            // dated in the future.
            if (when > DateTime.Now) when = DateTime.Now.AddMinutes(-60 + n);
            // Sent mails are marked read and filed under the sent path. Every other mail is unread
            // in the inbox. SentAt and ReceivedAt are both the possibly clamped time. A null conv
            // gives the mail its own conversation.
            var msg = new Core.Abstractions.RawMail
            {
                SourceId = $"demo-{n}",
                InternetMessageId = $"<demo-{n}@example>",
                InReplyTo = inReplyTo,
                ConversationId = conv ?? $"demo-conv-{n}",
                ConversationTopic = subject,
                Folder = folder,
                FolderPath = folder == FolderKind.Wyslane ? "\\\\Demo\\Elementy wysłane" : "\\\\Demo\\Skrzynka odbiorcza",
                From = from,
                To = to,
                Cc = cc ?? Array.Empty<Core.Abstractions.MailAddress>(),
                Subject = subject,
                Body = body,
                SentAt = when,
                ReceivedAt = when,
                IsRead = folder == FolderKind.Wyslane,
                HasListUnsubscribe = unsub,
                Importance = importance,
                Attachments = att ?? Array.Empty<Core.Abstractions.RawAttachment>(),
            };
            list.Add(msg);
            return msg;
        }

        // ── nić SZBI: FortCyber → Jan (FW do pełnomocnika) → pełnomocnik → …
        var q = Mail(kasprzak, new[] { jnowak }, "SZBI K-PUW – lista pytań do uzupełnienia",
            "Dzień dobry,\n\nw załączeniu przesyłam listę pytań do uzupełnienia w ramach wdrożenia SZBI. " +
            "Prosimy o uzupełnienie statusów i odpowiedzi Urzędu oraz rozdzielenie pozycji na komórki.\n" +
            "Czy zakładkę RODO–IOD mamy przekazać bezpośrednio do IOD, czy wewnętrznie przez Pana?\n\n" +
            "Z poważaniem\nRafał Dudek\nFortCyber",
            t.AddDays(-2).AddHours(11), conv: "szbi", att: new[] {
                Csv("Lista_pytan_ZENRORA_v0.1.csv", "Lp;Obszar;Pytanie;Status\n1;Polityka BI;Czy polityka BI została zatwierdzona?;\n2;Ryzyko;Czy prowadzony jest rejestr ryzyk?;\n3;RODO–IOD;Czy IOD prowadzi rejestr czynności przetwarzania?;\n4;Kopie zapasowe;Czy testowane jest odtwarzanie kopii?;")
            }, importance: 1);

        // Joins the "szbi" conversation and points InReplyTo at the first mail's
        // InternetMessageId, forming a two-message thread with a reply.
        Mail(jnowak, new[] { kasprzak }, "RE: SZBI K-PUW – lista pytań do uzupełnienia",
            "Dzień dobry,\n\nproszę o przekazanie zakładki RODO–IOD bezpośrednio do E. Kamińskiego, z kopią do mnie. " +
            "Pozostałe pozycje rozdzielimy w zespole wdrożeniowym.\n\nZ poważaniem\nJan Nowak",
            t.AddHours(15.5), folder: FolderKind.Wyslane, conv: "szbi", inReplyTo: q.InternetMessageId);

        // The forward starts a separate conversation, "szbi-fw", and has no InReplyTo. Its result
        // is kept so the next mail can reply to it.
        var f1 = Mail(jnowak, new[] { antosik }, "FW: SZBI K-PUW – lista pytań do uzupełnienia",
            "Adamie,\n\nprzekazuję listę od FortCyber – proszę o uzupełnienie odpowiedzi w obszarze cyberbezpieczeństwa do piątku.\n\nJan",
            t.AddHours(14.7), folder: FolderKind.Wyslane, conv: "szbi-fw");

        // Replies inside "szbi-fw" to the forward. Its CSV attachment is a filled-in version of
        // the first mail's attachment.
        Mail(antosik, new[] { jnowak }, "Kopia Lista_pytan_ZENRORA_v0.1.xlsx – wstępnie uzupełniona lista pytań SZBI",
            "Cześć,\n\nw załączeniu kopia listy – co się udało, to powpisywałem, co myślę. " +
            "Proszę o weryfikację i uzupełnienie pozostałych pozycji przez komórki.\n\nAdam",
            t.AddHours(20.4), conv: "szbi-fw", inReplyTo: f1.InternetMessageId, att: new[] {
                Csv("Kopia_Lista_pytan_ZENRORA_v0.1.csv", "Lp;Obszar;Pytanie;Status\n1;Polityka BI;Czy polityka BI została zatwierdzona?;TAK – zarządzenie 12/2025\n2;Ryzyko;Czy prowadzony jest rejestr ryzyk?;częściowo\n3;RODO–IOD;;do IOD\n4;Kopie zapasowe;Czy testowane jest odtwarzanie kopii?;nie wiem")
            });

        // ── nić LOG Plus
        Mail(switek, new[] { jnowak }, "Podsumowanie spotkania 08.10 – Katalog spraw i ServiceDesk",
            "Dzień dobry,\n\ndziękujemy za dzisiejsze spotkanie. W Katalogu spraw dodaliśmy nową sprawę „Problem z siecią i Internetem” " +
            "oraz „Reset hasła” w grupie „Dostępy i hasła”.\nProsimy o samodzielne przejście przez Katalog spraw i przeklikanie procesów " +
            "przed poniedziałkowym spotkaniem ze scenariuszami testowymi.\nW poniedziałek zrobimy test procesów ITSM i IAM.\n\nPozdrawiam\nKarol Lis\nLOG Plus",
            t.AddHours(16.1));

        // ── Szkolenie SZBI (priorytet wysoki)
        Mail(malinowski, new[] { jnowak }, "RE: Szkolenie SZBI 03.11 – przygotować pismo pod podpis DG",
            $"Akceptuję podział grup. Proszę o przygotowanie pisma pod podpis Dyrektora Generalnego do {t.AddDays(6):dd.MM}. " +
            "Obecność na szkoleniu obowiązkowa.\n\nP. Sowa",
            t.AddHours(9.2), importance: 2);

        // ── Plan ewakuacji + odpowiedź Jana
        Mail(malinowski, new[] { jnowak }, "Plan ewakuacji do RMP – dane",
            $"Proszę o przekazanie danych do planu ewakuacji do RMP do dnia {t.AddDays(1):dd.MM}: osoby (ok. 20%, z informacją o przydziałach mobilizacyjnych/WOT/OSP), sprzęt do przeniesienia, akta (m3).",
            t.AddDays(-6).AddHours(16.1));
        // Only a "RE:" subject links this to the previous mail. With no conv or inReplyTo, it gets
        // its own demo-conv-n conversation.
        Mail(jnowak, new[] { malinowski }, "RE: Plan ewakuacji do RMP – dane",
            "Dzień dobry,\n\nprzygotuję zestawienie sprzętu do przeniesienia do poniedziałku, dane osobowe prześlę osobno.\n\nZ poważaniem\nJan Nowak",
            t.AddDays(-2).AddHours(10), folder: FolderKind.Wyslane);

        // ── Przegląd klimatyzacji
        Mail(jnowak, new[] { wojtas }, "Przegląd klimatyzacji w Urzędzie Statystycznym",
            $"Dzień dobry,\n\nproszę o udział w przeglądzie klimatyzacji w dniu {t.AddDays(1):dd.MM} w godz. 7:30–12:00 oraz udostępnienie wejścia na dach. Proszę o potwierdzenie.\n\nJan Nowak",
            t.AddDays(-1).AddHours(9), folder: FolderKind.Wyslane);

        // ── Kontrola NASK (Cyberbezpieczny Rząd)
        Mail(jnowak, new[] { nask }, "Kontrola grantu Cyberbezpieczny Rząd – harmonogram",
            "Dzień dobry,\n\nuprzejmie proszę o przesłanie harmonogramu kontroli oraz listy dokumentów, które mamy przygotować.\n\nZ poważaniem\nJan Nowak",
            t.AddDays(-10).AddHours(12), folder: FolderKind.Wyslane);

        // ── Zakupy — licencje Adobe/Abbyy
        Mail(A("licencje@urzad.example.gov.pl", "Sekcja Zakupów"), new[] { jnowak },
            $"Termin odpowiedzi: licencje Adobe Acrobat Pro i Abbyy PDF Transformer+ (WBZK, CPR, WO)",
            $"Dzień dobry,\n\nproszę o informację do dziś, ile licencji Adobe Acrobat Pro i Abbyy PDF Transformer+ potrzebuje Wydział Organizacyjny.\n\nSekcja Zakupów",
            t.AddDays(-1).AddHours(8));

        // ── EZD RP (sygnatura sprawy w treści)
        Mail(A("ezd@urzad.example.gov.pl", "EZD RP"), new[] { jnowak },
            "Powiadomienie o nowym zadaniu dla odbiorcy",
            "ZEWNĘTRZNY E-MAIL. Masz nowe zadanie „Udostępnienie” od P. Sowy w sprawie WO.V.272.4.46.2026. Proszę o sprawdzenie zadania w EZD RP.",
            t.AddHours(18.4));

        // ── NASK (informacyjny)
        Mail(A("ezd-rp@nask.example.pl", "J. Kubiak (NASK, EZD RP)"), new[] { jnowak },
            "EZD RP #19309 – błąd w podteczkach naprawiony w wersji 26.308.2",
            "Informujemy, że zgłoszony błąd w podteczkach został naprawiony w wersji 26.308.2. Zgłoszenie zostaje zamknięte.",
            t.AddHours(12));

        // ── Informacje / powiadomienia
        Mail(A("i.mazur@urzad.example.gov.pl", "Igor Mazur"), new[] { jnowak },
            $"Wyłączenie prądu w budynku C – sob. {t.AddDays(9):dd.MM}",
            $"Informuję, że w sobotę {t.AddDays(9):dd.MM} nastąpi wyłączenie prądu w budynku C w związku z przebudową rozdzielni. Możliwe zmiany terminu – poinformuję odrębnym mailem.",
            t.AddHours(11));
        // Carries an attachment and quotes the same EZD signature as the UPS case. Like most mails
        // here, it has the default importance of 1.
        Mail(A("e.sikora@urzad.example.gov.pl", "Ewa Sikora"), new[] { jnowak },
            "FW: Zapytanie ofertowe – zasilacz UPS, WO.V.272.4.46.2026 (oferty do 15.10, 12:00)",
            "Do wiadomości – dokumenty postępowania do wykorzystania przy ewentualnych pytaniach wykonawców.",
            t.AddHours(13), att: new[] {
                Csv("OPZ_UPS.csv", "Parametr;Wartość\nMoc;10 kVA\nCzas podtrzymania;15 min\nMontaż;rack 19\"")
            });

        // ── Ostrzeżenia, phishing i newsletter
        Mail(A("ostrzezenia@cert.example.pl", "CERT – ostrzeżenia"), new[] { jnowak },
            "Ostrzeżenie: kampania phishingowa podszywająca się pod ePUAP",
            "Obserwujemy kampanię phishingową podszywającą się pod ePUAP. Wiadomości zawierają link do fałszywej strony logowania. Zalecamy ostrzeżenie pracowników i blokadę domen z załączonej listy.",
            t.AddHours(7.5), importance: 2);
        // Comes from a lookalike external domain, with no unsubscribe flag and default importance.
        // Only the text marks it as suspicious.
        Mail(A("security@micros0ft-support.example.net", "Microsoft 365 Security"), new[] { jnowak },
            "Twoje hasło wygasa dzisiaj – wymagana weryfikacja konta",
            "Twoje hasło wygasa. Kliknij link i zaloguj się w ciągu 24 godzin, aby potwierdzić dane – inaczej nastąpi blokada konta.",
            t.AddHours(6));
        // The only mail with unsub set, so the only one with HasListUnsubscribe true.
        Mail(A("newsletter@dagma.example.pl", "DAGMA (newsletter)"), new[] { jnowak },
            "Newsletter: szkolenia IT, promocja IT Week Deals",
            "Zapisz się na webinar! Promocja tylko do 12.10. Aby zrezygnować z subskrypcji, kliknij tutaj.",
            t.AddHours(9), unsub: true);

        // ── Dodatkowa komunikacja wewnętrzna
        Mail(A("o.baran@urzad.example.gov.pl", "Olaf Baran"), new[] { jnowak },
            "RE: Logowanie do nowej aplikacji PDF Konwerter – podziękowanie",
            "Dziękuję za informację, wszystko działa.",
            t.AddDays(-1).AddHours(15));

        // There are 19 messages, in the order they were built. Their SourceIds run from demo-1 to
        // demo-19.
        return list;
    }
}
