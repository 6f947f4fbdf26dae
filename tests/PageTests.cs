/*
 * Checks the local page server on an unregistered setup. The root serves HTML that loads app.js,
 * the script comes with a JavaScript content type, and the status API refuses a request without a
 * token.
 */
namespace DalneRix.Tests;

[Collection("server")]
public sealed class PageTests(ServerFixture s)
{
    [Fact]
    public async Task PageIsServedAndTheApiWantsTheToken()
    {
        using var a = new Pc(s.Url);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{a.Ui.Port}") };
        var page = await http.GetAsync("/");
        Assert.Equal("text/html; charset=utf-8", page.Content.Headers.ContentType!.ToString());
        Assert.Contains("app.js", await page.Content.ReadAsStringAsync());
        var js = await http.GetAsync("/app.js");
        Assert.Equal("text/javascript; charset=utf-8", js.Content.Headers.ContentType!.ToString());
        // The client sets no headers and posts empty content, so the 401 answers the missing
        // token.
        Assert.Equal(401, (int)(await http.PostAsync("/api/status", null)).StatusCode);
    }
}
