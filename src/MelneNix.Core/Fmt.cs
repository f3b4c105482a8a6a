/*
 * Formats numbers as invariant-culture strings for display and rounds gigabyte sizes to two
 * decimals.
 */
using System.Globalization;

namespace MelneNix.Core;

/// <summary>
/// Int uses the default to-even rounding of Math.Round, so 2.5 gives "2", while the gigabyte
/// methods round midpoints away from zero.
/// </summary>
public static class Fmt
{
    /// <summary>Max 2 tizedes, felesleges 0-k nélkül, invariant formátumban: "16.49", "33", "0.5".</summary>
    public static string Gb(double gb) =>
        Math.Round(gb, 2, MidpointRounding.AwayFromZero).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Egészre kerekítve: "2933", "8".</summary>
    public static string Int(double v) => Math.Round(v).ToString("0", CultureInfo.InvariantCulture);

    /// <summary>2 tizedesre kerekít; null esetén null. Megjelenítés: <see cref="Gb"/>.</summary>
    public static double? RoundGb(double? gb) =>
        gb is { } v ? Math.Round(v, 2, MidpointRounding.AwayFromZero) : null;
}
