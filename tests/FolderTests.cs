/*
 * Runs the folder features of registered PCs through API calls and checks the outcome on disk, in
 * status, in the log and in what the platform records. The tests cover joining by code, two-way
 * sync, conflicts, trash and restore, member rights, renames, name and drive checks, storage
 * limits, the sync loop and settings. Changes move between PCs through Refresh calls in a fixed
 * order, usually the changed side first and then the other. Some checks need an extra pass.
 */
using System.Text.Json.Nodes;
using DalneRix.Core;
using DalneRix.Stubs;

namespace DalneRix.Tests;

[Collection("server")]
public sealed class FolderTests(ServerFixture s)
{
    [Fact]
    public async Task CreateJoinAcceptAndSyncBothWays()
    {
        using var a = await Pc.Registered(s.Url);
        using var b = await Pc.Registered(s.Url);
        // Drive "G" maps the new folder's local path to that letter, and a link named after the
        // folder is added.
        var id = (await a.Ok("folder/create", new { name = "Projekte", drive = "G" }))["folder"]!.ToString();
        Assert.Equal(a.FolderPath(id), a.P.Drives["G"]);
        Assert.Contains("Projekte", a.P.Links);
        // The folder's invitation code must be non-empty, because b joins with it.
        var code = (await a.Folder(id))["code"]!.ToString();
        Assert.NotEqual("", code);

        // The join stays pending until a's Refresh shows the request and raises a Beitrittsanfrage
        // notice. The request's fingerprint must equal Crypto.Fingerprint of b's public key.
        Assert.Equal("pending", (await b.Ok("join", new { code, name = "Laptop", localName = "Arbeit", drive = "" }))["status"]!.ToString());
        var request = (await a.Refresh())["requests"]!.AsArray().Single()!;
        Assert.Contains(a.P.Notices, n => n.Title == "Beitrittsanfrage");
        Assert.Equal(Crypto.Fingerprint(b.App.Cfg.PublicKey), request["fingerprint"]!.ToString());
        // After accepting with write rights, b picks the rights up on its next Refresh. Its local
        // folder is named after localName "Arbeit", not after the shared name.
        await a.Ok("decide", new { folder = id, install = b.App.Cfg.InstallId, action = "accept", rights = "write" });
        await b.Refresh();
        Assert.Equal("write", (await b.Folder(id))["rights"]!.ToString());
        Assert.EndsWith("Arbeit", b.FolderPath(id));

        // The nested folder checks that subdirectories travel too, not just top-level files.
        Directory.CreateDirectory(Path.Combine(a.FolderPath(id), "Unterordner"));
        File.WriteAllText(Path.Combine(a.FolderPath(id), "Unterordner", "plan.txt"), "von A");
        await a.Refresh();
        await b.Refresh();
        Assert.Equal("von A", File.ReadAllText(Path.Combine(b.FolderPath(id), "Unterordner", "plan.txt")));

        File.WriteAllText(Path.Combine(b.FolderPath(id), "notiz.txt"), "von B");
        await b.Refresh();
        await a.Refresh();
        Assert.Equal("von B", File.ReadAllText(Path.Combine(a.FolderPath(id), "notiz.txt")));
        // Once B's file has arrived, a's explorer item for that path is marked true.
        Assert.True(a.P.ExplorerItems[Path.Combine(a.FolderPath(id), "notiz.txt")]);
    }

    [Fact]
    public async Task ConflictKeepsBothVersions()
    {
        using var a = await Pc.Registered(s.Url);
        using var b = await Pc.Registered(s.Url);
        var id = await Pc.Share(a, b);
        File.WriteAllText(Path.Combine(a.FolderPath(id), "liste.txt"), "eins");
        await a.Refresh();
        await b.Refresh();

        // Both sides change the same file before either syncs, and then run a, b, a. Each folder
        // must end up with exactly two top-level files, one per version. Sorting the texts makes
        // the check independent of the file names: "drei…" sorts before "zwei…".
        File.WriteAllText(Path.Combine(a.FolderPath(id), "liste.txt"), "zwei von A");
        File.WriteAllText(Path.Combine(b.FolderPath(id), "liste.txt"), "drei von B, länger");
        await a.Refresh();
        await b.Refresh();
        await a.Refresh();
        foreach (var pc in new[] { a, b })
        {
            var texts = Directory.GetFiles(pc.FolderPath(id)).Select(File.ReadAllText).Order().ToList();
            Assert.Equal(["drei von B, länger", "zwei von A"], texts);
        }
    }

    [Fact]
    public async Task DeleteGoesToTrashAndRestoreBringsItBack()
    {
        using var a = await Pc.Registered(s.Url);
        using var b = await Pc.Registered(s.Url);
        var id = await Pc.Share(a, b);
        var fileA = Path.Combine(a.FolderPath(id), "bericht.txt");
        File.WriteAllText(fileA, "Inhalt");
        await a.Refresh();
        await b.Refresh();

        // A local delete on a reaches b after a then b refresh. The file shows up in a's trash
        // with its relative path and a pathId, which the restore call needs.
        File.Delete(fileA);
        await a.Refresh();
        await b.Refresh();
        Assert.False(File.Exists(Path.Combine(b.FolderPath(id), "bericht.txt")));
        var item = (await a.Ok("folder/trash", new { id }))["items"]!.AsArray().Single()!;
        Assert.Equal("bericht.txt", item["path"]!.ToString());

        // The restore writes the file back on a, and the next a, b passes recreate it on b.
        await a.Ok("folder/restore", new { id, pathId = item["pathId"]!.ToString() });
        Assert.Equal("Inhalt", File.ReadAllText(fileA));
        await a.Refresh();
        await b.Refresh();
        Assert.Equal("Inhalt", File.ReadAllText(Path.Combine(b.FolderPath(id), "bericht.txt")));

        // A deleted subfolder goes on the other PC too, even where only Thumbs.db is left in it.
        var dirA = Path.Combine(a.FolderPath(id), "Bilder");
        Directory.CreateDirectory(dirA);
        File.WriteAllText(Path.Combine(dirA, "foto.jpg"), "Bild");
        await a.Refresh();
        await b.Refresh();
        // Thumbs.db exists only on b, inside the synced Bilder folder, when a deletes the whole
        // directory. After the passes a, b, b, a, neither PC may keep the directory.
        File.WriteAllText(Path.Combine(b.FolderPath(id), "Bilder", "Thumbs.db"), "Vorschau");
        Directory.Delete(dirA, true);
        await a.Refresh();
        await b.Refresh();
        await b.Refresh();
        await a.Refresh();
        Assert.False(Directory.Exists(Path.Combine(b.FolderPath(id), "Bilder")));
        Assert.False(Directory.Exists(dirA));
    }

    [Fact]
    public async Task RenameCodeIconAliasRightsAndRemovalShowInStatus()
    {
        using var a = await Pc.Registered(s.Url);
        using var b = await Pc.Registered(s.Url);
        var id = await Pc.Share(a, b);
        var oldCode = (await a.Folder(id))["code"]!.ToString();
        var install = b.App.Cfg.InstallId;

        // Several changes are made before one Refresh, and status must show them all. The name and
        // local folder become Kunden, the code differs from the old one, the icon reads type-color
        // as "arbeit-blau", and b's member entry has the new label and read rights.
        await a.Ok("folder/rename", new { id, name = "Kunden" });
        var code = (await a.Ok("folder/newcode", new { id }))["code"]!.ToString();
        await a.Ok("folder/icon", new { id, type = "arbeit", color = "blau" });
        await a.Ok("pcname", new { install, name = "Büro-Laptop" });
        await a.Ok("member", new { folder = id, install, action = "rights", rights = "read" });
        var f = (await a.Refresh())["folders"]!.AsArray().Single()!;
        Assert.Equal("Kunden", f["name"]!.ToString());
        Assert.EndsWith("Kunden", f["localPath"]!.ToString());
        Assert.True(Directory.Exists(f["localPath"]!.ToString()));
        Assert.Equal(code, f["code"]!.ToString());
        Assert.NotEqual(oldCode, code);
        Assert.Equal("arbeit-blau", f["icon"]!.ToString());
        var member = f["members"]!.AsArray().Single(m => m!["installId"]!.ToString() == install)!;
        Assert.Equal("Büro-Laptop", member["pcLabel"]!.ToString());
        Assert.Equal("read", member["rights"]!.ToString());
        Assert.Equal("Kunden", (await b.Refresh())["folders"]!.AsArray().Single()!["name"]!.ToString());

        // Removing b drops it from a's member list, and b's next Refresh shows the folder as
        // removed. The old code, replaced earlier by folder/newcode, is refused on join.
        await a.Ok("member", new { folder = id, install, action = "remove" });
        Assert.DoesNotContain((await a.Folder(id))["members"]!.AsArray(), m => m!["installId"]!.ToString() == install);
        Assert.Equal("removed", (await b.Refresh())["folders"]!.AsArray().Single()!["status"]!.ToString());
        var (status, json) = await b.Call("join", new { code = oldCode, name = "x", localName = "", drive = "" });
        Assert.Equal(400, status);
        Assert.Equal("Dieser Einladungscode ist nicht gültig.", json["error"]!.ToString());

        // The removed PC can still leave, and its own log keeps that it did.
        await b.Ok("folder/remove", new { id });
        // After leaving, b's folder list is empty, but its log still holds "Ordner verlassen"
        // under the folder name Kunden.
        Assert.Empty((await b.Refresh())["folders"]!.AsArray());
        Assert.Contains((await b.Ok("log"))["items"]!.AsArray(), i => i!["folder"]!.ToString() == "Kunden" && i["text"]!.ToString() == "Ordner verlassen");
    }

    [Fact]
    public async Task OwnAccountEventsStayInTheLogBesideTheFolders()
    {
        using var a = await Pc.Registered(s.Url);
        await a.Ok("folder/create", new { name = "Bleibt", drive = "" });
        // The voucher is 10L << 20 bytes, which is 10,485,760, and the log shows it as "10 MB".
        var voucher = Guid.NewGuid().ToString("N");
        s.Server.AddVoucher(voucher, 10L << 20, 30);
        await a.Ok("redeem", new { code = voucher });
        var id = (await a.Ok("folder/create", new { name = "Alt", drive = "" }))["folder"]!.ToString();
        // Removing a folder this PC created logs "Ordner für alle gelöscht" under its name, next
        // to the registration and voucher lines.
        await a.Ok("folder/remove", new { id });

        var items = (await a.Ok("log"))["items"]!.AsArray().Select(i => (i!["folder"]!.ToString(), i["text"]!.ToString())).ToList();
        Assert.Contains(items, i => i.Item2.StartsWith("Am Server angemeldet als"));
        Assert.Contains(items, i => i.Item2.StartsWith("Gutschein eingelöst: 10 MB"));
        Assert.Contains(("Alt", "Ordner für alle gelöscht"), items);
    }

    [Fact]
    public async Task SavedDriveLetterIsMappedAgainAtStart()
    {
        using var a = await Pc.Registered(s.Url);
        var id = (await a.Ok("folder/create", new { name = "Laufwerk", drive = "L" }))["folder"]!.ToString();
        // As after a restart: the same data folder, on a platform that holds no letters yet.
        var p = new BasicPlatform();
        var (app, _) = Host.Build(a.DataDir, a.SyncRoot, p, new ServerInfo { Url = s.Url }, 0, () => { });
        await app.InitAsync(CancellationToken.None);
        Assert.Equal(a.FolderPath(id), p.Drives["L"]);
    }

    [Fact]
    public async Task FolderNamesAndDrivesAreChecked()
    {
        using var a = await Pc.Registered(s.Url);
        // Empty, blank, dots-only and invalid-character-only names all fail with the same message.
        foreach (var name in new[] { "", "  ", "...", "?*" })
        {
            var (status, json) = await a.Call("folder/create", new { name, drive = "" });
            Assert.Equal(400, status);
            Assert.Equal("Bitte einen Namen für den Ordner eingeben, der als Ordnername taugt.", json["error"]!.ToString());
        }
        // SafeName puts an underscore before the reserved device name CON. In "a:b. " it turns the
        // colon into an underscore and drops the trailing dot and space.
        Assert.Equal("_CON", App.SafeName("CON"));
        Assert.Equal("a_b", App.SafeName("a:b. "));
        // Letter H is already mapped elsewhere, so the create is refused and no folder is added.
        a.P.Drives["H"] = "/anderswo";
        var (s2, j2) = await a.Call("folder/create", new { name = "Fotos", drive = "H" });
        Assert.Equal(400, s2);
        Assert.Equal("Laufwerk H: ist nicht frei.", j2["error"]!.ToString());
        Assert.Empty(a.App.Cfg.Folders);

        // Two folders of the same name get their own local folders.
        await a.Ok("folder/create", new { name = "Fotos", drive = "" });
        await a.Ok("folder/create", new { name = "Fotos", drive = "" });
        Assert.Equal(["Fotos", "Fotos (2)"], a.App.Cfg.Folders.Select(f => Path.GetFileName(f.LocalPath)));
    }

    [Fact]
    public async Task RightsLimitWhatAMemberCanDo()
    {
        using var a = await Pc.Registered(s.Url);
        using var b = await Pc.Registered(s.Url);
        var id = await Pc.Share(a, b, "write");
        File.WriteAllText(Path.Combine(a.FolderPath(id), "vertrag.txt"), "bleibt");
        await a.Refresh();
        await b.Refresh();

        // Write rights: a delete is not passed on, the file comes back.
        File.Delete(Path.Combine(b.FolderPath(id), "vertrag.txt"));
        await b.Refresh();
        Assert.Equal("bleibt", File.ReadAllText(Path.Combine(b.FolderPath(id), "vertrag.txt")));

        // Read rights: a new file waits and is not uploaded.
        await a.Ok("member", new { folder = id, install = b.App.Cfg.InstallId, action = "rights", rights = "read" });
        File.WriteAllText(Path.Combine(b.FolderPath(id), "neu.txt"), "nur hier");
        var f = (await b.Refresh())["folders"]!.AsArray().Single()!;
        Assert.Equal(1, f["activity"]!["waiting"]!.GetValue<int>());
        await a.Refresh();
        Assert.False(File.Exists(Path.Combine(a.FolderPath(id), "neu.txt")));

        // The owner deletes the folder for all; the member can still drop it, its files stay.
        await a.Ok("folder/remove", new { id });
        var bPath = b.FolderPath(id);
        await b.Ok("folder/remove", new { id });
        Assert.Empty(b.App.Cfg.Folders);
        Assert.True(File.Exists(Path.Combine(bPath, "vertrag.txt")));
    }

    [Fact]
    public async Task UnreachableServerSetsProblem()
    {
        var server = new DalneRix.Stubs.TransferServer();
        using var a = await Pc.Registered(server.Url);
        // The server is disposed after registering, so the next Refresh reports a problem starting
        // with "Keine Verbindung zum Server".
        server.Dispose();
        Assert.StartsWith("Keine Verbindung zum Server", (await a.Refresh())["problem"]!.ToString());
    }

    [Fact]
    public async Task StorageWarnsAndAFullQuotaLeavesFilesWaiting()
    {
        // The server gets 3000 as its third argument. The 2500-character file goes up and the
        // "speicher" notice appears after two passes. Adding 1000 more makes 3500, so the second
        // file waits with the full-storage error.
        using var server = new DalneRix.Stubs.TransferServer(0, null, 3000);
        using var a = await Pc.Registered(server.Url);
        var id = (await a.Ok("folder/create", new { name = "Klein", drive = "" }))["folder"]!.ToString();
        File.WriteAllText(Path.Combine(a.FolderPath(id), "eins.txt"), new string('x', 2500));
        await a.Refresh();
        await a.Refresh();
        Assert.Contains(a.P.Notices, n => n.Key == "speicher");

        File.WriteAllText(Path.Combine(a.FolderPath(id), "zwei.txt"), new string('y', 1000));
        var activity = (await a.Refresh())["folders"]!.AsArray().Single()!["activity"]!;
        Assert.Equal(1, activity["waiting"]!.GetValue<int>());
        Assert.Equal("Der Speicherplatz ist voll.", activity["error"]!.ToString());
    }

    [Fact]
    public async Task SyncNowWakesTheLoop()
    {
        using var a = await Pc.Registered(s.Url);
        var id = (await a.Ok("folder/create", new { name = "Sofort", drive = "" }))["folder"]!.ToString();
        using var stop = new CancellationTokenSource();
        // The loop runs on its own task. The sync call must wake it, and the poll allows up to 50
        // checks 100 ms apart, about 5 s, for the upload count to reach 1. Cancelling then ends
        // the loop with an OperationCanceledException or a subtype of it.
        var loop = a.App.RunLoopAsync(stop.Token);
        await Task.Delay(500);
        File.WriteAllText(Path.Combine(a.FolderPath(id), "jetzt.txt"), "jetzt");
        await a.Ok("sync");
        for (int i = 0; i < 50 && (await a.Ok("status"))["folders"]![0]!["activity"]!["uploaded"]!.GetValue<int>() == 0; i++)
            await Task.Delay(100);
        Assert.Equal(1, (await a.Ok("status"))["folders"]![0]!["activity"]!["uploaded"]!.GetValue<int>());
        stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => loop);
    }

    [Fact]
    public async Task SettingsLinksAndLogReachThePlatformAndThePage()
    {
        using var a = await Pc.Registered(s.Url);
        await a.Ok("folder/create", new { name = "Bilder", drive = "" });
        // Saving these settings sets theme dark and turns explorer status off. It also leaves the
        // Bilder link state as "", SettingsRev at 1 and autoBackupDays at 3 in status.
        await a.Ok("settings", new { autostart = false, warnPercent = 90, updateCheck = false, updateAuto = false,
            notifyNewFiles = true, theme = "dark", autoBackupDays = 3, desktopStatus = false, explorerStatus = false });
        Assert.Equal(("dark", false, "", 1), (a.P.Theme, a.P.ExplorerOn, a.P.LinkStates["Bilder"], a.App.Cfg.SettingsRev));
        Assert.Equal(3, (await a.Ok("status"))["settings"]!["autoBackupDays"]!.GetValue<int>());
        // Status still reports desktopLink true after the platform link is removed, and
        // folder/desktop adds the link again.
        a.P.RemoveDesktopLink("Bilder");
        Assert.True((await a.Ok("status"))["folders"]![0]!["desktopLink"]!.GetValue<bool>());
        await a.Ok("folder/desktop", new { id = a.App.Cfg.Folders[0].Id });
        Assert.Contains("Bilder", a.P.Links);

        // The folder creation earlier logged "Ordner angelegt", and the export adds a line ending
        // in "exportiert".
        await a.Ok("export", new { password = "geheim1", password2 = "geheim1", mode = "download" });
        var texts = (await a.Ok("log"))["items"]!.AsArray().Select(i => i!["text"]!.ToString()).ToList();
        Assert.Contains("Ordner angelegt", texts);
        Assert.Contains(texts, t => t.EndsWith("exportiert"));
    }
}
