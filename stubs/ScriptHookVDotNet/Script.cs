// Stand-in for ScriptHookVDotNet v3's Script and ScriptSettings. The game stand-in (StandIn.Host)
// creates the scripts, ticks them every frame and hands them key events.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace GTA
{
    public abstract class Script
    {
        internal DateTime NextTickUtc = DateTime.MinValue;
        internal bool Aborted;

        /// <summary>A script created with new registers itself, as one created by the host does.</summary>
        protected Script() { StandIn.Host.Register(this); }

        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;

        /// <summary>Milliseconds between ticks; 0 ticks every frame.</summary>
        public int Interval { get; set; }

        /// <summary>Runs game frames (input, world) for ms milliseconds without ticking other scripts.</summary>
        public static void Wait(int ms) => StandIn.Host.Wait(ms);

        internal void RaiseTick() => Tick?.Invoke(this, EventArgs.Empty);
        internal void RaiseKey(KeyEventArgs e, bool down) => (down ? KeyDown : KeyUp)?.Invoke(this, e);
    }

    /// <summary>An ini file: [Section] lines and Key = Value lines; '\' in a path is a folder separator.</summary>
    public sealed class ScriptSettings
    {
        private readonly string _fileName;
        private readonly List<KeyValuePair<string, List<KeyValuePair<string, string>>>> _sections =
            new List<KeyValuePair<string, List<KeyValuePair<string, string>>>>();

        private ScriptSettings(string fileName) { _fileName = fileName; }

        public static ScriptSettings Load(string filename)
        {
            var settings = new ScriptSettings(filename.Replace('\\', Path.DirectorySeparatorChar));
            if (!File.Exists(settings._fileName)) return settings;

            List<KeyValuePair<string, string>> section = settings.Section("", true);
            foreach (string raw in File.ReadAllLines(settings._fileName))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("//")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = settings.Section(line.Substring(1, line.Length - 2).Trim(), true);
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals <= 0) continue;
                Set(section, line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim());
            }
            return settings;
        }

        public T GetValue<T>(string section, string name, T defaultvalue)
        {
            List<KeyValuePair<string, string>> values = Section(section, false);
            int index = values == null ? -1 : values.FindIndex(v => string.Equals(v.Key, name, StringComparison.OrdinalIgnoreCase));
            if (index < 0) return defaultvalue;

            string text = values[index].Value;
            try
            {
                if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), text, true);
                if (typeof(T) == typeof(bool)) return (T)(object)bool.Parse(text);
                return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return defaultvalue;
            }
        }

        public void SetValue<T>(string section, string name, T value)
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            Set(Section(section, true), name, text);
        }

        public bool Save()
        {
            try
            {
                string folder = Path.GetDirectoryName(_fileName);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                var lines = new List<string>();
                foreach (var section in _sections)
                {
                    if (section.Value.Count == 0) continue;
                    if (section.Key.Length > 0) lines.Add("[" + section.Key + "]");
                    foreach (var value in section.Value) lines.Add(value.Key + " = " + value.Value);
                    lines.Add("");
                }
                File.WriteAllLines(_fileName, lines);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        private List<KeyValuePair<string, string>> Section(string name, bool create)
        {
            foreach (var section in _sections)
                if (string.Equals(section.Key, name, StringComparison.OrdinalIgnoreCase)) return section.Value;
            if (!create) return null;
            var values = new List<KeyValuePair<string, string>>();
            _sections.Add(new KeyValuePair<string, List<KeyValuePair<string, string>>>(name, values));
            return values;
        }

        private static void Set(List<KeyValuePair<string, string>> values, string name, string text)
        {
            int index = values.FindIndex(v => string.Equals(v.Key, name, StringComparison.OrdinalIgnoreCase));
            var pair = new KeyValuePair<string, string>(index < 0 ? name : values[index].Key, text);
            if (index < 0) values.Add(pair); else values[index] = pair;
        }
    }
}
