/*
 * Reports whether one version string is newer than another; text that fails to parse on either
 * side counts as not newer.
 */
namespace MelneNix.Core;

/// <summary>
/// Verziók egymáshoz képesti rendezése ("0.4.1" &lt; "0.4.2" &lt; "0.5.0").
/// Hálózati hívást nem csinál.
/// </summary>
public static class VersionCompare
{
    public static bool IsNewer(string latest, string current) =>
        Version.TryParse(latest, out var l)
        && Version.TryParse(current, out var c)
        && l > c;
}
