using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using ObreVia.Resources;

namespace ObreVia.Foundation;

/// <summary>
/// The interface language. Strings look themselves up
/// (<see cref="Strings"/> is a <c>ResourceManager</c> over this binary's
/// embedded resources), so one assignment here is what retranslates them.
///
/// The language is chosen before the interface exists: the settings file is
/// read once at startup, and a setting changed in the window counts the
/// next time the application runs.
/// </summary>
public static class AppLanguage
{
    /// <summary>The language the interface is showing.</summary>
    public static CultureInfo Current { get; private set; } = CultureInfo.CurrentUICulture;

    /// <summary>The languages the interface can be shown in, by code and native name.</summary>
    public static readonly IReadOnlyList<(string Code, string Name)> Languages =
    [
        ("en",      "English"),
        ("de",      "Deutsch"),
        ("fr",      "Français"),
        ("es",      "Español"),
        ("it",      "Italiano"),
        ("pt-BR",   "Português (Brasil)"),
        ("ja",      "日本語"),
        ("zh-Hans", "简体中文"),
        ("zh-Hant", "繁體中文"),
        ("ko",      "한국어"),
        ("el",      "Ελληνικά"),
    ];

    /// <summary>
    /// This is the language the next run will use. It takes the stored setting, then the
    /// environment, then the process culture, and ignores any per-run override.
    /// </summary>
    public static CultureInfo Pending() => Culture(Preferences.Shared.Language) ?? FromEnvironment() ?? CultureInfo.CurrentUICulture;

    /// <summary>
    /// A language given for this run comes first. It is not stored, so the next run goes back to
    /// the setting.
    /// </summary>
    public static void Apply(string? forThisRun = null)
    {
        CultureInfo culture = Culture(forThisRun) ?? Culture(Preferences.Shared.Language) ?? FromEnvironment() ?? CultureInfo.CurrentUICulture;
        Current = culture;
        // The default covers threads that start later. The current thread is set directly because
        // it already has its culture.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
        // This is set explicitly so lookups use the chosen language whatever the calling thread's
        // culture.
        Strings.Culture = culture;
    }

    private static CultureInfo? Culture(string? name)
    {
        // Null, empty and unknown names all yield null, so each caller moves on to its next
        // fallback.
        if (string.IsNullOrEmpty(name))
            return null;
        CultureInfo culture;
        try
        {
            culture = CultureInfo.GetCultureInfo(name);
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
        // With ICU any well-formed tag ("system", "xx") makes a culture, so only an offered
        // language or a regional form of one ("de-AT") counts.
        for (CultureInfo c = culture; c.Name.Length > 0; c = c.Parent)
        {
            if (Languages.Any(language => string.Equals(language.Code, c.Name, StringComparison.OrdinalIgnoreCase)))
                return culture;
        }
        return null;
    }

    /// <summary>
    /// The system language from the usual locale environment variables, since a
    /// .NET process under GNOME does not see the locale the desktop has set.
    /// </summary>
    internal static CultureInfo? FromEnvironment()
    {
        // LANGUAGE comes first and may list several preferences separated by colons. The first
        // entry that names a known culture wins.
        foreach (string name in new[] { "LANGUAGE", "LC_ALL", "LC_MESSAGES", "LANG" })
        {
            string? value = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrEmpty(value))
                continue;
            foreach (string part in value.Split(':', StringSplitOptions.RemoveEmptyEntries))
            {
                CultureInfo? culture = FromLocale(part);
                if (culture is not null)
                    return culture;
            }
        }
        return null;
    }

    internal static CultureInfo? FromLocale(string locale)
    {
        // The "@" modifier is dropped as well, e.g. "sr_RS@latin" becomes "sr_RS".
        string tag = locale.Split('.', '@')[0];   // Drops the encoding, e.g. "de_DE.UTF-8".
        if (tag is "" or "C" or "POSIX")
            return null;                           // No locale set.

        // "de_DE" becomes "de-DE", the form the culture lookup expects.
        tag = tag.Replace('_', '-');
        tag = tag switch
        {
            // Traditional Chinese: Taiwan, Hong Kong and Macau use it.
            "zh-TW" or "zh-HK" or "zh-MO" => "zh-Hant",
            // Every other Chinese locale is simplified.
            "zh-CN" or "zh-SG" or "zh" => "zh-Hans",
            _ => tag,
        };
        return Culture(tag);                       // pt-BR is matched as written; another Portuguese falls back.
    }
}
