// Stand-in for BepInEx.Configuration: a ConfigFile kept as a plain text .cfg file ([Section],
// "## description" comments, "Key = Value"), so a user sets an option by editing the file and
// starting again. Bind returns the saved value or the default and writes the whole file back.
// Written from the callers in src/.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue)
        {
            // The stub has no null check, so a null bound fails with a NullReferenceException
            // here; BepInEx throws ArgumentNullException for a null minValue or maxValue.
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? Array.Empty<object>(); }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal abstract string Text { get; }
        internal abstract string DefaultText { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        readonly T def;
        T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            this.file = file; Section = section; Key = key; Description = description; def = Clamp(defaultValue);
            value = file.Saved(section, key, out var raw) && ConfigFile.TryRead(raw, out T v) ? Clamp(v) : def;
        }

        public T Value
        {
            get => value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        T Clamp(T v) => Description.AcceptableValues == null || v == null ? v : (T)Description.AcceptableValues.Clamp(v);
        internal override string Text => ConfigFile.Write(value);
        internal override string DefaultText => ConfigFile.Write(def);
    }

    public class ConfigFile
    {
        readonly string path;
        readonly BepInPlugin owner;
        readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();

        /// <summary>
        /// The stub has no saveOnInit flag and never writes the file on construction; BepInEx's
        /// constructors take that flag and save a missing file at once when it is true.
        /// </summary>
        public ConfigFile(string configPath, BepInPlugin owner = null)
        {
            path = configPath; this.owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Binding a known key with another type fails in this stub with an
            // InvalidCastException from the cast; BepInEx checks the type and throws an
            // ArgumentException saying the setting already exists with a different type.
            if (entries.TryGetValue((section, key), out var old)) return (ConfigEntry<T>)old;
            var e = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            entries[(section, key)] = e;
            Save();
            return e;
        }

        internal bool Saved(string section, string key, out string raw) => saved.TryGetValue((section, key), out raw);

        /// <summary>Writes every bound entry, and every saved value not bound in this run, back to the file.</summary>
        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null) sb.Append($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n");
            var keys = entries.Keys.Union(saved.Keys).OrderBy(k => k.Item1, StringComparer.Ordinal).ThenBy(k => k.Item2, StringComparer.Ordinal);
            string section = null;
            foreach (var k in keys)
            {
                if (k.Item1 != section) { section = k.Item1; sb.Append($"\n[{section}]\n"); }
                sb.Append('\n');
                if (entries.TryGetValue(k, out var e))
                {
                    foreach (var d in e.Description.Description.Split('\n'))
                        if (d.Trim().Length > 0) sb.Append("## ").Append(d.Trim()).Append('\n');
                    // The stub leaves out the "# Setting type:" line that BepInEx writes before
                    // the default value.
                    sb.Append($"# Default value: {e.DefaultText}\n");
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append($"{k.Item2} = {e.Text}\n");
                }
                else sb.Append($"{k.Item2} = {saved[k]}\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, sb.ToString());
            foreach (var e in entries.Values) saved[(e.Section, e.Key)] = e.Text;
        }

        /// <summary>
        /// Strings go out unchanged here, so a value with a newline breaks the file; BepInEx
        /// escapes backslashes, newlines and similar characters in strings and unescapes them on
        /// reading.
        /// </summary>
        internal static string Write(object v) => v switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f when !(v is Enum) => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v.ToString(),
        };

        internal static bool TryRead<T>(string raw, out T value)
        {
            value = default;
            try
            {
                object v = typeof(T) == typeof(string) ? raw
                    : typeof(T).IsEnum ? Enum.Parse(typeof(T), raw, true)
                    : Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
                value = (T)v;
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException) { return false; }
        }
    }
}
