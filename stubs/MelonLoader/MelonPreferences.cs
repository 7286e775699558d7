// Stand-in for MelonLoader's MelonPreferences: categories of typed entries kept in
// UserData/MelonPreferences.cfg as TOML (a table per category, a key per entry), written and read
// back through Tomlet. Entry types are those the mod uses: bool, int, float and enums (by name).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MelonLoader.Utils;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> _categories = new List<MelonPreferences_Category>();

        public static string FilePath
        {
            get { return Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg"); }
        }

        // As in MelonLoader, asking again for an identifier gives the category already made.
        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            foreach (MelonPreferences_Category c in _categories)
            {
                if (c.Identifier == identifier)
                {
                    return c;
                }
            }
            var category = new MelonPreferences_Category(identifier);
            _categories.Add(category);
            return category;
        }

        // For hosts and tests: forget every category and entry in memory, so the next mod started
        // in this process reads its values from the file as a fresh game start would.
        public static void ResetForHost()
        {
            _categories.Clear();
        }

        // The file as it is now; a missing or unreadable file counts as empty.
        internal static TomlDocument ReadDocument()
        {
            string path = FilePath;
            if (!File.Exists(path))
            {
                return TomlDocument.CreateEmpty();
            }
            try
            {
                return new TomlParser().Parse(File.ReadAllText(path));
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Could not read " + path + ": " + e.Message);
                return TomlDocument.CreateEmpty();
            }
        }
    }

    public class MelonPreferences_Category
    {
        private readonly List<MelonPreferences_Entry> _entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier)
        {
            Identifier = identifier;
        }

        public string Identifier { get; }

        // A value already saved under this key replaces the default, so settings survive a
        // restart. Registering a known key again gives the same entry.
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue, string displayName)
        {
            foreach (MelonPreferences_Entry e in _entries)
            {
                if (e.Identifier == identifier)
                {
                    if (e is MelonPreferences_Entry<T> same)
                    {
                        return same;
                    }
                    throw new InvalidOperationException("Entry " + identifier + " already exists with another type.");
                }
            }
            var entry = new MelonPreferences_Entry<T>(identifier, defaultValue);
            TomlDocument doc = MelonPreferences.ReadDocument();
            if (doc.TryGetValue(Identifier, out TomlValue t) && t is TomlTable table
                && table.TryGetValue(identifier, out TomlValue saved))
            {
                // A saved value of the wrong type is ignored and the default kept.
                entry.TryRead(saved);
            }
            _entries.Add(entry);
            return entry;
        }

        // Other categories and unknown keys already in the file are kept.
        public void SaveToFile(bool printmsg = true)
        {
            TomlDocument doc = MelonPreferences.ReadDocument();
            TomlTable table;
            if (doc.TryGetValue(Identifier, out TomlValue t) && t is TomlTable existing)
            {
                table = existing;
            }
            else
            {
                table = new TomlTable();
                doc.PutValue(Identifier, table);
            }
            // Written as a [section] rather than an inline table, so the file stays readable.
            table.ForceNoInline = true;
            foreach (MelonPreferences_Entry e in _entries)
            {
                table.PutValue(e.Identifier, e.ToToml());
            }
            string path = MelonPreferences.FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, doc.SerializedValue);
            if (printmsg)
            {
                MelonLogger.Msg("Preferences saved to " + path);
            }
        }
    }

    // The untyped part, so a category can hold entries of any type.
    public abstract class MelonPreferences_Entry
    {
        protected MelonPreferences_Entry(string identifier)
        {
            Identifier = identifier;
        }

        public string Identifier { get; }

        internal abstract TomlValue ToToml();
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T defaultValue)
            : base(identifier)
        {
            DefaultValue = defaultValue;
            Value = defaultValue;
        }

        public T Value { get; set; }
        public T DefaultValue { get; }

        public void ResetToDefault()
        {
            Value = DefaultValue;
        }

        internal override TomlValue ToToml()
        {
            object v = Value;
            switch (v)
            {
                case bool b:
                    return TomlBoolean.ValueOf(b);
                case int i:
                    return new TomlLong(i);
                case float f:
                    // Through the shortest invariant text, so 0.06f is saved as 0.06 and not as
                    // the double nearest to the float.
                    return new TomlDouble(double.Parse(f.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture));
                case Enum e:
                    return new TomlString(e.ToString());
            }
            throw new NotSupportedException("Preference type " + typeof(T).Name + " is not supported.");
        }

        internal bool TryRead(TomlValue value)
        {
            Type type = typeof(T);
            object read = null;
            if (type == typeof(bool) && value is TomlBoolean b)
            {
                read = b.Value;
            }
            else if (type == typeof(int) && value is TomlLong l && l.Value >= int.MinValue && l.Value <= int.MaxValue)
            {
                read = (int)l.Value;
            }
            else if (type == typeof(float) && value is TomlDouble d)
            {
                read = (float)d.Value;
            }
            else if (type == typeof(float) && value is TomlLong whole)
            {
                // A hand-edited "3" for a float is still a number.
                read = (float)whole.Value;
            }
            else if (type.IsEnum && value is TomlString s
                     && Enum.TryParse(type, s.Value, true, out object parsed) && Enum.IsDefined(type, parsed))
            {
                read = parsed;
            }
            if (read == null)
            {
                return false;
            }
            Value = (T)read;
            return true;
        }
    }
}
