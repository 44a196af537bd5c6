/*
 * Seeds a one-time demonstration data set and makes the seeded mail look recently received.
 * SeedAsync first returns if a showcase account exists. Otherwise it adds the account, a setting
 * and five cases and saves them, then passes the mails from BuildMails to the sync service's
 * StoreAsync. It then tags the contacts present at that point with organizations and one VIP flag,
 * and adds calendar events before a second save. Every date comes from the current day, moved off
 * weekends by the date helpers. Inside BuildMails, a local Add function shares a counter that
 * numbers the mails and pulls future timestamps into the past.
 */
using AiWorker.Core.Abstractions;
using AiWorker.Core.Domain;
using AiWorker.Core.Options;
using AiWorker.Infrastructure.Data;
using AiWorker.Infrastructure.Mail;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace AiWorker.Infrastructure.Demo;

/// <summary>
/// Wypełnia bazę spójnymi danymi w pełni zmyślonej firmy (branża: komponenty komputerowe)
/// na potrzeby prezentacji aplikacji. Firma, osoby, domeny, kwoty, numery zamówień i wątki są
/// fikcyjne; kontakty używają wyłącznie domen zarezerwowanych na dokumentację (example).
/// Moja skrzynka pochodzi z Me:Emails (pierwszy adres użytkownika), więc seeder działa na dowolnym koncie.
/// Dane są "od teraz": korespondencja i spotkania są liczone względem bieżącej daty.
/// Seed wykonuje się tylko raz – gdy w bazie nie ma jeszcze konta demonstracyjnego.
/// </summary>
public sealed class ShowcaseDataSeeder
{
    /// <summary>
    /// Both saves in SeedAsync go through this one context, so the account, cases and events share
    /// its change tracking.
    /// </summary>
    private readonly AiWorkerDbContext db;
    private readonly MailSyncService sync;
    private readonly IOptions<AiWorkerOptions> options;
    /// <summary>
    /// Internal domain, used both to build the internal sender addresses and as the constant
    /// pattern that maps those contacts to the home organization.
    /// </summary>
    private const string Dom = "nordtech.example.com";

    public ShowcaseDataSeeder(AiWorkerDbContext db, MailSyncService sync, IOptions<AiWorkerOptions> options)
    {
        this.db = db;
        this.sync = sync;
        this.options = options;
    }

    /// <summary>
    /// Every step below depends on the account saved first: StoreAsync receives that tracked
    /// entity, and the contact pass only sees the contacts that exist once the mails are stored.
    /// </summary>
    public async Task SeedAsync(CancellationToken ct)
    {
        // The existence of any Showcase account is the only guard, so a second call seeds nothing,
        // even if other seeded rows were removed.
        if (await db.Accounts.AnyAsync(a => a.SourceType == MailSourceType.Showcase, ct)) return;
        // The first configured address becomes the mailbox owner, so replies and Sent items appear
        // as the real user's. The fallback applies only when the list is empty.
        var myEmail = options.Value.Me.Emails.FirstOrDefault() ?? "k.zielinska@" + Dom;
        // LastSyncAt is set to now so the account does not look like it was never synchronised.
        db.Accounts.Add(new MailAccount { Name = "Nordtech – skrzynka służbowa", Address = myEmail, SourceType = MailSourceType.Showcase, Enabled = true, LastSyncAt = DateTime.Now });
        // The key is stored as written, with the string value "0".
        db.Settings.Add(new AppSetting { Key = "features.nis2", Value = "0", UpdatedAt = DateTime.Now });
        var now = DateTime.Now;
        // W weekend korespondencja pochodzi z ostatniego dnia roboczego,
        // a kalendarz startuje od najbliższego poniedziałku.
        var weekend = DateTime.Today.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
        // Example: on Saturday or Sunday, LastWorkday steps back to Friday and NextMonday steps
        // forward to the next Monday. Mail is dated around that Friday, and the calendar starts on
        // that Monday.
        var today = weekend ? LastWorkday(DateTime.Today) : DateTime.Today;
        var next = weekend ? NextMonday(DateTime.Today) : DateTime.Today;
        // Case creation dates lie between 8 and 45 days before the mail reference day, and all
        // cases get the same last-activity time.
        db.Cases.AddRange(
            new Case { Name = "Linia NT-500", Keywords = "NT-500, plan produkcji, obudowy, SSD", Description = "Uruchomienie produkcji laptopów biznesowych NT-500.", Color = "#1f5f8b", IsPinned = true, CreatedAt = today.AddDays(-45), LastActivityAt = now },
            new Case { Name = "Dostawy pamięci DDR5", Keywords = "DDR5, MemoryWorks, PO-7781", Description = "Zamówienia modułów pamięci u MemoryWorks.", Color = "#b5651d", CreatedAt = today.AddDays(-30), LastActivityAt = now },
            new Case { Name = "Zamówienie Kraków Retail", Keywords = "Kraków Retail, ZK-2026-412", Color = "#2e7d4f", CreatedAt = today.AddDays(-12), LastActivityAt = now },
            new Case { Name = "Audyt ISO 9001", Keywords = "ISO 9001, audyt, CertPol", Color = "#a8323e", CreatedAt = today.AddDays(-20), LastActivityAt = now },
            new Case { Name = "Reklamacje matryc", Keywords = "RMA-2291, PanelTech, matryce", Color = "#7b3fa0", CreatedAt = today.AddDays(-8), LastActivityAt = now }
        );
        // The account must be persisted before StoreAsync is given it. It is read back from the
        // Local cache, so no extra query is made.
        await db.SaveChangesAsync(ct);

        // First throws if no Showcase account is tracked, but the Add above guarantees one exists.
        await sync.StoreAsync(db.Accounts.Local.First(a => a.SourceType == MailSourceType.Showcase), BuildMails(myEmail, today), ct);

        // Organizacje w kontaktach (domeny fikcyjne) + oznaczenie jednego VIP-a.
        foreach (var contact in await db.Contacts.ToListAsync(ct))
        {
            // Only this one internal address becomes VIP, and its importance weight is raised to
            // 15.
            if (contact.Email == "p.majewski@" + Dom) { contact.IsVip = true; contact.ImportanceWeight = 15; }
            // Domains not listed fall to the default arm, which keeps whatever organization the
            // contact already had.
            contact.Organization = contact.Domain switch
            {
                "memoryworks.example.com" => "MemoryWorks",
                "paneltech.example.com" => "PanelTech Displays",
                "krakow-retail.example.pl" => "Kraków Retail",
                "logitrans.example.pl" => "LogiTrans",
                "certpol.example.pl" => "CertPol",
                Dom => "Nordtech Computers",
                _ => contact.Organization
            };
        }

        // Kalendarz: najbliższe dni, kolejny poniedziałek, kilka dni wstecz,
        // jedno wydarzenie całodniowe i jedno odwołane.
        var nextMonday = NextMonday(next);
        // From here today holds the calendar base, not the mail base. On a weekend it becomes
        // Monday, so the events below start there.
        today = next;
        // Offsets go from four days back to ten days ahead. Example: run on a Wednesday, the 1:1
        // falls on Saturday (-4) and the all-day reminder on the Saturday ten days later. The last
        // event uses the cancelled flag.
        db.Events.AddRange(
            Ev(today.AddHours(10), today.AddHours(11), false, "Przegląd gotowości produkcji NT-500", EventKind.Meeting, true, "Organizator: P. Majewski"),
            Ev(today.AddHours(14), today.AddHours(14.5), false, "Komitet zakupowy – zatwierdzenie zamówień", EventKind.Meeting, false, "sala Kraków, 2 piętro"),
            Ev(today.AddDays(1).AddHours(9), today.AddDays(1).AddHours(9.5), false, "Daily – łańcuch dostaw", EventKind.Meeting, true, null),
            Ev(today.AddDays(1).AddHours(13), today.AddDays(1).AddHours(14), false, "Premiera NT Gaming X – przegląd materiałów", EventKind.Meeting, true, null),
            Ev(today.AddDays(-3).AddHours(11), today.AddDays(-3).AddHours(12), false, "Ocena dostawców Q3", EventKind.Meeting, false, "sala Gdańsk"),
            Ev(today.AddDays(-4).AddHours(15), today.AddDays(-4).AddHours(16), false, "1:1 z Dyrektorem Operacyjnym", EventKind.Meeting, false, null),
            Ev(nextMonday.AddHours(10), nextMonday.AddHours(11.5), false, "MemoryWorks – negocjacje kontraktu Q1", EventKind.Meeting, true, null),
            Ev(today.AddDays(3).AddHours(8), today.AddDays(3).AddHours(9), false, "Wizyta w magazynie – inwentaryzacja SSD", EventKind.Reminder, false, "Magazyn B, Wieliczka"),
            Ev(today.AddDays(10), null, true, "Audyt nadzoru ISO 9001 (CertPol)", EventKind.Reminder, false, null),
            Ev(today.AddDays(2).AddHours(12), today.AddDays(2).AddHours(13), false, "Przegląd jakości dostawców (odwołane)", EventKind.Meeting, false, null, cancelled: true));
        // The second save persists the contact changes and the events together.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Returns a strictly later Monday: a zero distance becomes 7. Example: Wednesday gives (1 - 3
    /// + 7) % 7 = 4 days ahead; Monday gives 7.
    /// </summary>
    private static DateTime NextMonday(DateTime t) { var d = ((int)DayOfWeek.Monday - (int)t.DayOfWeek + 7) % 7; return t.AddDays(d == 0 ? 7 : d); }
    /// <summary>
    /// Always moves at least one day back. Example: Sunday goes to Saturday, which is skipped, then
    /// to Friday. Monday goes back to the previous Friday.
    /// </summary>
    private static DateTime LastWorkday(DateTime t) { do t = t.AddDays(-1); while (t.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday); return t; }
    /// <summary>
    /// Same arithmetic as NextMonday for any weekday. When t already falls on that day, the result
    /// is the same day a week later.
    /// </summary>
    private static DateTime NextDay(DateTime t, DayOfWeek day) { var d = ((int)day - (int)t.DayOfWeek + 7) % 7; return t.AddDays(d == 0 ? 7 : d); }

    /// <summary>
    /// Online events get the fixed join link, and the location passed in is replaced with the
    /// online meeting text. The organizer is still read from the original location argument: when
    /// that starts with "Organizator", the first 13 characters (the label, colon and space) are
    /// dropped. Every event gets a new GUID-based dedup key, so identical titles never collide.
    /// </summary>
    private static CalendarEvent Ev(DateTime start, DateTime? end, bool allDay, string title, EventKind kind, bool teams, string? location, bool cancelled = false) =>
        new()
        {
            Source = EventSource.Manual, Kind = kind, Title = title, StartAt = start, EndAt = end, AllDay = allDay,
            IsTeams = teams, IsOnline = teams, JoinUrl = teams ? "https://teams.microsoft.com/l/meetup-join/demo" : null,
            Location = teams ? "Spotkanie w aplikacji Microsoft Teams" : location,
            Organizer = location?.StartsWith("Organizator") == true ? location[13..] : null, IsCancelled = cancelled,
            IsConfirmed = true, DedupKey = "showcase:" + Guid.NewGuid().ToString("N"), UpdatedAt = DateTime.Now
        };

    /// <summary>
    /// t is the mail reference day, a workday. The order of Add calls matters: it fixes the
    /// numbering and lets a reply find the mail it answers.
    /// </summary>
    private static List<RawMail> BuildMails(string me, DateTime t)
    {
        var list = new List<RawMail>();
        // Captured by Add, which increments it before use, so ids run from showcase-1 upward.
        int n = 0;

        MailAddress A(string email, string name) => new(email, name);
        // Size is the UTF-8 byte count of content, not the character count; with Polish letters
        // the two differ.
        RawAttachment Csv(string name, string content)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(content);
            return new(name, "text/csv", bytes.Length, bytes);
        }

        var mineAddr = new MailAddress(me, "Katarzyna Zielińska");
        var pawel = A("p.majewski@" + Dom, "Paweł Majewski (Dyrektor Operacyjny)");
        var tomek = A("t.bielecki@" + Dom, "Tomasz Bielecki");
        var ewa = A("e.nowicka@" + Dom, "Ewa Nowicka (Dział Jakości)");
        var kamil = A("k.dabrowski@" + Dom, "Kamil Dąbrowski");
        var agnieszka = A("agnieszka.lis@memoryworks.example.com", "Agnieszka Lis");
        var marta = A("m.szymanska@krakow-retail.example.pl", "Marta Szymańska");
        var rma = A("rma@paneltech.example.com", "PanelTech Displays – RMA");
        var logitrans = A("awizacje@logitrans.example.pl", "LogiTrans – awizacje");
        // NextDay is strictly after t, so when t is itself a Thursday the deadline in the mail
        // text is the following week's Thursday.
        var thu = NextDay(t, DayOfWeek.Thursday);
        var fri = NextDay(t, DayOfWeek.Friday);

        // --- Wątek 1: opóźnienie dostawy DDR5 (MemoryWorks, z odpowiedzią z mojej skrzynki) ---
        var w1 = Add(agnieszka, new[] { mineAddr }, "Opóźnienie dostawy DDR5 32 GB – partia PO-7781",
            $"Dzień dobry,\n\nz powodu przestoju u producenta chipów partia PO-7781 (4 000 modułów DDR5 32 GB) zostanie wysłana z 5-dniowym opóźnieniem.\n" +
            $"Możemy podzielić dostawę: 1 500 szt. wyślemy jeszcze w tym tygodniu, resztę po {t.AddDays(8):dd.MM}. Prosimy o decyzję do czwartku ({thu:dd.MM}).\n\n" +
            "Pozdrawiam\nAgnieszka Lis\nKey Account Manager, MemoryWorks",
            t.AddDays(-1).AddHours(10.2), conv: "ddr5", att: new[] { Csv("Harmonogram_PO-7781.csv", "Partia;Ilość;Wysyłka\nA;1500;w tym tygodniu\nB;2500;+8 dni") });
        // Threading uses the same conversation key "ddr5" and the first mail's InternetMessageId
        // as InReplyTo. The sender is the user's own address, stored in the Sent folder.
        Add(mineAddr, new[] { agnieszka }, "RE: Opóźnienie dostawy DDR5 32 GB – partia PO-7781",
            "Pani Agnieszko,\n\ndziękuję za informację. Potwierdzę podział dostawy do czwartku, po konsultacji z planowaniem produkcji.\n\nPozdrawiam\nKatarzyna Zielińska",
            t.AddDays(-1).AddHours(12), FolderKind.Sent, "ddr5", w1.InternetMessageId);

        // --- Wątek 2: wymaganie od dyrektora (ważne służbowo) ---
        Add(pawel, new[] { mineAddr }, $"NT-500 – raport stanu komponentów na zarząd",
            $"Kasiu,\n\nna posiedzenie zarządu potrzebuję raportu stanu komponentów dla linii NT-500: pamięci, SSD, matryce i obudowy – stany, zagrożenia i plan na 4 tygodnie. " +
            $"Proszę o wersję do akceptacji do piątku ({fri:dd.MM}) do 12:00.\n\nPaweł",
            t.AddHours(8.4), importance: 2);
        // No conversation key is given here, so Add assigns a unique one and this Sent item forms
        // its own thread.
        Add(mineAddr, new[] { pawel }, "RE: Budżet zakupowy Q4", "Pawle,\n\nzaktualizowany budżet zakupowy Q4 z uwzględnieniem nowych cen pamięci prześlę do poniedziałku.\n\nKasia", t.AddDays(-3).AddHours(16), FolderKind.Sent);

        // --- Wątek 3: kolega z działu – zarządzanie zadaniami ---
        var w3 = Add(tomek, new[] { mineAddr }, "Plan produkcji NT-500 na tydzień 43 – brakujące SSD 1 TB",
            "Cześć,\n\nw planie na tydzień 43 brakuje nam 1 800 dysków SSD 1 TB. Ile sztuk jesteś w stanie zabezpieczyć do środy? Bez tego przesuniemy montaż 600 laptopów na kolejny tydzień.\n\nTomek\nPlanowanie produkcji", t.AddHours(9.1), conv: "ssd");
        Add(mineAddr, new[] { tomek }, "RE: Plan produkcji NT-500 na tydzień 43 – brakujące SSD 1 TB", "Tomku,\n\nprześlij proszę zestawienie zużycia SSD z ostatnich 4 tygodni do jutra – na tej podstawie złożę zamówienie awaryjne.\n\nKasia", t.AddHours(9.6), FolderKind.Sent, "ssd", w3.InternetMessageId);

        // --- Wątek 4: odbiorca detaliczny z przypomnieniem ---
        var w4 = Add(marta, new[] { mineAddr }, "Zamówienie ZK-2026-412 – 1 200 szt. NT-500, termin dostawy",
            $"Dzień dobry,\n\nprosimy o potwierdzenie terminu dostawy 1 200 laptopów NT-500 (zamówienie ZK-2026-412). Kampania w naszych sklepach startuje {t.AddDays(16):dd.MM}, " +
            "więc towar musi być w magazynie centralnym najpóźniej tydzień wcześniej.\n\nZ poważaniem\nMarta Szymańska\nKraków Retail", t.AddDays(-4).AddHours(11), conv: "zk412");
        // The reminder shares the "zk412" thread with the order mail from four days earlier. It
        // arrives in the Inbox while still replying to that mail.
        Add(marta, new[] { mineAddr }, "RE: Zamówienie ZK-2026-412 – 1 200 szt. NT-500, termin dostawy", "Dzień dobry,\n\nuprzejmie przypominam o potwierdzeniu terminu dostawy – potrzebujemy go do planu kampanii.\n\nMarta Szymańska", t.AddHours(8), FolderKind.Inbox, "zk412", w4.InternetMessageId);

        // --- Wątek 5: reklamacja partii wadliwych matryc ---
        Add(rma, new[] { mineAddr }, "Reklamacja RMA-2291 – matryce 15,6\" z martwymi pikselami",
            "Dzień dobry,\n\nw celu rozpatrzenia reklamacji RMA-2291 prosimy o przesłanie numerów seryjnych reklamowanych matryc, zdjęć wad oraz numeru dokumentu dostawy. Bez tych danych nie możemy wystawić etykiety zwrotnej.\n\nDział RMA\nPanelTech Displays",
            t.AddDays(-1).AddHours(14));

        // --- Wątek 6: jakość – dokument do przygotowania przed audytem ---
        Add(ewa, new[] { mineAddr }, "Audyt ISO 9001 – dokumenty działu zakupów",
            $"Dzień dobry,\n\nw związku z audytem nadzoru ISO 9001 ({t.AddDays(10):dd.MM}) proszę o przygotowanie do {t.AddDays(6):dd.MM}: procedury oceny dostawców, " +
            "listy dostawców kwalifikowanych oraz raportów z reklamacji za ostatnie 12 miesięcy.\n\nEwa Nowicka\nDział Jakości", t.AddDays(-2).AddHours(9.5));
        Add(A("audyty@certpol.example.pl", "CertPol – audyty"), new[] { mineAddr }, "Potwierdzenie terminu audytu nadzoru ISO 9001",
            $"Potwierdzamy termin audytu nadzoru w Nordtech Computers S.A.: {t.AddDays(10):dd.MM}, godz. 9:00, otwarcie w sali konferencyjnej. Plan audytu w załączeniu.", t.AddDays(-2).AddHours(13));

        // --- Wątki 7–9: faktura, awizacja, zapytanie ofertowe ---
        Add(kamil, new[] { mineAddr }, "Faktura MemoryWorks FV/2026/10/118 – rozbieżność ilości",
            "Cześć,\n\nna fakturze FV/2026/10/118 jest 2 000 modułów, a na przyjęciu magazynowym 1 960. Potwierdź proszę, którą ilość księgujemy – faktura czeka na akceptację.\n\nKamil\nDział Finansów", t.AddHours(11.3));
        // The delivery slot in the subject and the body uses the same Thursday as the first
        // thread's decision deadline.
        Add(logitrans, new[] { mineAddr }, $"Awizacja dostawy obudów NT-500 – rampa 3, {thu:dd.MM} 10:00", $"Awizujemy dostawę 2 400 obudów aluminiowych NT-500: {thu:dd.MM}, godz. 10:00, rampa nr 3. Kierowca: tel. 600 000 000.", t.AddHours(7.7));
        Add(mineAddr, new[] { A("oferty@logitrans.example.pl", "LogiTrans – oferty") }, "Zapytanie: transport ekspresowy SSD z Rotterdamu",
            "Dzień dobry,\n\nproszę o wycenę transportu ekspresowego 3 palet dysków SSD z Rotterdamu do Wieliczki, z dostawą w ciągu 48 godzin.\n\nKatarzyna Zielińska", t.AddDays(-6).AddHours(10), FolderKind.Sent);

        // --- Szum: komunikaty wewnętrzne, phishing, newsletter ---
        Add(A("helpdesk@" + Dom, "IT Helpdesk"), new[] { mineAddr }, "Planowana przerwa w systemie ERP – sobota 02:00–06:00", "W najbliższą sobotę w godz. 02:00–06:00 system ERP będzie niedostępny z powodu aktualizacji. Zamówienia złożone w tym czasie zostaną przetworzone po przerwie.", t.AddHours(12.5));
        Add(A("marketing@" + Dom, "Dział Marketingu"), new[] { mineAddr }, "Premiera NT Gaming X – materiały do przeglądu", "W załączeniu karta produktu i zdjęcia NT Gaming X. Uwagi do specyfikacji komponentów prosimy zgłaszać przed jutrzejszym spotkaniem przeglądowym.", t.AddHours(13.2));
        Add(A("powiadomienia@dhl-dostawa.example.net", "DHL Express"), new[] { mineAddr }, "Twoja przesyłka czeka – wymagana dopłata 2,99 zł", "Twoja przesyłka została wstrzymana. Kliknij link i opłać 2,99 zł w ciągu 24 godzin, inaczej paczka wróci do nadawcy. Podaj dane karty płatniczej.", t.AddHours(6.5));
        // This is the only mail passed unsub: true, so it is the only one with HasListUnsubscribe
        // set.
        Add(A("newsletter@techsupply.example.com", "Tech Supply Weekly"), new[] { mineAddr }, "Ceny pamięci i SSD w IV kwartale – przegląd rynku", "Najnowszy przegląd cen komponentów. Webinar w czwartek! Aby zrezygnować z subskrypcji, kliknij tutaj.", t.AddHours(7), unsub: true);
        Add(A("hr@" + Dom, "Dział Kadr"), new[] { mineAddr }, "Przypomnienie: szkolenie BHP online do końca miesiąca", "Przypominamy o okresowym szkoleniu BHP online – link w portalu pracownika. Szkolenie zajmuje ok. 40 minut.", t.AddDays(-1).AddHours(9));

        // Add is a local function declared after this return. Its calls above all run before the
        // list is returned.
        return list;

        // Defaults give an Inbox mail in its own conversation, without a reply link, attachments
        // or unsubscribe flag, at importance 1.
        RawMail Add(MailAddress from, MailAddress[] to, string subject, string body, DateTime when, FolderKind folder = FolderKind.Inbox, string? conv = null, string? inReplyTo = null, bool unsub = false, RawAttachment[]? att = null, int importance = 1)
        {
            n++;
            // Example: run at 09:00, the mail at t + 11.3 h is in the future. It is the twelfth
            // call, so it becomes now − 60 + 12 = 08:12. Later calls get later minutes, so call
            // order is kept.
            if (when > DateTime.Now) when = DateTime.Now.AddMinutes(-60 + n); // mapuje daty przyszłe na przeszłe
            // A reply moved so stays after the mail it answers, halfway between it and now.
            var answered = list.Find(x => inReplyTo != null && x.InternetMessageId == inReplyTo);
            if (answered != null && when <= answered.SentAt) when = answered.SentAt + (DateTime.Now - answered.SentAt) / 2;
            // Sent and received times are equal, and only Sent items start as read. The folder
            // path follows the folder.
            var m = new RawMail
            {
                SourceId = $"showcase-{n}", InternetMessageId = $"<showcase-{n}@nordtech.example>", InReplyTo = inReplyTo,
                ConversationId = conv ?? $"showcase-conv-{n}", ConversationTopic = subject,
                Folder = folder, FolderPath = folder == FolderKind.Sent ? "\\\\Nordtech\\Elementy wysłane" : "\\\\Nordtech\\Skrzynka odbiorcza",
                From = from, To = to, Subject = subject, Body = body, SentAt = when, ReceivedAt = when,
                IsRead = folder == FolderKind.Sent, HasListUnsubscribe = unsub, Importance = importance,
                Attachments = att ?? Array.Empty<RawAttachment>()
            };
            // Adding before returning is what lets a later reply's Find see this mail.
            list.Add(m);
            return m;
        }
    }
}
