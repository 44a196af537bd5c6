/*
 * Logs to a dated text file without blocking callers: each FileLogger formats a line and queues it
 * on its provider, and one background thread drains the queue and appends batches to the current
 * day's file. Old logs are pruned once, when the provider is built.
 */
using System.Collections.Concurrent;
using System.Text;
using Microsoft.Extensions.Logging;

namespace AiWorker.Web;

/// <summary>Logger zapisujący do pliku tekstowego (rotacja po dacie, retencja 30 dni).</summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private const int KeepDays = 30;

    private readonly string _dir;
    /// <summary>
    /// Holds at most 10,000 pending lines; when it is full, Enqueue drops new lines instead of
    /// waiting.
    /// </summary>
    private readonly BlockingCollection<string> _queue = new(10_000);
    private readonly Thread _writer;

    public FileLoggerProvider(string directory)
    {
        _dir = directory;
        Directory.CreateDirectory(_dir);
        Cleanup();
        _writer = new Thread(WriteLoop) { IsBackground = true, Name = "FileLogger" };
        _writer.Start();
    }

    /// <summary>
    /// Evaluated on every write, so the first batch after local midnight lands in the next day's
    /// file.
    /// </summary>
    public string CurrentFile => Path.Combine(_dir, $"aiworker-{DateTime.Now:yyyyMMdd}.log");

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    internal void Enqueue(string line) => _queue.TryAdd(line);

    private void WriteLoop()
    {
        foreach (var first in _queue.GetConsumingEnumerable())
        {
            // Blocks for one line, then takes everything else already queued so that a burst costs
            // a single append.
            var sb = new StringBuilder(first);
            while (_queue.TryTake(out var more)) sb.Append(more);
            // An IOException, such as a locked file, is retried three times 200 ms apart; after
            // that, or on an access error, the batch is dropped.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    File.AppendAllText(CurrentFile, sb.ToString(), Encoding.UTF8);
                    break;
                }
                catch (IOException) { Thread.Sleep(200); }
                catch (UnauthorizedAccessException) { break; }
            }
        }
    }

    private void Cleanup()
    {
        try
        {
            foreach (var f in Directory.EnumerateFiles(_dir, "aiworker-*.log"))
            {
                if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-KeepDays)) File.Delete(f);
            }
        }
        catch (Exception) { }
    }

    public void Dispose()
    {
        _queue.CompleteAdding();
        // Lines already queued are still written after CompleteAdding, but the wait for them is
        // capped at two seconds.
        _writer.Join(TimeSpan.FromSeconds(2));
    }

    private sealed class FileLogger(FileLoggerProvider owner, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) =>
            logLevel >= LogLevel.Information && logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var level = logLevel switch
            {
                LogLevel.Information => "INFO ",
                LogLevel.Warning => "WARN ",
                LogLevel.Error => "ERROR",
                _ => "CRIT "
            };
            // Keeps the text after the last dot, so "AiWorker.Web.Workers.SyncWorker" gives
            // "SyncWorker"; with no dot, -1 + 1 keeps the whole name.
            var cat = category[(category.LastIndexOf('.') + 1)..];
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{cat}] {formatter(state, exception)}";
            if (exception != null) line += Environment.NewLine + exception;
            owner.Enqueue(line + Environment.NewLine);
        }
    }
}
