/*
 * Runs the per-user Windows program. Named kernel objects shared across processes let a later
 * launch signal the running instance or exit. The one-shot switches --beenden, --aufraeumen and
 * --sicherung are handled before the single-instance check, so they also run while another
 * instance is active. The first instance starts the tray, a local UI server on port 47920 and the
 * App, and routes tray and UI callbacks to the shared show and quit events. It retries the server
 * login every 30 seconds before entering the App's run loop, and the main thread stays blocked
 * until the quit event fires.
 */
using System.Text.Json;
using System.Threading.Tasks;
using DalneRix;
using DalneRix.Core;
using DalneRix.Windows;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        string dataDir; DateTime lastOpen; WindowsPlatform? platform = null; UiServer? ui = null;
        // The check comes before any named objects or user folders are touched, so other platforms
        // exit with code 1.
        if (!OperatingSystem.IsWindows()) { Console.Error.WriteLine("DALNOZO-Transfer läuft nur unter Windows."); return 1; }

        bool background = args.Contains("--hintergrund");
        string appDir = AppContext.BaseDirectory;
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        dataDir = Path.Combine(localAppData, "DALNOZO-Transfer");
        string syncRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "DALNOZO-Transfer");
        Directory.CreateDirectory(dataDir);

        // Eine Instanz pro Benutzersitzung.
        using var mutex = new Mutex(true, @"Local\DALNOZO-Transfer-Programm", out bool first);
        // Because showEvent is auto-reset, each Set wakes the waiting task once and then re-arms.
        // Because quitEvent is manual-reset, it stays signalled for every waiter.
        using var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\DALNOZO-Transfer-Zeigen");
        using var quitEvent = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\DALNOZO-Transfer-Beenden");

        // A running instance observes this signal through its own handle to the same named event.
        if (args.Contains("--beenden")) { quitEvent.Set(); return 0; }

        // For each configured folder this removes its drive mapping, if a drive letter is set, and
        // its desktop link. It then turns off autostart and the Explorer status integration, and
        // errors from the Explorer step are ignored.
        if (args.Contains("--aufraeumen"))
        {
            var p0 = new WindowsPlatform(new TrayHost(appDir), appDir);
            var cleanupApp = new App(dataDir, syncRoot, p0, new ServerInfo());
            foreach (var f in cleanupApp.Cfg.Folders)
            {
                if (f.Drive.Length > 0) p0.UnmapDrive(f.Drive, f.LocalPath);
                p0.RemoveDesktopLink(App.LinkName(f));
            }
            p0.SetAutostart(false);
            try { p0.ExplorerStatusDisable(syncRoot, true); } catch { }
            return 0;
        }

        // The switch is recognised only as the first argument, and an optional second argument
        // names the output file. Exit code 10 means the App is not registered, and 11 means an
        // exception was appended to fehler.log.
        if (args.Length > 0 && args[0] == "--sicherung")
        {
            try
            {
                var pOff = new WindowsPlatform(new TrayHost(appDir), appDir);
                var offlineApp = new App(dataDir, syncRoot, pOff, new ServerInfo());
                if (!offlineApp.Registered) return 10;
                string? file = args.Length > 1 ? args[1] : null;
                offlineApp.ExportOffline(file);
                return 0;
            }
            catch (Exception e)
            {
                try { File.AppendAllText(Path.Combine(dataDir, "fehler.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} --sicherung: {e.Message}\r\n"); } catch { }
                return 11;
            }
        }

        if (!first)
        {
            if (!background) showEvent.Set();   // bereits laufend: Seite zeigen, kein zweites Programm
            return 0;
        }

        // A signal left set on this manual-reset event would make the WaitOne below return at
        // once, so it is cleared before any waiting.
        quitEvent.Reset();
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            try { File.AppendAllText(Path.Combine(dataDir, "fehler.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {e.ExceptionObject}\r\n"); } catch { }
        };

        var tray = new TrayHost(appDir);
        tray.Start();
        platform = new WindowsPlatform(tray, appDir);
        var server = new ServerInfo { Url = "https://transfer-server.example/transfer" };
        try
        {
            string spath = Path.Combine(appDir, "server.txt");
            if (File.Exists(spath))
            {
                string? s = File.ReadAllText(spath).Trim();
                if (s != null && s.Length > 8 && s.StartsWith("https://")) server.Url = s.TrimEnd('/');
            }
        }
        catch { }
        var app = new App(dataDir, syncRoot, platform, server);
        ui = new UiServer(app);
        ui.Start(47920);

        // Start: Anzeige NUR bei Benutzer-Start (--import ausgenommen, das öffnet das Hinzufügen).
        lastOpen = DateTime.MinValue;
        void OpenPage(string page)
        {
            // A call within 2 seconds of the last successful open is dropped, so a tray click and
            // a show signal arriving together open one window.
            if ((DateTime.UtcNow - lastOpen).TotalSeconds < 2) return;   // zwei Öffner werden einer
            lastOpen = DateTime.UtcNow;
            // EIN Fenster, das beim nächsten Öffnen nach vorn kommt — kein Browser-Tab (oder zweites
            // Fenster) je Klick.
            platform.OpenUrlAppWindow(ui.Url(page));
        }
        app.OpenUiHandler = OpenPage;

        var stop = new CancellationTokenSource();
        try
        {
            ui.Quit = () => quitEvent.Set();
            ui.PickSave = (name, filter) => platform.PickSaveFile(name, filter);
            ui.PickOpen = filter => platform.PickOpenFile(filter);
            platform.OnQuitForUpdate = () => quitEvent.Set();
            tray.OnOpen = () => OpenPage("");
            tray.OnSync = () => app.Wake();
            tray.OnQuit = () => quitEvent.Set();
            tray.FolderMenu = () => app.Cfg.Folders
                .Where(f => f.Status == "active" && f.Linked && f.LocalPath.Length > 0)
                .Select(f => (App.ShownName(f), (Action)(() => app.OpenFolder(f.Id))))
                .ToList();

            // WaitAny returns 0 for showEvent, which opens the page. Index 1, the quit event, ends
            // this loop.
            _ = Task.Run(() => { var handles = new EventWaitHandle[] { showEvent, quitEvent };
                while (WaitHandle.WaitAny(handles) == 0) OpenPage(""); });
            _ = Task.Run(async () =>
            {
                // Login is retried until it succeeds. Cancellation during login or during the
                // 30-second wait ends the task without starting the run loop.
                while (!stop.IsCancellationRequested)
                {
                    try { await app.InitAsync(stop.Token); break; }
                    catch (OperationCanceledException) { return; }
                    catch (Exception e)
                    {
                        app.Log("error", "", "Anmeldung am Server nicht möglich: " + e.Message);
                        platform.SetTrayState(NoticeLevel.Error, "DALNOZO-Transfer: keine Verbindung zum Server");
                        try { await Task.Delay(TimeSpan.FromSeconds(30), stop.Token); } catch { return; }
                    }
                }
                app.UpdateTray();
                try { await app.RunLoopAsync(stop.Token); } catch (OperationCanceledException) { }
            });

            // The --import switch opens the import page even when combined with --hintergrund.
            if (args.Contains("--import")) OpenPage("import");
            else if (!background) OpenPage("");

            quitEvent.WaitOne();
            stop.Cancel();
            tray.Quit();
            // The short delay gives the cancelled tasks time to stop before the mutex and the
            // events are disposed on return.
            await Task.Delay(400);
        }
        finally { stop.Dispose(); }
        return 0;
    }
}
