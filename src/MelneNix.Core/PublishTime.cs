/*
 * Validates a publish time entered as a local date plus "H:mm" text against the current local
 * time. It returns either the time as a UTC ISO 8601 string or a user-facing error message, never
 * both.
 */
using System.Globalization;

namespace MelneNix.Core;

/// <summary>
/// Közzététel időpontja.
///
/// A felület a saját helyi idejében kéri be ("09:30"), a tárolt érték viszont UTC-s ISO.
/// </summary>
public static class PublishTime
{
    public static readonly TimeSpan MinAhead = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan MaxAhead = TimeSpan.FromDays(365);

    /// <summary>
    /// A beadott helyi dátum (naptárválasztó) és idő ("9:30", "09.30" is) összefésülése; az eredmény
    /// UTC-s ISO-ban, vagy szövegesen az ok, miért nem jó.
    /// </summary>
    public static (string? Iso, string? Error) Parse(DateTime? localDate, string? hhmm, DateTime nowLocal)
    {
        if (localDate is null) return (null, "Add meg a közzététel dátumát.");
        // Dots become colons, so "09.30" and "9:30" both parse; null becomes empty text and fails
        // the format check.
        string t = (hhmm ?? "").Trim().Replace('.', ':');
        if (!TimeSpan.TryParseExact(t, new[] { @"h\:mm", @"hh\:mm" }, CultureInfo.InvariantCulture,
                                    out var time) || time < TimeSpan.Zero || time >= TimeSpan.FromHours(24))
            return (null, "Az idő formátuma ÓÓ:PP legyen (pl. 09:30).");

        // Only the calendar day of localDate is kept. For example, 9:30 today checked at 9:29 is 1
        // minute ahead, below MinAhead, and is rejected.
        var wall = DateTime.SpecifyKind(localDate.Value.Date + time, DateTimeKind.Local);
        var ahead = wall - nowLocal;
        if (ahead < MinAhead) return (null, "A közzététel időpontja a jövőben kell legyen.");
        if (ahead > MaxAhead) return (null, "A közzététel legfeljebb 1 évre előre időzíthető.");

        // A UTC DateTime formatted with "o" ends in Z.
        return (wall.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture), null);
    }
}
