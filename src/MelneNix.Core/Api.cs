/*
 * Defines the JSON responses the client reads from its service: the user profile, the pairing
 * start and status, and the latest release with an optional installer. Each positional record
 * binds its properties to lowercase JSON names through JsonPropertyName, and parameters with
 * defaults may be omitted.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelneNix.Core;

// ---- Válaszok ----
public sealed record Me(
    [property: JsonPropertyName("becenev")] string Becenev,
    [property: JsonPropertyName("nev")] string Nev,
    [property: JsonPropertyName("szint")] string? Szint = null,
    [property: JsonPropertyName("admin")] bool Admin = false)
{
    /// <summary>
    /// Null or any unrecognised tier code gives an empty label; "pro", for example, gives "Pro".
    /// </summary>
    public string SzintNev => Szint switch
    {
        "tamogato" => "Támogató",
        "pro" => "Pro",
        "uzleti" => "Üzleti",
        _ => ""
    };
}

public sealed record PairingStart(
    [property: JsonPropertyName("kod")] string Kod,
    [property: JsonPropertyName("titok")] string Titok,
    [property: JsonPropertyName("lejar_mp")] int LejarMp);

/// <summary>
/// Token and Becenev are nullable, so they may be absent while Kesz is false.
/// </summary>
public sealed record PairingState(
    [property: JsonPropertyName("kesz")] bool Kesz,
    [property: JsonPropertyName("token")] string? Token,
    [property: JsonPropertyName("becenev")] string? Becenev);

public sealed record ReleaseInfo(
    [property: JsonPropertyName("verzio")] string Verzio,
    [property: JsonPropertyName("datum")] string Datum,
    [property: JsonPropertyName("url")] string Url,
    // A telepítő fájl, ha a kiadvány tartalmaz ilyet (nincs → null).
    [property: JsonPropertyName("telepito")] ReleaseFile? Telepito = null);

/// <summary>
/// Meret is a long so sizes beyond the int range still fit.
/// </summary>
public sealed record ReleaseFile(
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("meret")] long Meret,
    [property: JsonPropertyName("sha256")] string Sha256);
