/*
 * Describes a country by code, Russian and English names and optional coordinates, and displays it
 * by its Russian name.
 */
using System;

namespace ProxySwitcher.Core;

public sealed record CountryInfo(
    string Code,
    string RussianName,
    string EnglishName,
    double? Latitude = null,
    double? Longitude = null)
{
    /// <summary>
    /// Code "DE" yields Assets/Flags/de.png.
    /// </summary>
    public string FlagAssetPath => $"Assets/Flags/{Code.ToLowerInvariant()}.png";

    public override string ToString() => RussianName;
}
