/*
 * STAND-IN for the project's web service, which cannot be had here: a minimal API that keeps its
 * state in memory and answers the calls of ApiClient and MainWindow (pairing, account, measurement
 * upload, live samples, latest release, known games). The device page stands in for signing in and
 * confirming a pairing. Accounts are always free (no subscription level): billing is not stood in.
 * Start: dotnet run --project stubs/server -- --urls http://127.0.0.1:5080 [--kiadas release.json]
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelneNix.Core;

var app = WebApplication.CreateBuilder(args).Build();
var pairings = new ConcurrentDictionary<string, Pairing>();
var accounts = new ConcurrentDictionary<string, string>();   // token → device name
var uploads = new ConcurrentDictionary<string, MeasurementUpload>();
JsonElement? live = null;
const string Becenev = "Pilóta";   // the stood-in sign-in gives every account this nickname

string? Account(HttpRequest request)
{
    var auth = request.Headers.Authorization.ToString();
    return auth.StartsWith("Bearer ") && accounts.ContainsKey(auth[7..]) ? auth[7..] : null;
}

Pairing? Open(string? kod) =>
    kod != null && pairings.TryGetValue(kod, out var p) && p.Expires > DateTime.UtcNow ? p : null;

app.MapGet("/", () => "MelneNix szerver (helyettesítő)");
app.MapGet("/elofizetes", () => "Előfizetés: ez a helyettesítő szerver nem árul csomagot.");

app.MapPost("/api/app/parositas", (PairingRequest r) =>
{
    var kod = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6);
    var pairing = new Pairing(r.Nev, RandomNumberGenerator.GetHexString(32), DateTime.UtcNow.AddMinutes(10));
    pairings[kod] = pairing;
    return new { kod, titok = pairing.Titok, lejar_mp = 600 };
});

app.MapGet("/eszkoz", (string? kod) =>
{
    if (Open(kod) is not { } p) return Results.NotFound("Ismeretlen vagy lejárt kód.");
    p.Token ??= RandomNumberGenerator.GetHexString(40);
    accounts[p.Token] = p.Nev;
    return Results.Text($"A(z) {kod} kód megerősítve: a(z) {p.Nev} gép párosítva. Visszatérhetsz az appba.");
});

app.MapPost("/api/app/parositas/allapot", (PairingPoll r) =>
{
    if (Open(r.Kod) is not { } p || p.Titok != r.Titok) return Results.NotFound();
    return Results.Ok(p.Token == null ? new { kesz = false, token = (string?)null, becenev = (string?)null }
                                      : new { kesz = true, token = (string?)p.Token, becenev = (string?)Becenev });
});

app.MapGet("/api/app/en", (HttpRequest request) =>
    Account(request) is { } token
        ? Results.Ok(new { becenev = Becenev, nev = accounts[token], szint = (string?)null, admin = false })
        : Results.Unauthorized());

app.MapPost("/api/app/meres", (HttpRequest request, MeasurementUpload m) =>
{
    if (Account(request) == null) return Results.Unauthorized();
    var hiba = string.IsNullOrWhiteSpace(m.Jatek) ? "Hiányzik a játék neve."
        : !(m.AtlagFps > 0 && m.Low1Fps > 0 && m.Low01Fps > 0) ? "Az FPS-értékeknek pozitívnak kell lenniük."
        : m.IdotartamMp < MeasurementResult.MinSeconds ? $"A mérés legalább {MeasurementResult.MinSeconds} másodperces legyen."
        : !Regex.IsMatch(m.Felbontas, @"^\d{3,5}x\d{3,5}$") ? "A felbontás alakja például 2560x1440."
        : null;
    if (hiba != null) return Results.BadRequest(new { ok = false, hiba });
    var id = Guid.NewGuid().ToString("N");
    uploads[id] = m;
    return Results.Ok(new { ok = true, id, kozzetetel = m.Publikalas });
});

app.MapPost("/api/app/elo", (HttpRequest request, JsonElement sample) =>
{
    if (Account(request) == null) return Results.Unauthorized();
    live = sample.TryGetProperty("vege", out var end) && end.ValueKind == JsonValueKind.True ? null : sample.Clone();
    return Results.Ok();
});

app.MapGet("/elo/beallitas", () => live is { } s ? "Élő adat: " + s.GetRawText() : "Nincs élő adat.");

app.MapGet("/api/app/verzio", (IConfiguration config) =>
    config["kiadas"] is { } file && File.Exists(file)
        ? Results.Text(File.ReadAllText(file), "application/json")
        : Results.NotFound());

app.MapGet("/api/jatekok", () =>
    Results.Text(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "jatekok.json")), "application/json"));

app.Run();

record PairingRequest(string Nev);
record PairingPoll(string Kod, string Titok);

/// <summary>A pairing waiting for its device page; Token is set once it is confirmed.</summary>
sealed class Pairing(string nev, string titok, DateTime expires)
{
    public string Nev { get; } = nev;
    public string Titok { get; } = titok;
    public DateTime Expires { get; } = expires;
    public string? Token { get; set; }
}
