/*
 * Handles HTTP access to the server's JSON API and to plain URLs, plus lenient readers for the
 * returned JSON. Each API action is built by Req, which adds the auth and version headers, and
 * runs through Send, which turns timeouts and connection errors into an ApiException with code
 * "offline". Read accepts a reply only when it is a JSON object whose "ok" is true.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DalneRix.Core;

/// <summary>
/// Holds the server's error code and message, the HTTP status (0 when no reply arrived) and, for
/// rejected replies, the parsed body.
/// </summary>
public sealed class ApiException : Exception
{
    public string Code { get; }
    public int Status { get; }
    public JsonObject? Body { get; }
    public ApiException(string code, string message, int status, JsonObject? body = null) : base(message)
    { Code = code; Status = status; Body = body; }
    public bool IsOffline => Code == "offline";
}

public sealed class Api
{
    public static readonly string AppVersion = typeof(Api).Assembly.GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{v.Build}" : "1.0.0";

    private readonly HttpClient _http;
    private readonly string _base;
    public string Auth { get; set; } = "";

    public Api(string serverUrl, HttpMessageHandler? handler = null)
    {
        // Trailing slashes are trimmed, so a server URL given with or without "/" yields the same
        // base ending in "/api/".
        _base = serverUrl.TrimEnd('/') + "/api/";
        _http = handler == null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromSeconds(120);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("DALNOZO-Transfer/" + AppVersion);
    }

    /// <summary>
    /// Cuts the five characters "/api/" off again, giving the server URL without a trailing slash.
    /// </summary>
    public string ServerUrl => _base[..^5];

    private HttpRequestMessage Req(HttpMethod m, string action, string? query = null)
    {
        // Action and query are appended as given, e.g. action "x" with query "id=5" gives base +
        // "?a=x&id=5".
        var r = new HttpRequestMessage(m, _base + "?a=" + action + (query == null ? "" : "&" + query));
        if (Auth.Length > 0) r.Headers.Add("X-DALNOZO-Auth", Auth);
        r.Headers.Add("X-DALNOZO-Version", AppVersion);
        return r;
    }

    private static async Task<JsonObject> Read(HttpResponseMessage resp, CancellationToken ct)
    {
        var text = await resp.Content.ReadAsStringAsync(ct);
        JsonObject? json = null;
        try { json = JsonNode.Parse(text) as JsonObject; } catch { }
        if (json == null) throw new ApiException("server", $"Der Server antwortet nicht wie erwartet (HTTP {(int)resp.StatusCode}).", (int)resp.StatusCode);
        // Success depends only on the "ok" field, not on the HTTP status. A body that is not a
        // JSON object becomes a "server" error, and missing error or message fields fall back to
        // defaults.
        if (json["ok"]?.GetValue<bool>() != true)
            throw new ApiException(json["error"]?.ToString() ?? "error", json["message"]?.ToString() ?? "Unbekannter Fehler.", (int)resp.StatusCode, json);
        return json;
    }

    /// <summary>
    /// ApiExceptions and cancellations the caller requested pass through unchanged. A
    /// TaskCanceledException without a requested token comes from the 120-second client timeout.
    /// </summary>
    private async Task<T> Send<T>(Func<Task<T>> f)
    {
        try { return await f(); }
        catch (ApiException) { throw; }
        catch (TaskCanceledException tce) when (!tce.CancellationToken.IsCancellationRequested)
        { throw new ApiException("offline", "Der Server antwortet nicht (Zeitüberschreitung).", 0); }
        catch (HttpRequestException hre)
        { throw new ApiException("offline", "Keine Verbindung zum Server: " + hre.Message, 0); }
    }

    public Task<JsonObject> Call(string action, object? body = null, CancellationToken ct = default) => Send(async () =>
    {
        using var r = Req(HttpMethod.Post, action);
        r.Content = new StringContent(JsonSerializer.Serialize(body ?? new { }), Encoding.UTF8, "application/json");
        using var resp = await _http.SendAsync(r, ct);
        return await Read(resp, ct);
    });

    /// <summary>
    /// Sends only the first count bytes of data as a raw octet stream, and Read checks the reply.
    /// </summary>
    public Task UploadChunk(string uploadId, int index, byte[] data, int count, CancellationToken ct) => Send(async () =>
    {
        using var r = Req(HttpMethod.Post, "upload_chunk", $"id={uploadId}&i={index}");
        r.Content = new ByteArrayContent(data, 0, count);
        r.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var resp = await _http.SendAsync(r, ct);
        return await Read(resp, ct);
    });

    public Task Download(string folderId, string pathId, string targetFile, bool trash, CancellationToken ct) => Send(async () =>
    {
        using var r = Req(HttpMethod.Get, "download", "folder=" + folderId + "&path_id=" + pathId + (trash ? "&trash=1" : ""));
        using var resp = await _http.SendAsync(r, HttpCompletionOption.ResponseHeadersRead, ct);
        // Error replies go through Read, so the server's JSON error surfaces as an ApiException
        // before any file is created.
        if (!resp.IsSuccessStatusCode) await Read(resp, ct);
        using var fs = new FileStream(targetFile, FileMode.Create, FileAccess.Write, FileShare.None, 65536);
        await resp.Content.CopyToAsync(fs, ct);
        return true;
    });

    public Task<JsonObject> GetJson(string url, CancellationToken ct) => Send(async () =>
    {
        // Calls the URL directly, without the API headers. The appended tick value makes each
        // request URL unique.
        using var resp = await _http.GetAsync(url + (url.Contains('?') ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks, ct);
        resp.EnsureSuccessStatusCode();
        // A non-success status throws HttpRequestException, which Send reports as offline. Valid
        // JSON that is not an object yields an empty object.
        return (JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct)) as JsonObject) ?? new JsonObject();
    });

    public Task DownloadUrl(string url, string file, CancellationToken ct) => Send(async () =>
    {
        using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        using var fs = new FileStream(file, FileMode.Create, FileAccess.Write);
        await resp.Content.CopyToAsync(fs, ct);
        return true;
    });
}

/// <summary>
/// Missing nodes, missing keys or mismatched types give "", 0, false or an empty array instead of
/// throwing.
/// </summary>
public static class J
{
    public static string S(this JsonNode? n, string k) => n?[k]?.ToString() ?? "";
    /// <summary>
    /// Reads a JSON number, or a string that parses as a long, e.g. "42" gives 42 and "abc" gives
    /// 0.
    /// </summary>
    public static long L(this JsonNode? n, string k) => (n?[k] is JsonValue v && v.TryGetValue<long>(out var l)) ? l
        : long.TryParse(n?[k]?.ToString(), out var p) ? p : 0;
    public static int I(this JsonNode? n, string k) => (int)n.L(k);
    /// <summary>
    /// Accepts a JSON boolean or the strings "1" and "true". Anything else is false.
    /// </summary>
    public static bool B(this JsonNode? n, string k) => (n?[k] is JsonValue v && v.TryGetValue<bool>(out var b)) ? b : n?[k]?.ToString() is "1" or "true";
    /// <summary>
    /// A missing or non-array field yields a new JsonArray that is not attached to n.
    /// </summary>
    public static JsonArray A(this JsonNode? n, string k) => n?[k] as JsonArray ?? new JsonArray();
}
