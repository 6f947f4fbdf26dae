using System.Runtime.InteropServices;

namespace DalneRix.Stubs;

/// <summary>
/// Start from the command line: <c>dotnet run --project stubs/TransferServer -- &lt;port&gt; [updateDir]</c>.
/// Prints the address and runs until Ctrl+C or SIGTERM. An input stream at its end does not stop it,
/// so it can run in the background.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 0;
        using var server = new TransferServer(port, args.Length > 1 ? args[1] : null);
        Console.WriteLine(server.Url);
        Console.WriteLine("Transfer-Server (Stand-in) läuft. Beenden mit Strg+C.");
        using var done = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.Set(); });
        done.Wait();
        return 0;
    }
}
