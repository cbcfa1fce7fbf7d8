// Stand-in for BepInEx.Configuration.ConfigFile and ConfigEntry<T>: settings kept in a plain ini-like .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        /// <summary>Values read from the file by (section, key), also those no entry is bound to.</summary>
        private readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>Returns the entry for section/key, creating it with the file's value or the default, and saves the file.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var entry = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (entry != null) return (ConfigEntry<T>)entry;
            entries.Add(entry = new ConfigEntry<T> { File = this, Section = section, Key = key, Description = description, Type = typeof(T), DefaultValue = defaultValue, Boxed = defaultValue });
            if (fileValues.TryGetValue((section, key), out string text)) entry.SetText(text);
            Save();
            return (ConfigEntry<T>)entry;
        }

        /// <summary>Reads the file again; bound entries take its values.</summary>
        public void Reload()
        {
            fileValues.Clear();
            string section = "";
            foreach (string line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && equals > 0) fileValues[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
            foreach (var entry in entries)
                if (fileValues.TryGetValue((entry.Section, entry.Key), out string text)) entry.SetText(text);
        }

        /// <summary>Writes the bound entries, and the keys read from the file that nothing is bound to, by section.</summary>
        public void Save()
        {
            var text = new StringBuilder();
            var unbound = fileValues.Where(v => !entries.Any(e => (e.Section, e.Key) == v.Key)).ToList();
            foreach (string section in entries.Select(e => e.Section).Concat(unbound.Select(v => v.Key.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                text.AppendLine("[" + section + "]").AppendLine();
                foreach (var entry in entries.Where(e => e.Section == section))
                {
                    if (!string.IsNullOrEmpty(entry.Description)) text.AppendLine("## " + entry.Description);
                    text.AppendLine("# Setting type: " + entry.Type.Name).AppendLine("# Default value: " + Text(entry.DefaultValue));
                    text.AppendLine(entry.Key + " = " + Text(entry.Boxed)).AppendLine();
                }
                foreach (var value in unbound.Where(v => v.Key.Item1 == section)) text.AppendLine(value.Key.Item2 + " = " + value.Value).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        internal string Section, Key, Description;
        internal Type Type;
        internal object DefaultValue, Boxed;

        /// <summary>Takes a value as written in the file; text that does not parse as the setting's type is ignored.</summary>
        internal void SetText(string text)
        {
            try { Boxed = Type.IsEnum ? Enum.Parse(Type, text, true) : Convert.ChangeType(text, Type, CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>Setting a different value saves the file.</summary>
        public T Value
        {
            get => (T)Boxed;
            set { if (!EqualityComparer<T>.Default.Equals((T)Boxed, value)) { Boxed = value; File.Save(); } }
        }
    }
}
