/*
 * The web service client through ApiClient's HttpMessageHandler parameter: pairing, the account,
 * upload, live send, the latest release and the games list; and the publish time of an upload.
 */
using System.Net;
using System.Text.Json;
using MelneNix.Core;

namespace MelneNix.Tests;

public class ApiClientTests
{
    /// <summary>Answers each request with the next status and body, and keeps what was sent.</summary>
    sealed class Server(params (HttpStatusCode Status, string? Body)[] answers) : HttpMessageHandler
    {
        int _next;
        public List<(HttpRequestMessage Request, string? Body)> Sent { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Sent.Add((request, request.Content == null ? null : await request.Content.ReadAsStringAsync(ct)));
            var (status, body) = answers[Math.Min(_next++, answers.Length - 1)];
            return new HttpResponseMessage(status) { Content = new StringContent(body ?? "") };
        }
    }

    static ApiClient Client(Server server, string? token = null) => new("http://127.0.0.1:5080/", server) { Token = token };

    [Fact]
    public async Task Pairing_starts_polls_until_confirmed_and_fails_on_an_expired_code()
    {
        var server = new Server(
            (HttpStatusCode.OK, """{"kod":"QWE789","titok":"s","lejar_mp":300}"""),
            (HttpStatusCode.OK, """{"kesz":false}"""),
            (HttpStatusCode.OK, """{"kesz":true,"token":"tk","becenev":"Pilóta"}"""),
            (HttpStatusCode.NotFound, null));
        var api = Client(server);
        var start = await api.StartPairingAsync("GEP");
        Assert.Equal(("QWE789", 300), (start.Kod, start.LejarMp));
        Assert.False((await api.PollPairingAsync(start)).Kesz);
        Assert.Equal("tk", (await api.PollPairingAsync(start)).Token);
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.PollPairingAsync(start));

        Assert.Equal("http://127.0.0.1:5080/api/app/parositas", server.Sent[0].Request.RequestUri!.ToString());
        Assert.Equal("""{"nev":"GEP"}""", server.Sent[0].Body);
        Assert.Equal("""{"kod":"QWE789","titok":"s"}""", server.Sent[1].Body);
    }

    [Fact]
    public async Task The_account_is_read_with_the_token_and_401_gives_null()
    {
        var server = new Server((HttpStatusCode.OK, """{"becenev":"P","nev":"Pál","szint":"pro"}"""), (HttpStatusCode.Unauthorized, null));
        var api = Client(server, "tk");
        var me = (await api.MeAsync())!;
        Assert.Equal(("P", "Pro", false), (me.Becenev, me.SzintNev, me.Admin));
        Assert.Equal("Bearer tk", server.Sent[0].Request.Headers.Authorization!.ToString());
        Assert.Null(await api.MeAsync());
        await Assert.ThrowsAsync<HttpRequestException>(() => Client(new Server((HttpStatusCode.InternalServerError, null))).MeAsync());
    }

    [Fact]
    public async Task Upload_sends_the_wire_names_and_reports_failures()
    {
        var server = new Server((HttpStatusCode.OK, """{"ok":true,"id":"m1","kozzetetel":"2026-12-20T08:30:00Z"}"""),
                                (HttpStatusCode.InternalServerError, null),
                                (HttpStatusCode.BadGateway, "<html>Bad Gateway</html>"));
        var api = Client(server, "tk");
        var upload = new MeasurementUpload { AtlagFps = 120.5, Jatek = "Játék", Felbontas = "2560x1440", Gep = new MachineInfo { Nev = "GEP" } };
        var ok = await api.UploadAsync(upload);
        Assert.Equal((true, "m1", "2026-12-20T08:30:00Z"), (ok.Ok, ok.Id, ok.Kozzetetel));

        var body = JsonDocument.Parse(server.Sent[0].Body!).RootElement;
        Assert.Equal(120.5, body.GetProperty("atlag_fps").GetDouble());
        Assert.Equal("2560x1440", body.GetProperty("felbontas").GetString());
        Assert.Equal("GEP", body.GetProperty("gep").GetProperty("nev").GetString());
        Assert.Equal("0.1.0", body.GetProperty("app_verzio").GetString());
        Assert.False(body.TryGetProperty("publikalas", out _));

        var failed = await api.UploadAsync(upload);
        Assert.Equal((false, "HTTP 500"), (failed.Ok, failed.Hiba));
        var notJson = await api.UploadAsync(upload);
        Assert.Equal((false, "HTTP 502"), (notJson.Ok, notJson.Hiba));
    }

    [Fact]
    public async Task Live_send_reports_failure_as_false()
    {
        var sample = new LiveSample(144, 6.9, 98, 87, 41, 6.2, "Játék", true);
        var server = new Server((HttpStatusCode.OK, null), (HttpStatusCode.BadGateway, null));
        var api = Client(server, "tk");
        Assert.True(await api.SendLiveAsync(sample));
        Assert.Equal(144, JsonDocument.Parse(server.Sent[0].Body!).RootElement.GetProperty("fps").GetDouble());
        Assert.False(await api.SendLiveAsync(sample));
        Assert.False(await new ApiClient("http://127.0.0.1:9/", new Refusing()).SendLiveAsync(sample));
    }

    sealed class Refusing : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => throw new HttpRequestException("refused");
    }

    [Fact]
    public async Task Latest_release_and_games_list_are_read()
    {
        var server = new Server(
            (HttpStatusCode.OK, """{"verzio":"0.2.0","datum":"2026-12-01","url":"https://downloads.example/","telepito":{"url":"https://downloads.example/s.exe","meret":5,"sha256":"ab"}}"""),
            (HttpStatusCode.NotFound, null),
            (HttpStatusCode.OK, """[{"nev":"Counter-Strike 2","exe":["cs2.exe"]}]"""));
        var api = Client(server);
        var release = (await api.LatestAsync())!;
        Assert.Equal(("0.2.0", 5L), (release.Verzio, release.Telepito!.Meret));
        Assert.Null(await api.LatestAsync());
        var game = Assert.Single(await api.GamesAsync());
        Assert.Equal(("Counter-Strike 2", "cs2.exe"), (game.Nev, game.Exe.Single()));
    }

    [Fact]
    public void PublishTime_accepts_a_future_time_and_explains_the_rest()
    {
        var now = new DateTime(2026, 12, 15, 9, 29, 0, DateTimeKind.Local);
        var (iso, error) = PublishTime.Parse(now.Date.AddDays(1), "09.30", now);
        Assert.Null(error);
        Assert.Equal(now.Date.AddDays(1).AddHours(9.5), DateTime.Parse(iso!).ToLocalTime());
        Assert.EndsWith("Z", iso);
        Assert.NotNull(PublishTime.Parse(null, "09:30", now).Error);
        Assert.NotNull(PublishTime.Parse(now.Date, "25:00", now).Error);
        Assert.NotNull(PublishTime.Parse(now.Date, "9:30", now).Error);   // one minute ahead
        Assert.NotNull(PublishTime.Parse(now.Date.AddYears(2), "9:30", now).Error);
    }
}
