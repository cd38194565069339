using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

/// <summary>
/// Table/key constants for string-table lookups.
/// </summary>
public static class Strings
{
    /// <summary>Shared-table name.</summary>
    public const string Table = "Bridge";

    private static StringTable table;
    private static UnityEngine.Localization.Locale tableLocale;

    /// <summary>Entry text for a key in the selected locale, or the key
    /// itself when the entry is missing.</summary>
    public static string Get(string key)
    {
        var locale = LocalizationSettings.SelectedLocale;
        // The table is cached per locale and fetched again when the selection changes. A table
        // that fails to load stays null and is requested again on the next call.
        if (table == null || tableLocale != locale)
        {
            table = LocalizationSettings.StringDatabase.GetTable(Table, locale);
            tableLocale = locale;
        }

        // A missing table or entry returns the key unchanged, so callers always get a non-null
        // string for a non-null key.
        var entry = table != null ? table.GetEntry(key) : null;
        if (entry == null)
        {
            return key;
        }
        return entry.Value;
    }

    /// <summary>Whether the selected locale is Simplified Chinese.</summary>
    public static bool IsChinese
    {
        get
        {
            var locale = LocalizationSettings.SelectedLocale;
            // The code must match exactly; a regional variant code does not count. No selected
            // locale gives false.
            return locale != null && locale.Identifier.Code == "zh-Hans";
        }
    }

    /// <summary>Whether the selected locale is Japanese.</summary>
    public static bool IsJapanese
    {
        get
        {
            var locale = LocalizationSettings.SelectedLocale;
            return locale != null && locale.Identifier.Code == "ja";
        }
    }
}
