// Stands in for Unity's Localization package: locales and string tables, read from the player's tab-separated table files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code) { Code = code; }
        public string Code { get; }
    }

    public class Locale
    {
        /// <summary>
        /// Unity's Locale is a ScriptableObject made through Locale.CreateLocale; this stub gives
        /// it a plain constructor taking the code.
        /// </summary>
        public Locale(string code) { Identifier = new LocaleIdentifier(code); }
        public LocaleIdentifier Identifier { get; }
        public override string ToString() => Identifier.Code;
    }
}

namespace UnityEngine.Localization.Tables
{
    public class StringTableEntry
    {
        internal StringTableEntry(string key, string value) { Key = key; Value = value; }
        public string Key { get; }
        public string Value { get; }
    }

    public class StringTable
    {
        internal readonly Dictionary<string, StringTableEntry> entries = new Dictionary<string, StringTableEntry>();
        public StringTableEntry GetEntry(string key) => entries.TryGetValue(key, out StringTableEntry e) ? e : null;
    }
}

namespace UnityEngine.Localization.Settings
{
    public class LocalesProvider
    {
        public List<Locale> Locales { get; } = new List<Locale>();
    }

    public class LocalizedStringDatabase
    {
        readonly Dictionary<(string, string), StringTable> tables = new Dictionary<(string, string), StringTable>();

        // A table file holds every locale as a column: "key", then one column per locale code.
        public StringTable GetTable(string tableReference, Locale locale = null)
        {
            locale = locale ?? LocalizationSettings.SelectedLocale;
            if (locale == null) return null;
            var key = (tableReference, locale.Identifier.Code);
            // The project also reads strings from worker threads.
            lock (tables)
            {
                if (tables.TryGetValue(key, out StringTable cached)) return cached;
                StringTable table = Load(tableReference, locale.Identifier.Code);
                // A missing table is looked for again on the next call.
                if (table != null) tables[key] = table;
                return table;
            }
        }

        static StringTable Load(string tableReference, string code)
        {
            string[] lines = LocalizationSettings.ReadTable(tableReference);
            if (lines == null) return null;
            int column = Array.IndexOf(lines[0].Split('\t'), code);
            if (column < 1) return null;
            var table = new StringTable();
            for (int i = 1; i < lines.Length; i++)
            {
                string[] cells = lines[i].Split('\t');
                // A blank cell is an untranslated entry, which the locale's table does not hold.
                if (cells.Length > column && cells[column].Length > 0)
                    table.entries[cells[0]] = new StringTableEntry(cells[0], cells[column]);
            }
            return table;
        }
    }

    public static class LocalizationSettings
    {
        static LocalesProvider available;
        static Locale selected;

        public static event Action<Locale> SelectedLocaleChanged;
        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();

        // The locales are the columns of the player's table files; the first column is the default.
        public static LocalesProvider AvailableLocales
        {
            get
            {
                if (available != null) return available;
                available = new LocalesProvider();
                string dir = Path.Combine(Application.dataPath, "Localization");
                string[] files = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.tsv") : new string[0];
                Array.Sort(files, StringComparer.Ordinal);
                if (files.Length > 0)
                {
                    string[] header = ReadTable(Path.GetFileNameWithoutExtension(files[0]))[0].Split('\t');
                    for (int i = 1; i < header.Length; i++) available.Locales.Add(new Locale(header[i]));
                }
                // Unity picks the startup locale through its startup selectors, such as the system
                // language or a command-line argument. Here it is always the first locale column
                // of the alphabetically first table file.
                if (available.Locales.Count > 0) selected = available.Locales[0];
                return available;
            }
        }

        public static Locale SelectedLocale
        {
            get { _ = AvailableLocales; return selected; }
            set
            {
                _ = AvailableLocales;
                if (value == selected) return;
                selected = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }

        internal static string[] ReadTable(string tableName)
        {
            string file = Path.Combine(Application.dataPath, "Localization", tableName + ".tsv");
            if (!File.Exists(file)) return null;
            string[] lines = File.ReadAllText(file, Encoding.UTF8).Replace("\r", "").Split('\n');
            return lines.Length > 0 && lines[0].Length > 0 ? lines : null;
        }
    }
}
