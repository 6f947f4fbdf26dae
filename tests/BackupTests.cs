/*
 * Runs the backup features end to end against the shared server fixture. It covers a
 * password-protected export imported on a second PC, the immediate backup and its restore on the
 * same PC, the timing rule of the automatic backup, and the command-line switch that writes a
 * backup file. Backups that end up as files are imported as the base64 of their bytes with an
 * empty password.
 */
namespace DalneRix.Tests;

[Collection("server")]
public sealed class BackupTests(ServerFixture s)
{
    [Fact]
    public async Task ExportImportsOnASecondPcAsThatInstall()
    {
        using var a = await Pc.Registered(s.Url);
        using var b = await Pc.Registered(s.Url);
        // Both a and b hold the folder id. b then renames it to "Bei B", and the import later
        // overrides that name: afterwards b's path ends in Projekte.
        var id = await Pc.Share(a, b);
        await b.Ok("folder/rename", new { id, name = "Bei B" });
        File.WriteAllText(Path.Combine(a.FolderPath(id), "fotos.txt"), "Urlaub");
        await a.Refresh();
        await b.Refresh();
        // With two matching passwords and mode download, the response carries the export under
        // "data". That same string is what b imports, and exporting also sets lastExportUtc in
        // status.
        var export = await a.Ok("export", new { password = "geheim1", password2 = "geheim1", mode = "download" });
        Assert.NotNull((await a.Ok("status"))["lastExportUtc"]);

        // A wrong password gives 400 with one message that does not tell a bad password apart from
        // a damaged file.
        var (status, json) = await b.Call("import", new { data = export["data"]!.ToString(), password = "falsch1" });
        Assert.Equal(400, status);
        Assert.Equal("Das Passwort ist falsch oder die Datei ist beschädigt.", json["error"]!.ToString());
        await b.Ok("import", new { data = export["data"]!.ToString(), password = "geheim1" });
        var st = await b.Refresh();
        // After the import, b carries a's InstallId and reports an empty problem. Its local folder
        // is now SyncRoot/Projekte, and a's file has arrived there.
        Assert.Equal(a.App.Cfg.InstallId, st["installId"]!.ToString());
        Assert.Equal("", st["problem"]!.ToString());
        Assert.Equal(Path.Combine(b.SyncRoot, "Projekte"), b.FolderPath(id));
        Assert.Equal("Urlaub", File.ReadAllText(Path.Combine(b.FolderPath(id), "fotos.txt")));
        // B's own sync state of its old folder must not read A's files as deleted.
        await a.Refresh();
        Assert.True(File.Exists(Path.Combine(a.FolderPath(id), "fotos.txt")));
    }

    [Fact]
    public async Task ExportPasswordsAreChecked()
    {
        using var a = await Pc.Registered(s.Url);
        // The first pair differs, and the second is "kurz" with 4 characters, below the minimum of
        // 6. Each is refused with its own message.
        var (s1, j1) = await a.Call("export", new { password = "geheim1", password2 = "geheim2", mode = "download" });
        var (s2, j2) = await a.Call("export", new { password = "kurz", password2 = "kurz", mode = "download" });
        Assert.Equal((400, "Die beiden Passwörter stimmen nicht überein."), (s1, j1["error"]!.ToString()));
        Assert.Equal((400, "Bitte ein Passwort mit mindestens 6 Zeichen wählen."), (s2, j2["error"]!.ToString()));
    }

    [Fact]
    public async Task BackupNowRestoresOnThisPc()
    {
        using var a = await Pc.Registered(s.Url);
        var id = (await a.Ok("folder/create", new { name = "Steuer", drive = "" }))["folder"]!.ToString();
        // backup/now returns the path it wrote, and the same path is recorded under
        // Notfallsicherung.
        var path = (await a.Ok("backup/now"))["path"]!.ToString();
        Assert.Equal(path, a.P.BackupRegistry["Notfallsicherung"]);
        Assert.NotNull((await a.Ok("status"))["lastAutoBackupUtc"]);

        // Removing the folder empties the config, so the restore can be seen bringing back the
        // same id.
        await a.Ok("folder/remove", new { id });
        Assert.Empty(a.App.Cfg.Folders);
        await a.Ok("import", new { data = Convert.ToBase64String(File.ReadAllBytes(path)), password = "" });
        Assert.Equal(id, a.App.Cfg.Folders.Single().Id);
    }

    [Fact]
    public async Task AutoBackupRunsWhenDueAndChanged()
    {
        using var a = await Pc.Registered(s.Url);
        // The first Refresh after registering already writes an automatic backup and sets
        // LastAutoBackupUtc.
        await a.Refresh();
        var first = a.App.Cfg.LastAutoBackupUtc;
        Assert.NotNull(first);
        await a.Refresh();
        Assert.Equal(first, a.App.Cfg.LastAutoBackupUtc);   // nothing changed, not due
        // Backdating by eight days makes a backup due. Because nothing in the config changed, the
        // next Refresh leaves the timestamp on that backdated day.
        a.App.Cfg.LastAutoBackupUtc = DateTime.UtcNow.AddDays(-8);
        await a.Refresh();
        Assert.Equal(DateTime.UtcNow.AddDays(-8).Date, a.App.Cfg.LastAutoBackupUtc!.Value.Date);   // due, but unchanged
        // Creating a folder changes the config, so the following Refresh writes a backup and moves
        // the timestamp past first.
        await a.Ok("folder/create", new { name = "Neu", drive = "" });
        await a.Refresh();
        Assert.True(a.App.Cfg.LastAutoBackupUtc > first);
    }

    [Fact]
    public async Task SicherungSwitchWritesTheBackupOnlyWhenRegistered()
    {
        using var a = new Pc(s.Url);
        var file = Path.Combine(a.Home, "sicherung.dalnozo");
        // Before InitAsync the switch returns 10 and after it returns 0. The file written by the
        // second run imports with an empty password.
        Assert.Equal(10, await Stubs.Host.Run(["--sicherung", file], a.DataDir, a.SyncRoot));
        await a.App.InitAsync(CancellationToken.None);
        Assert.Equal(0, await Stubs.Host.Run(["--sicherung", file], a.DataDir, a.SyncRoot));
        await a.Ok("import", new { data = Convert.ToBase64String(File.ReadAllBytes(file)), password = "" });
    }
}
