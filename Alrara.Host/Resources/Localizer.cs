using System.Globalization;
using System.Resources;

namespace Alrara.Host.Resources;

/// <summary>The UI strings from Strings.resx (English is the neutral set; satellite cultures fall back to it).</summary>
public static class Localizer
{
    private static readonly ResourceManager Strings = new("Alrara.Host.Resources.Strings", typeof(Localizer).Assembly);

    /// <summary>Null follows the Windows UI language.</summary>
    public static CultureInfo? Culture { get; set; }

    /// <summary>A missing key shows as itself, so a gap is visible rather than blank.</summary>
    public static string Get(string key) => Strings.GetString(key, Culture) ?? key;

    public static string Format(string key, params object[] args) =>
        string.Format(Culture ?? CultureInfo.CurrentCulture, Get(key), args);
}
