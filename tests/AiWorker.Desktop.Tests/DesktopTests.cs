// Desktop (AiWorker.Desktop) tests, run under Mono + Xvfb: `xvfb-run -a mono AiWorker.Desktop.Tests.exe`. The engine is a
// fake "AiWorker" script beside this exe (where EngineHost looks) and 127.0.0.1:5080 must be free.
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Reflection;
using AiWorker.Desktop;

/// <summary>
/// Each test disposes its own EngineHost and listener through using before the next one begins,
/// while all of them share the script and log files below.
/// </summary>
static class DesktopTests
{
    /// <summary>
    /// FakeEngine checks that EngineHost resolves exactly this path before any test relies on the
    /// log.
    /// </summary>
    static readonly string Engine = Path.Combine(AppContext.BaseDirectory, "AiWorker");
    /// <summary>
    /// Each start of the fake engine appends one line here: a seconds.nanoseconds timestamp, then
    /// AIWA_HOSTED and ASPNETCORE_ENVIRONMENT as the host set them. The script also counts these
    /// lines to decide whether to exit.
    /// </summary>
    static readonly string Log = Engine + ".log";
    /// <summary>
    /// The fake xdg-open appends each address it receives here, one per line.
    /// </summary>
    static readonly string Opened = Path.Combine(AppContext.BaseDirectory, "xdg-open.log");

    /// <summary>
    /// The tray icon and its menu are WinForms objects created on this thread, which expects a
    /// single-threaded apartment.
    /// </summary>
    [STAThread]
    static int Main()
    {
        int passed = 0, failed = 0;
        // A failing test throws from Check or Wait, and the catch records the failure and moves
        // on, so one failure does not skip the remaining tests.
        foreach (var test in new Action[] { ExitCode3RestartsAtOnceAndIsNoCrash, SixthCrashInTenMinutesRaisesError,
                                            RunningEngineIsReused, TraySyncNowPostsApiSync, TrayPagesOpenInTheBrowserOnceTheEngineAnswers })
        {
            try { test(); passed++; Console.WriteLine("PASS " + test.Method.Name); }
            catch (Exception e) { failed++; Console.WriteLine("FAIL " + test.Method.Name + ": " + e.Message); }
        }
        // Removes the generated engine script and both logs once all tests have run.
        File.Delete(Engine); File.Delete(Log); File.Delete(Opened);
        Console.WriteLine($"{passed} passed, {failed} failed");
        // A non-zero exit code lets a shell or build step see that at least one test failed.
        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// With exits 7 and code 3, starts one to seven exit with code 3, and the eighth finds eight
    /// lines in the log and keeps running, so exactly eight starts are expected.
    /// </summary>
    static void ExitCode3RestartsAtOnceAndIsNoCrash()
    {
        // Anything already answering on that address would be reused instead of started (see
        // RunningEngineIsReused), which would leave the log empty.
        Check(!EngineHost.IsServerUp(), "127.0.0.1:5080 is taken");
        using var host = FakeEngine(exits: 7, code: 3);
        string? error = null;
        host.Error += m => error = m;
        host.Start();
        Wait(() => Starts().Length == 8, 10);
        // Waits another half second so that an unexpected ninth start would reach the log before
        // the count is checked.
        Thread.Sleep(500);
        // The first field of each log line is that start's time in seconds.
        var t = Starts().Select(l => double.Parse(l.Split(' ')[0], CultureInfo.InvariantCulture)).ToArray();
        // Seven requested restarts (more than five crashes) and none waits the 2 s of a crash.
        Check(error == null && t.Length == 8, $"error {error}, starts {t.Length}");
        Check(t.Zip(t.Skip(1), (a, b) => b - a).Max() < 1.9, "slow restart");
        // The first line must end with hosted flag 1 and environment Production, as EngineHost
        // passes them to the engine.
        Check(Starts()[0].EndsWith(" 1 Production"), "environment " + Starts()[0]);
    }

    static void SixthCrashInTenMinutesRaisesError()
    {
        Check(!EngineHost.IsServerUp(), "127.0.0.1:5080 is taken");
        // With exits 99 and code 1, every start in this test crashes.
        using var host = FakeEngine(exits: 99, code: 1);
        string? error = null;
        host.Error += m => error = m;
        host.Start();
        // The 45 s limit covers the 30 s of summed backoff plus the time the runs themselves take.
        Wait(() => error != null, 45);
        // The extra 1.5 s lets a seventh start reach the log before the starts are counted.
        Thread.Sleep(1500);
        var t = Starts().Select(l => double.Parse(l.Split(' ')[0], CultureInfo.InvariantCulture)).ToArray();
        // The first run and five restarts after 2, 4, 6, 8 and 10 s; the sixth crash starts nothing.
        Check(t.Length == 6, "starts " + t.Length);
        // Gap i must be at least 2i seconds, less 0.1 s of slack; for i = 5 that is 9.9 s.
        for (int i = 1; i < t.Length; i++) Check(t[i] - t[i - 1] >= 2 * i - 0.1, $"backoff {i}: {t[i] - t[i - 1]:0.0} s");
        Check(error!.StartsWith("Silnik asystenta zatrzymuje się wielokrotnie"), error);
    }

    /// <summary>
    /// Serve holds the engine address before Start is called. With exits 0, the script would log a
    /// line and keep running, so an empty log proves that nothing was started.
    /// </summary>
    static void RunningEngineIsReused()
    {
        using var engine = Serve(new List<string>());
        using var host = FakeEngine(exits: 0, code: 0);
        host.Start();
        Thread.Sleep(1000);
        Check(Starts().Length == 0, "engine started beside a running one");
    }

    static void TraySyncNowPostsApiSync()
    {
        var requests = new List<string>();
        using var engine = Serve(requests);
        using var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
        using var host = new EngineHost();
        using var tray = new TrayApplication(host, showEvent, startHidden: true);
        // _tray is private, so the test reaches the NotifyIcon through reflection and clicks its
        // menu items directly.
        var icon = (NotifyIcon)typeof(TrayApplication).GetField("_tray", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tray);
        icon.ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(i => i.Text == "Sprawdź pocztę teraz").PerformClick();
        // No Application.Run loop is running here, so DoEvents pumps pending UI work while
        // polling. The list is locked because the listener thread adds to it.
        Wait(() => { Application.DoEvents(); lock (requests) return requests.Contains("POST /api/sync"); }, 10);
    }

    static void TrayPagesOpenInTheBrowserOnceTheEngineAnswers()
    {
        var requests = new List<string>();
        using var engine = Serve(requests);
        // A fake xdg-open first on PATH records each address handed to the browser.
        string bin = Path.Combine(AppContext.BaseDirectory, "browser");
        Directory.CreateDirectory(bin);
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{Opened}'\n");
        Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open"))!.WaitForExit();
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        // Empties the file so the line counts start at zero.
        File.WriteAllText(Opened, "");
        using var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
        using var host = new EngineHost();
        using var tray = new TrayApplication(host, showEvent, startHidden: true);
        var icon = (NotifyIcon)typeof(TrayApplication).GetField("_tray", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tray);
        // The expected counts are cumulative: one line for the start page plus one per item, so 2
        // after the chat item and 3 after the about item.
        foreach (var (item, opens) in new[] { ("Asystent AI (czat)", 2), ("O programie AI Workplace Assistant", 3) })
        {
            icon.ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(i => i.Text == item).PerformClick();
            Wait(() => { Application.DoEvents(); return File.ReadAllLines(Opened).Length == opens; }, 10);
        }
        // The window opens the start page once /api/health answers, then each tray item its page.
        Check(File.ReadAllLines(Opened).SequenceEqual(new[] { Program.Url, Program.Url + "chat", Program.Url + "o-programie" }),
              "opened " + string.Join(", ", File.ReadAllLines(Opened)));
        // The lock guards against the listener thread, which may still be adding requests.
        lock (requests) Check(requests.Contains("GET /api/health"), "no health check");
    }

    /// <summary>The engine as a script: logs each start with its environment, exits with code for the first exits starts, then runs.</summary>
    static EngineHost FakeEngine(int exits, int code)
    {
        // Truncating the log resets the start count that the script compares with exits.
        File.WriteAllText(Log, "");
        // The line count already includes the script's own line. For exits 7, starts one to seven
        // exit with code, and the eighth runs exec sleep 120 and stays up as a running engine;
        // with exits 0, the first start already stays up.
        File.WriteAllText(Engine, $"#!/bin/sh\necho \"$(date +%s.%N) $AIWA_HOSTED $ASPNETCORE_ENVIRONMENT\" >> '{Log}'\n"
                                  + $"[ $(wc -l < '{Log}') -le {exits} ] && exit {code}\nexec sleep 120\n");
        // The script must be executable for EngineHost to start it.
        Process.Start("chmod", "+x " + Engine)!.WaitForExit();
        var host = new EngineHost();
        Check(host.ExePath == Engine, "engine path " + host.ExePath);
        return host;
    }

    static string[] Starts() => File.ReadAllLines(Log);

    /// <summary>An engine on 127.0.0.1:5080 that answers 200 and records "METHOD path".</summary>
    static HttpListener Serve(List<string> requests)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(Program.Url);
        listener.Start();
        // The background thread serves requests until the listener is disposed. GetContext then
        // throws, the catch ends the loop, and IsBackground keeps a leftover thread from holding
        // the process open.
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var ctx = listener.GetContext();
                    lock (requests) requests.Add(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath);
                    // Closing the response without a body sends the default status 200.
                    ctx.Response.Close();
                }
            }
            catch (Exception) { }   // closed
        }) { IsBackground = true }.Start();
        return listener;
    }

    static void Wait(Func<bool> done, int seconds)
    {
        // done is tested before the deadline, so a condition that turns true on the last poll
        // still passes; otherwise Wait polls every 100 ms and fails through Check.
        var until = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            Check(DateTime.Now < until, $"nothing after {seconds} s");
            Thread.Sleep(100);
        }
    }

    static void Check(bool ok, string what)
    {
        // The plain Exception's message becomes the text of the FAIL line in Main.
        if (!ok) throw new Exception(what);
    }
}
