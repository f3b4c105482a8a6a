/*
 * Wraps the service's JSON endpoints over a single HttpClient: device pairing, the signed-in user,
 * measurement uploads, live monitor samples, release info and the known games list. Every request
 * is built by Req, which adds the Bearer token when Token is set and serialises any body with the
 * shared options. Pairing takes two calls: StartPairingAsync returns a code and secret, which
 * PollPairingAsync sends back. The methods handle failure differently: some throw on a non-success
 * status, and others return null, false or a result object.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelneNix.Core;

/// <summary>
/// JSON-API kliens. Egyedi HttpMessageHandler a konstruktorban adható át.
/// </summary>
public sealed class ApiClient
{
    private readonly HttpClient _http;
    public string? Token { get; set; }

    public ApiClient(string baseUrl, HttpMessageHandler? handler = null)
    {
        _http = handler != null ? new HttpClient(handler) : new HttpClient();
        // Trimming and then adding exactly one slash makes relative paths such as "api/app/en"
        // append to the base path rather than replace its last segment.
        _http.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
        _http.Timeout = TimeSpan.FromSeconds(20);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("MelneNix/0.1");
    }

    private HttpRequestMessage Req(HttpMethod m, string path, object? body = null)
    {
        var req = new HttpRequestMessage(m, path);
        // Token is read on every request, so setting it after pairing affects all later calls
        // without rebuilding the client.
        if (Token != null) req.Headers.Authorization = new("Bearer", Token);
        if (body != null) req.Content = JsonContent.Create(body, options: Json);
        return req;
    }

    /// <summary>
    /// The returned PairingStart carries the Kod and Titok values that PollPairingAsync needs.
    /// </summary>
    public async Task<PairingStart> StartPairingAsync(string deviceName, CancellationToken ct = default)
    {
        using var res = await _http.SendAsync(Req(HttpMethod.Post, "api/app/parositas", new { nev = deviceName }), ct);
        res.EnsureSuccessStatusCode();
        return (await res.Content.ReadFromJsonAsync<PairingStart>(ct))!;
    }

    /// <exception cref="InvalidOperationException">A kód lejárt (HTTP 404).</exception>
    public async Task<PairingState> PollPairingAsync(PairingStart p, CancellationToken ct = default)
    {
        using var res = await _http.SendAsync(Req(HttpMethod.Post, "api/app/parositas/allapot",
            new { kod = p.Kod, titok = p.Titok }), ct);
        // 404 is checked before EnsureSuccessStatusCode, so an expired code surfaces as
        // InvalidOperationException instead of HttpRequestException.
        if (res.StatusCode == System.Net.HttpStatusCode.NotFound)
            throw new InvalidOperationException("A párosító kód lejárt. Kérj újat.");
        res.EnsureSuccessStatusCode();
        return (await res.Content.ReadFromJsonAsync<PairingState>(ct))!;
    }

    /// <summary>Üres válasz / hibás HTTP esetén null — hívó dönti el, hogy ez hiba-e.</summary>
    public async Task<ReleaseInfo?> LatestAsync(CancellationToken ct = default)
    {
        using var res = await _http.SendAsync(Req(HttpMethod.Get, "api/app/verzio"), ct);
        if (!res.IsSuccessStatusCode) return null;
        return await res.Content.ReadFromJsonAsync<ReleaseInfo>(ct);
    }

    /// <exception cref="HttpRequestException">Hálózati hiba.</exception>
    public async Task<Me?> MeAsync(CancellationToken ct = default)
    {
        using var res = await _http.SendAsync(Req(HttpMethod.Get, "api/app/en"), ct);
        // A 401 yields null, while every other failure status throws.
        if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized) return null;
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadFromJsonAsync<Me>(ct);
    }

    public async Task<UploadResult> UploadAsync(MeasurementUpload m, CancellationToken ct = default)
    {
        using var res = await _http.SendAsync(Req(HttpMethod.Post, "api/app/meres", m), ct);
        // The body is parsed whatever the status; an empty or non-JSON body or a null result is
        // replaced, with a message such as "HTTP 500".
        var body = await res.Content.ReadAsStringAsync(ct);
        UploadResult? result = null;
        try { if (!string.IsNullOrWhiteSpace(body)) result = JsonSerializer.Deserialize<UploadResult>(body, JsonSerializerOptions.Web); }
        catch (JsonException) { }
        return result ?? new UploadResult(false, null, null, $"HTTP {(int)res.StatusCode}", null);
    }

    /// <summary>Élő gép-monitor minta. Hálózati hiba vagy sikertelen HTTP-válasz → false.</summary>
    public async Task<bool> SendLiveAsync(LiveSample sample, CancellationToken ct = default)
    {
        try
        {
            using var res = await _http.SendAsync(Req(HttpMethod.Post, "api/app/elo", sample), ct);
            return res.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return false; }
    }

    public async Task StopLiveAsync(CancellationToken ct = default)
    {
        try
        {
            // Ending the live stream reuses the live endpoint with a vege flag; the response
            // status, network errors and timeouts are all ignored.
            using var res = await _http.SendAsync(Req(HttpMethod.Post, "api/app/elo", new { vege = true }), ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
    }

    /// <summary>Az ismert játékok listája (process-felismeréshez).</summary>
    public async Task<List<GameInfo>> GamesAsync(CancellationToken ct = default)
    {
        var list = await _http.GetFromJsonAsync<List<GameDto>>("api/jatekok", ct) ?? new();
        // A null response body yields an empty list.
        return list.Select(g => new GameInfo(g.Nev, g.Exe)).ToList();
    }

    /// <summary>
    /// Null properties are left out of request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private sealed record GameDto(
        [property: JsonPropertyName("nev")] string Nev,
        [property: JsonPropertyName("exe")] string[] Exe);
}
