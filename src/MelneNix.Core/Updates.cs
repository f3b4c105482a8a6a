/*
 * Gatekeeps self-update downloads. A link must be an absolute HTTPS URL on the default port, with
 * no user info, pointing to one of a fixed set of hosts. A downloaded stream must match the
 * expected length and SHA-256.
 */
using System.Security.Cryptography;

namespace MelneNix.Core;

/// <summary>Frissítés-letöltés, a dolgok bizalmi oldalán.</summary>
public static class Updates
{
    static readonly string[] Hosts = { "app-backend.example", "downloads.example" };

    /// <summary>Extra ellenőrzés a szerverről érkező linkre.</summary>
    public static bool Allowed(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u)
        && u.Scheme == Uri.UriSchemeHttps && u.IsDefaultPort && u.UserInfo.Length == 0
        && Hosts.Contains(u.Host, StringComparer.OrdinalIgnoreCase);

    /// <summary>SHA-256-os ellenőrzés stream-en.</summary>
    public static bool Matches(Stream file, long size, string sha256)
    {
        // The cheap length check runs before hashing; the stream must be seekable, since Length
        // and Position are used.
        if (string.IsNullOrWhiteSpace(sha256) || file.Length != size) return false;
        file.Position = 0;
        // The comparison ignores letter case and surrounding whitespace in the expected hash.
        return string.Equals(Convert.ToHexString(SHA256.HashData(file)), sha256.Trim(),
                             StringComparison.OrdinalIgnoreCase);
    }
}
