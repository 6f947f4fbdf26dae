using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DalneRix.Core;
using DalneRix.Stubs;

namespace DalneRix.Tests;

/// <summary>One PC: its own HOME, App and UiServer joined as stubs/Host joins them, against the stand-in server.</summary>
public sealed class Pc : IDisposable
{
    /// <summary>
    /// A fresh GUID per instance gives each PC its own data and sync folders, so two PCs in one
    /// test never collide.
    /// </summary>
    public readonly string Home = Path.Combine(Path.GetTempPath(), "dalnozo-test-" + Guid.NewGuid().ToString("N"));
    public readonly BasicPlatform P = new();
    public readonly App App;
    public readonly UiServer Ui;
    private static readonly HttpClient Http = new();

    public Pc(string serverUrl)
    {
        (App, Ui) = Host.Build(DataDir, SyncRoot, P, new ServerInfo { Url = serverUrl }, 0, () => { });
    }

    /// <summary>
    /// The path is built by hand under Home in the layout Host derives from HOME; nothing here
    /// changes HOME itself.
    /// </summary>
    public string DataDir => Path.Combine(Home, ".local", "share", "DALNOZO-Transfer");
    public string SyncRoot => Path.Combine(Home, "DALNOZO-Transfer");

    public static async Task<Pc> Registered(string serverUrl)
    {
        var pc = new Pc(serverUrl);
        // Unlike Host.Run, there is no 30-second retry, so a failed login throws straight into the
        // test.
        await pc.App.InitAsync(CancellationToken.None);
        return pc;
    }

    /// <summary>POST to the page's API with the token; the answer's status and JSON.</summary>
    public async Task<(int Status, JsonObject Json)> Call(string path, object? body = null)
    {
        // A null body is sent as an empty JSON object.
        using var req = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{Ui.Port}/api/{path}")
        { Content = new StringContent(JsonSerializer.Serialize(body ?? new { }), Encoding.UTF8, "application/json") };
        req.Headers.Add("x-dalnozo", Ui.Token);
        using var resp = await Http.SendAsync(req);
        // The reply must be a JSON object; any other body throws here.
        return ((int)resp.StatusCode, JsonNode.Parse(await resp.Content.ReadAsStringAsync())!.AsObject());
    }

    /// <summary>Like Call, but the answer must be a success.</summary>
    public async Task<JsonObject> Ok(string path, object? body = null)
    {
        var (status, json) = await Call(path, body);
        Assert.True(status == 200, $"{path}: {status} {json.ToJsonString()}");
        return json;
    }

    public Task<JsonObject> Refresh() => Ok("refresh");
    public async Task<JsonObject> Folder(string id) =>
        (await Refresh())["folders"]!.AsArray().Single(f => f!["id"]!.ToString() == id)!.AsObject();
    public string FolderPath(string id) => App.Cfg.Folders.Single(f => f.Id == id).LocalPath;

    /// <summary>A creates a shared folder, B joins and A accepts with the given rights; both synced once.</summary>
    public static async Task<string> Share(Pc a, Pc b, string rights = "write")
    {
        // Order matters: A refreshes before deciding, so B's join is known, and B refreshes last
        // to see the acceptance.
        var id = (await a.Ok("folder/create", new { name = "Projekte", drive = "" }))["folder"]!.ToString();
        var code = (await a.Folder(id))["code"]!.ToString();
        await b.Ok("join", new { code, name = "Laptop", localName = "", drive = "" });
        await a.Refresh();
        await a.Ok("decide", new { folder = id, install = b.App.Cfg.InstallId, action = "accept", rights });
        await b.Refresh();
        return id;
    }

    public void Dispose()
    {
        // Errors are swallowed so that Dispose never throws.
        try { Directory.Delete(Home, true); } catch { }
    }
}

/// <summary>The stand-in server, started once in this process for all tests.</summary>
public sealed class ServerFixture : IDisposable
{
    public readonly StringWriter Console = new();
    public readonly string UpdateDir = Directory.CreateTempSubdirectory("dalnozo-update-").FullName;
    public readonly TransferServer Server;
    /// <summary>
    /// Synchronized lets server threads write to the one StringWriter without overlap.
    /// </summary>
    public ServerFixture() => Server = new TransferServer(0, UpdateDir, 1L << 30, TextWriter.Synchronized(Console));
    public string Url => Server.Url;
    public void Dispose() { Server.Dispose(); Directory.Delete(UpdateDir, true); }
}

/// <summary>
/// xUnit gives every test in this collection the same ServerFixture and does not run them in
/// parallel with each other.
/// </summary>
[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>;
