/*
 * Serves a mod entirely inside the game process. Settings come from key=value lines that are read
 * lazily on the first declaration. They are kept in NativeSetting records and re-parsed every 60
 * frames once the file's write time changes, and onChanged fires for each value that moved. The
 * tick count starts from the scene tree's ProcessFrame once the first tick handler or capability
 * is added; scheduled work, settings polling and capability freshness all read it. Capabilities go
 * straight into the shared AppDomain registry. Events are kept in a local handler table, and one
 * game event is bridged into it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Ascent.Engine;
using Ascent.Worlds;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// The host for the game's own mod loader: ticks from the engine's frames, settings from
    /// settings.cfg (key=value lines) in the mod's folder, commands in the game's command console,
    /// save data in the game's saves, the game's events, and the process's capability registry.
    /// The constructor hooks nothing, so a copy that stands down leaves no trace.
    /// </summary>
    public sealed class NativeHost : IModHost2
    {
        /// <summary>Frames between looks at the settings file for a change.</summary>
        private const int SettingsPollTicks = 60;

        /// <summary>
        /// Value is what the setting's HostSetting reads; Default comes back when the file lacks
        /// the key or holds a value that won't parse, and Options lets choice names match.
        /// </summary>
        private sealed class NativeSetting { public double Default, Value; public string[] Options; public Action OnChanged; }

        private readonly Action<string> _log;
        private readonly string _title;
        private readonly List<Action> _onTick = new List<Action>();
        private readonly Dictionary<string, List<Action<object>>> _handlers = new Dictionary<string, List<Action<object>>>();
        /// <summary>
        /// Keys ignore case; declaring a key again replaces its record, so an earlier HostSetting
        /// keeps reading the old record, which polls no longer update.
        /// </summary>
        private readonly Dictionary<string, NativeSetting> _settings = new Dictionary<string, NativeSetting>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Null until the first declaration, then the raw key-to-string table from the last read;
        /// _fileStamp is that read's write time.
        /// </summary>
        private Dictionary<string, string> _file;
        private DateTime _fileStamp;
        /// <summary>
        /// Frames counted since the hook took, incremented before the handlers run.
        /// </summary>
        private long _ticks;
        private bool _hooked;

        public NativeHost(string modId, string route, Action<string> log, string title)
        {
            ModId = modId;
            Route = route;
            _log = log;
            _title = title;
        }

        public string ModId { get; }
        public string Route { get; }

        /// <summary>The mod's folder is the parent of its Assemblies folder.</summary>
        private static string SettingsPath
            => Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(typeof(NativeHost).Assembly.Location)), "settings.cfg");

        public ISetting AddToggle(string key, string label, bool defaultValue, string tooltip = null, Action onChanged = null)
            => Declare(key, defaultValue ? 1 : 0, null, onChanged);

        public ISetting AddSlider(string key, string label, double min, double max, double defaultValue, bool integral = false, string tooltip = null, Action onChanged = null)
            => Declare(key, defaultValue, null, onChanged);

        public ISetting AddChoice(string key, string label, string[] options, int defaultIndex, string tooltip = null, Action onChanged = null)
            => Declare(key, defaultIndex, options, onChanged);

        private ISetting Declare(string key, double defaultValue, string[] options, Action onChanged)
        {
            // The file is read only once here; later declarations reuse that table until a poll
            // rereads it.
            if (_file == null) ReadSettingsFile();
            var s = new NativeSetting { Default = defaultValue, Options = options, OnChanged = onChanged };
            s.Value = Parse(s, key);
            _settings[key] = s;
            return new HostSetting(() => s.Value);
        }

        /// <summary>The file's value for key, else the declared default: a toggle takes true/false, a choice its option or index.</summary>
        private double Parse(NativeSetting s, string key)
        {
            if (!_file.TryGetValue(key, out string raw)) return s.Default;
            // Options null skips the name match and gives -1.
            int option = s.Options == null ? -1 : Array.FindIndex(s.Options, o => o.Equals(raw, StringComparison.OrdinalIgnoreCase));
            // Tried in order: option name, then true/false, then a number. For options
            // ["Low","High"], both "high" and "1" give 1; a toggle's "0.5" gives 0.5, which Bool
            // reads as on.
            if (option >= 0) return option;
            if (bool.TryParse(raw, out bool on)) return on ? 1 : 0;
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return v;
            // This logs on each parse, so a bad value is reported again after every change to the
            // file.
            _log("[settings] " + key + "=" + raw + " in settings.cfg is not a value it takes; the default stays");
            return s.Default;
        }

        private void ReadSettingsFile()
        {
            // The table is replaced before reading, so a missing or unreadable file leaves every
            // setting at its default.
            _file = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string path = SettingsPath;
                // A missing file leaves _fileStamp unchanged.
                if (!File.Exists(path)) return;
                _fileStamp = File.GetLastWriteTimeUtc(path);
                foreach (string line in File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    // eq > 0 skips lines with no '=' or a leading '='; '#' must be the first
                    // non-blank character; a key that appears again takes the later value. "
                    // Speed = 2.5" gives Speed → "2.5".
                    if (eq > 0 && !line.TrimStart().StartsWith("#")) _file[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
                _log("[settings] " + _title + " read " + _file.Count + " setting(s) from " + path);
            }
            catch (Exception e) { _log("[settings] settings.cfg unreadable: " + e.Message); }
        }

        /// <summary>A changed settings file re-applies each setting whose value moved.</summary>
        private void PollSettingsFile()
        {
            try
            {
                string path = SettingsPath;
                // A deleted file returns early, so values stay as last applied and are not reset
                // to defaults.
                if (!File.Exists(path) || File.GetLastWriteTimeUtc(path) == _fileStamp) return;
                ReadSettingsFile();
                foreach (var kv in _settings)
                {
                    double v = Parse(kv.Value, kv.Key);
                    // Value is set before OnChanged runs, so the callback already reads the new
                    // value.
                    if (v == kv.Value.Value) continue;
                    kv.Value.Value = v;
                    _log("[settings] " + kv.Key + " changed to " + v.ToString(CultureInfo.InvariantCulture));
                    kv.Value.OnChanged?.Invoke();
                }
            }
            catch (Exception e) { _log("[settings] reload failed: " + e.Message); }
        }

        /// <summary>
        /// Nothing removes handlers; adding the same one twice runs it twice per frame.
        /// </summary>
        public void OnGameTick(Action handler) { _onTick.Add(handler); Hook(); }

        public void ScheduleEvery(int intervalTicks, Action work)
        {
            // Intervals below 1 become 1. Runs follow the global count rather than the time of
            // scheduling: with 60, work added at frame 45 first runs at frame 60.
            int every = Math.Max(1, intervalTicks);
            OnGameTick(() => { if (_ticks % every == 0) work(); });
        }

        /// <summary>Ticks come from the engine's frames; hooked on first use, not in the constructor.</summary>
        private void Hook()
        {
            if (_hooked) return;
            try
            {
                GameRoot.MainNode.GetTree().ProcessFrame += Frame;
                // Set only on success, so a failed hook is logged and tried again by the next
                // OnGameTick or PublishCapability.
                _hooked = true;
            }
            catch (Exception e) { _log("[host] frame hook failed: " + e.Message); }
        }

        private void Frame()
        {
            _ticks++;
            // A snapshot, so handlers added during a frame (for example by ScheduleEvery) start on
            // the next frame without breaking the loop.
            foreach (Action h in _onTick.ToList())
            {
                // A throwing handler is logged and the rest still run.
                try { h(); }
                catch (Exception e) { _log("[host] tick handler error: " + e.Message); }
            }
            // Polls the file only every 60th frame, and only once some setting is declared.
            if (_ticks % SettingsPollTicks == 0 && _settings.Count > 0) PollSettingsFile();
        }

        public void AddDevCommand(string category, string label, Action action) => DevConsole.AddCommand(category, label, action, false);
        /// <summary>
        /// Same console call as dev commands, differing only in the final flag.
        /// </summary>
        public void AddPlayerCommand(string category, string label, Action action) => DevConsole.AddCommand(category, label, action, true);

        public void PublishCapability<T>(string owner, string name, int version, Func<T> provider, T defaultValue,
            Func<T, bool> validate = null, string unit = null, Func<T, double> rescale = null,
            double neutral = double.NaN, double naAbove = double.NaN, int freshForTicks = 0)
        {
            // Publishing again under the same owner, name and version replaces the reader; Hook
            // starts the tick count so freshness advances even if the mod never calls OnGameTick.
            Capabilities.Registry()[Capabilities.Id(owner, name, version)] = Capabilities.Reader(provider, defaultValue, validate, freshForTicks, () => _ticks);
            Hook();
        }

        public bool TryQuery<T>(string owner, string name, int version, out T value)
        {
            value = default;
            // read() runs the publisher's Reader, possibly another mod's provider; false when
            // nothing is published under that id or the value doesn't convert.
            return Capabilities.Registry().TryGetValue(Capabilities.Id(owner, name, version), out Func<object> read)
                && Capabilities.TryConvert(read(), out value);
        }

        public void RegisterSaveData(string key, int currentVersion, Func<string> save, Action<SaveLoad> load)
            => SaveSystem.RegisterModData(key, currentVersion, save, (existed, version, data) => load(new SaveLoad(existed, version, data)));

        /// <summary>"DestinationDiscovered" is raised from the game's own discovery of a destination.</summary>
        public void Subscribe(string eventName, Action<object> handler)
        {
            if (!_handlers.TryGetValue(eventName, out var list))
            {
                _handlers[eventName] = list = new List<Action<object>>();
                // The game event is bridged once per host, on the first subscription to that name;
                // any other name is reached only by this host's own Emit calls.
                if (eventName == "DestinationDiscovered") World.DestinationDiscovered += d => Emit(eventName, d);
            }
            list.Add(handler);
        }

        public void Emit(string eventName, object data = null)
        {
            if (!_handlers.TryGetValue(eventName, out var list)) return;
            // A snapshot of the list; each handler's failure is logged without stopping the
            // others.
            foreach (Action<object> h in list.ToList())
            {
                try { h(data); }
                catch (Exception e) { _log("[host] " + eventName + " handler error: " + e.Message); }
            }
        }
    }
}
