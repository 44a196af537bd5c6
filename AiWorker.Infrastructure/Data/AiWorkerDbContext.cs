/*
 * Maps every entity set to an explicit snake_case table and declares the foreign keys and lookup
 * indexes between mail, threads, cases, work items, calendar events, chunks and chat. Most
 * optional links use SetNull, so deleting a parent such as a case, contact or message clears the
 * reference in dependent rows instead of deleting them. A few relationships set no delete
 * behaviour and keep EF Core's convention, which follows from whether the foreign key is nullable.
 * All indexes are declared without IsUnique, so they speed up lookups but do not enforce
 * uniqueness.
 */
using AiWorker.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace AiWorker.Infrastructure.Data;

/// <summary>Kontekst bazy danych aplikacji (SQLite lub PostgreSQL). Schemat tworzy
/// <see cref="DatabaseInitializer"/> przez EnsureCreated — bez migracji EF.</summary>
/// <remarks>Tabele mają nazwy snake_case (surowy SQL inicjalizatora używa m.in. contacts,
/// mail_messages, mail_accounts, calendar_events, work_items i audit_log); kolumny zachowują nazwy
/// właściwości C#.</remarks>
public class AiWorkerDbContext(DbContextOptions<AiWorkerDbContext> options) : DbContext(options)
{
    /// <summary>
    /// EF Core assigns these DbSet properties when the context is constructed; the null!
    /// initializer only silences nullable warnings. Property names such as Events or Chunks differ
    /// from table names, which come only from ToTable below.
    /// </summary>
    public DbSet<MailAccount> Accounts { get; set; } = null!;
    public DbSet<MailThread> Threads { get; set; } = null!;
    public DbSet<MailMessage> Messages { get; set; } = null!;
    public DbSet<Contact> Contacts { get; set; } = null!;
    public DbSet<MessageRecipient> Recipients { get; set; } = null!;
    public DbSet<Attachment> Attachments { get; set; } = null!;
    public DbSet<MessageAnalysis> Analyses { get; set; } = null!;
    public DbSet<Case> Cases { get; set; } = null!;
    public DbSet<WorkItem> WorkItems { get; set; } = null!;
    public DbSet<Clarification> Clarifications { get; set; } = null!;
    public DbSet<CalendarEvent> Events { get; set; } = null!;
    public DbSet<DocumentChunk> Chunks { get; set; } = null!;
    public DbSet<SyncState> SyncStates { get; set; } = null!;
    public DbSet<UserRule> Rules { get; set; } = null!;
    public DbSet<Note> Notes { get; set; } = null!;
    public DbSet<Incident> Incidents { get; set; } = null!;
    public DbSet<Notification> Notifications { get; set; } = null!;
    public DbSet<ChatSession> ChatSessions { get; set; } = null!;
    public DbSet<ChatMessage> ChatMessages { get; set; } = null!;
    public DbSet<KeywordRule> KeywordRules { get; set; } = null!;
    public DbSet<AppSetting> Settings { get; set; } = null!;
    public DbSet<AppUser> Users { get; set; } = null!;
    public DbSet<AuditLog> AuditLogs { get; set; } = null!;

    /// <summary>
    /// Each of the 23 entity types gets a ToTable call here. Because the initializer's raw SQL
    /// refers to these names, renaming a table here requires the same change in that SQL.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<MailAccount>().ToTable("mail_accounts");
        b.Entity<MailThread>(e =>
        {
            e.ToTable("mail_threads");
            // Deleting a case keeps its threads and sets their CaseId to null.
            e.HasOne(t => t.Case).WithMany(c => c.Threads).HasForeignKey(t => t.CaseId).OnDelete(DeleteBehavior.SetNull);
            // Non-unique index for finding a thread by its conversation key.
            e.HasIndex(t => t.ConversationKey);
        });
        b.Entity<MailMessage>(e =>
        {
            e.ToTable("mail_messages");
            e.HasOne(m => m.Sender).WithMany().HasForeignKey(m => m.SenderContactId).OnDelete(DeleteBehavior.SetNull);
            // One-to-one link whose foreign key is MessageAnalysis.MessageId; no OnDelete is set,
            // so EF's default for that key applies.
            e.HasOne(m => m.Analysis).WithOne(a => a.Message).HasForeignKey<MessageAnalysis>(a => a.MessageId);
            // Composite index ordered AccountId then SourceId, so it serves lookups by account
            // alone or by account and source id together.
            e.HasIndex(m => new { m.AccountId, m.SourceId });
            e.HasIndex(m => m.InternetMessageId);
            e.HasIndex(m => m.ThreadId);
        });
        b.Entity<Contact>(e =>
        {
            e.ToTable("contacts");
            e.HasIndex(c => c.Email);
        });
        b.Entity<MessageRecipient>().ToTable("message_recipients");
        b.Entity<Attachment>(e =>
        {
            e.ToTable("attachments");
            // The relationship has no navigation from Attachment back to the message; only
            // MessageId and MailMessage.Attachments link them.
            e.HasOne<MailMessage>().WithMany(m => m.Attachments).HasForeignKey(a => a.MessageId);
        });
        b.Entity<MessageAnalysis>().ToTable("message_analyses");
        b.Entity<Case>().ToTable("cases");
        b.Entity<WorkItem>(e =>
        {
            e.ToTable("work_items");
            // All four optional links of a work item (source message, thread, case, counterparty)
            // are set to null when the referenced row is deleted.
            e.HasOne(w => w.SourceMessage).WithMany().HasForeignKey(w => w.SourceMessageId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(w => w.Thread).WithMany().HasForeignKey(w => w.ThreadId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(w => w.Case).WithMany(c => c.WorkItems).HasForeignKey(w => w.CaseId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(w => w.Counterparty).WithMany().HasForeignKey(w => w.CounterpartyContactId).OnDelete(DeleteBehavior.SetNull);
            // Non-unique index, so the database itself accepts two work items with the same
            // DedupKey.
            e.HasIndex(w => w.DedupKey);
        });
        b.Entity<Clarification>(e =>
        {
            e.ToTable("clarifications");
            e.HasOne(c => c.Message).WithMany().HasForeignKey(c => c.MessageId).OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(c => c.DedupKey);
        });
        b.Entity<CalendarEvent>(e =>
        {
            e.ToTable("calendar_events");
            e.HasOne(v => v.SourceMessage).WithMany().HasForeignKey(v => v.SourceMessageId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(v => v.WorkItem).WithMany().HasForeignKey(v => v.WorkItemId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(v => v.Case).WithMany(c => c.Events).HasForeignKey(v => v.CaseId).OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(v => v.DedupKey);
        });
        b.Entity<Incident>(e =>
        {
            e.ToTable("incidents");
            e.HasOne(i => i.Case).WithMany().HasForeignKey(i => i.CaseId).OnDelete(DeleteBehavior.SetNull);
        });
        b.Entity<DocumentChunk>(e =>
        {
            e.ToTable("document_chunks");
            e.HasIndex(c => c.VectorId);
            e.HasIndex(c => c.MessageId);
        });
        b.Entity<SyncState>(e =>
        {
            e.ToTable("sync_states");
            // Composite index for finding the sync state of one folder of one account.
            e.HasIndex(s => new { s.AccountId, s.FolderKey });
        });
        b.Entity<UserRule>().ToTable("user_rules");
        b.Entity<Note>().ToTable("notes");
        b.Entity<Notification>(e =>
        {
            e.ToTable("notifications");
            e.HasIndex(n => n.DedupKey);
        });
        b.Entity<ChatSession>(e =>
        {
            e.ToTable("chat_sessions");
            e.HasIndex(s => s.UserName);
        });
        b.Entity<ChatMessage>(e =>
        {
            e.ToTable("chat_messages");
            // Messages are reachable only through ChatSession.Messages; ChatMessage has no
            // navigation back to its session.
            e.HasOne<ChatSession>().WithMany(s => s.Messages).HasForeignKey(m => m.SessionId);
        });
        b.Entity<KeywordRule>().ToTable("keyword_rules");
        b.Entity<AppSetting>(e =>
        {
            e.ToTable("app_settings");
            // Settings are keyed by their string Key instead of a conventional Id column.
            e.HasKey(s => s.Key);
        });
        b.Entity<AppUser>().ToTable("app_users");
        b.Entity<AuditLog>().ToTable("audit_log");
    }
}
