// Stand-in for Windows' part of src/Program.cs (TrayHost, WindowsPlatform, named events): the same
// tray/UI path, run on the program's own BasicPlatform so that it starts on this machine.
// Start: dotnet run --project stubs/Host -- <server address> [--hintergrund] [--import]
//        dotnet run --project stubs/Host -- --sicherung [file]
using DalneRix.Core;

namespace DalneRix.Stubs;

public static class Host
{
    private static async Task<int> Main(string[] args)
    {
        // As in Program.cs; on this machine both follow HOME, so a second PC is a second HOME. A fresh
        // HOME has no .local/share yet, and without Create the data would land in the current folder.
        string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "DALNOZO-Transfer");
        string syncRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "DALNOZO-Transfer");
        Directory.CreateDirectory(dataDir);
        return await Run(args, dataDir, syncRoot);
    }

    public static async Task<int> Run(string[] args, string dataDir, string syncRoot)
    {
        var platform = new BasicPlatform();
        if (args.Length > 0 && args[0] == "--sicherung")
        {
            try
            {
                var off = new App(dataDir, syncRoot, platform, new ServerInfo());
                if (!off.Registered) return 10;
                off.ExportOffline(args.Length > 1 ? args[1] : null);
                return 0;
            }
            catch (Exception e)
            {
                try { File.AppendAllText(Path.Combine(dataDir, "fehler.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} --sicherung: {e.Message}\r\n"); } catch { }
                return 11;
            }
        }

        var server = new ServerInfo { Url = args.FirstOrDefault(a => a.StartsWith("http")) ?? ServerInfo.Default };
        var quit = new TaskCompletionSource();
        var (app, ui) = Build(dataDir, syncRoot, platform, server, 47920, () => quit.TrySetResult());
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; quit.TrySetResult(); };

        using var stop = new CancellationTokenSource();
        var loop = Task.Run(async () =>
        {
            // As in Program.cs: login is retried every 30 seconds, the sync loop starts after it.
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

        if (args.Contains("--import")) app.OpenUiHandler?.Invoke("import");
        else if (!args.Contains("--hintergrund")) app.OpenUiHandler?.Invoke("");

        await quit.Task;
        stop.Cancel();
        await Task.WhenAny(loop, Task.Delay(400));
        return 0;
    }

    /// <summary>App and UiServer joined as Program.Main joins them, with the platform's window and dialogs.</summary>
    public static (App App, UiServer Ui) Build(string dataDir, string syncRoot, BasicPlatform platform, ServerInfo server,
                                               int port, Action quit)
    {
        var app = new App(dataDir, syncRoot, platform, server);
        var ui = new UiServer(app);
        ui.Start(port);
        app.OpenUiHandler = page => platform.OpenUrlAppWindow(ui.Url(page));
        ui.Quit = quit;
        ui.PickSave = (name, filter) => platform.PickSaveFile(name, filter);
        ui.PickOpen = filter => platform.PickOpenFile(filter);
        return (app, ui);
    }
}
