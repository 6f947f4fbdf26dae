using System.Text.Json.Nodes;
using DalneRix.Core;

namespace DalneRix.Tests;

[Collection("server")]
public sealed class FolderTests(ServerFixture s)
{
    [Fact]
    public async Task CreateJoinAcceptAndSyncBothWays()
    {
        using var a = await Pc.Registered(s.Url);
        using var b = await Pc.Registered(s.Url);
        var id = (await a.Ok("folder/create", new { name = "Projekte", drive = "G" }))["folder"]!.ToString();
        Assert.Equal(a.FolderPath(id), a.P.Drives["G"]);
        Assert.Contains("Projekte", a.P.Links);
        var code = (await a.Folder(id))["code"]!.ToString();
        Assert.NotEqual("", code);

        Assert.Equal("pending", (await b.Ok("join", new { code, name = "Laptop", localName = "Arbeit", drive = "" }))["status"]!.ToString());
        var request = (await a.Refresh())["requests"]!.AsArray().Single()!;
        Assert.Equal(Crypto.Fingerprint(b.App.Cfg.PublicKey), request["fingerprint"]!.ToString());
        await a.Ok("decide", new { folder = id, install = b.App.Cfg.InstallId, action = "accept", rights = "write" });
        await b.Refresh();
        Assert.Equal("write", (await b.Folder(id))["rights"]!.ToString());
        Assert.EndsWith("Arbeit", b.FolderPath(id));

        Directory.CreateDirectory(Path.Combine(a.FolderPath(id), "Unterordner"));
        File.WriteAllText(Path.Combine(a.FolderPath(id), "Unterordner", "plan.txt"), "von A");
        await a.Refresh();
        await b.Refresh();
        Assert.Equal("von A", File.ReadAllText(Path.Combine(b.FolderPath(id), "Unterordner", "plan.txt")));

        File.WriteAllText(Path.Combine(b.FolderPath(id), "notiz.txt"), "von B");
        await b.Refresh();
        await a.Refresh();
        Assert.Equal("von B", File.ReadAllText(Path.Combine(a.FolderPath(id), "notiz.txt")));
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

        File.Delete(fileA);
        await a.Refresh();
        await b.Refresh();
        Assert.False(File.Exists(Path.Combine(b.FolderPath(id), "bericht.txt")));
        var item = (await a.Ok("folder/trash", new { id }))["items"]!.AsArray().Single()!;
        Assert.Equal("bericht.txt", item["path"]!.ToString());

        await a.Ok("folder/restore", new { id, pathId = item["pathId"]!.ToString() });
        Assert.Equal("Inhalt", File.ReadAllText(fileA));
        await a.Refresh();
        await b.Refresh();
        Assert.Equal("Inhalt", File.ReadAllText(Path.Combine(b.FolderPath(id), "bericht.txt")));
    }

    [Fact]
    public async Task RenameCodeIconAliasRightsAndRemovalShowInStatus()
    {
        using var a = await Pc.Registered(s.Url);
        using var b = await Pc.Registered(s.Url);
        var id = await Pc.Share(a, b);
        var oldCode = (await a.Folder(id))["code"]!.ToString();
        var install = b.App.Cfg.InstallId;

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

        await a.Ok("member", new { folder = id, install, action = "remove" });
        Assert.DoesNotContain((await a.Folder(id))["members"]!.AsArray(), m => m!["installId"]!.ToString() == install);
        var (status, json) = await b.Call("join", new { code = oldCode, name = "x", localName = "", drive = "" });
        Assert.Equal(400, status);
        Assert.Equal("Dieser Einladungscode ist nicht gültig.", json["error"]!.ToString());
    }

    [Fact]
    public async Task FolderNamesAndDrivesAreChecked()
    {
        using var a = await Pc.Registered(s.Url);
        foreach (var name in new[] { "", "  ", "...", "?*" })
        {
            var (status, json) = await a.Call("folder/create", new { name, drive = "" });
            Assert.Equal(400, status);
            Assert.Equal("Bitte einen Namen für den Ordner eingeben, der als Ordnername taugt.", json["error"]!.ToString());
        }
        Assert.Equal("_CON", App.SafeName("CON"));
        Assert.Equal("a_b", App.SafeName("a:b. "));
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
    }

    [Fact]
    public async Task UnreachableServerSetsProblem()
    {
        var server = new DalneRix.Stubs.TransferServer();
        using var a = await Pc.Registered(server.Url);
        server.Dispose();
        Assert.StartsWith("Keine Verbindung zum Server", (await a.Refresh())["problem"]!.ToString());
    }
}
