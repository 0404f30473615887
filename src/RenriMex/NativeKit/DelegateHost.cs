/*
 * Each member of IModHost2 becomes a lookup of a delegate by name in the Hub's spec dictionary, a
 * cast to one exact delegate type, and a call. When a lookup fails, the member either does nothing
 * or falls back to a constant reader of the declared default. Capabilities go out wrapped in
 * Capabilities.Reader, so the Hub only ever receives a Func<object>. Freshness is measured by a
 * tick counter that this host keeps through the Hub's own OnGameTick. Query results come back as
 * object and are converted with Capabilities.TryConvert.
 */
using System;
using System.Collections.Generic;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// The host for the RenriMex Hub: each member calls the Hub's delegate of the same name in the
    /// spec it handed StartFromLoader. Only plain delegate types cross, no NativeKit type. A missing
    /// entry is logged and does nothing.
    /// </summary>
    public sealed class DelegateHost : IModHost2
    {
        /// <summary>
        /// Maps member names to delegates; an entry counts only if its runtime type is exactly the
        /// delegate type that member asks for.
        /// </summary>
        private readonly Dictionary<string, object> _spec;
        private readonly Action<string> _log;
        /// <summary>
        /// Counts the Hub ticks seen since the first PublishCapability, and every capability reader
        /// of this host reads it.
        /// </summary>
        private long _ticks;
        private bool _counting;

        /// <summary>
        /// A null spec becomes empty, so every member then logs and takes its fallback.
        /// </summary>
        public DelegateHost(Dictionary<string, object> spec, Action<string> log)
        {
            _spec = spec ?? new Dictionary<string, object>();
            _log = log;
        }

        public string ModId => _spec.TryGetValue("ModId", out object v) ? v as string : null;
        public string Route => (_spec.TryGetValue("Route", out object v) ? v as string : null) ?? "RenriMex Hub";

        /// <summary>
        /// The `is T` test requires the stored delegate to be exactly T, because delegate types are
        /// sealed: a delegate of the same shape but another type is logged as missing, and the log
        /// repeats on every call.
        /// </summary>
        private T Hub<T>(string name) where T : Delegate
        {
            if (_spec.TryGetValue(name, out object d) && d is T t) return t;
            _log("[host] the Hub offers no " + name + "; skipped");
            return null;
        }

        /// <summary>
        /// Without a Hub entry, or when the Hub returns no reader, the setting is a constant 1 or 0
        /// and onChanged is never called.
        /// </summary>
        public ISetting AddToggle(string key, string label, bool defaultValue, string tooltip = null, Action onChanged = null)
            => new HostSetting(Hub<Func<string, string, bool, string, Action, Func<double>>>("AddToggle")?.Invoke(key, label, defaultValue, tooltip, onChanged)
                               ?? (() => defaultValue ? 1 : 0));

        /// <summary>
        /// The fallback reader serves defaultValue unchanged; min, max and integral only reach the
        /// Hub.
        /// </summary>
        public ISetting AddSlider(string key, string label, double min, double max, double defaultValue, bool integral = false, string tooltip = null, Action onChanged = null)
            => new HostSetting(Hub<Func<string, string, double, double, double, bool, string, Action, Func<double>>>("AddSlider")?.Invoke(key, label, min, max, defaultValue, integral, tooltip, onChanged)
                               ?? (() => defaultValue));

        /// <summary>
        /// The fallback serves defaultIndex as the choice.
        /// </summary>
        public ISetting AddChoice(string key, string label, string[] options, int defaultIndex, string tooltip = null, Action onChanged = null)
            => new HostSetting(Hub<Func<string, string, string[], int, string, Action, Func<double>>>("AddChoice")?.Invoke(key, label, options, defaultIndex, tooltip, onChanged)
                               ?? (() => defaultIndex));

        public void OnGameTick(Action handler) => Hub<Action<Action>>("OnGameTick")?.Invoke(handler);
        public void ScheduleEvery(int intervalTicks, Action work) => Hub<Action<int, Action>>("ScheduleEvery")?.Invoke(intervalTicks, work);
        public void AddDevCommand(string category, string label, Action action) => Hub<Action<string, string, Action>>("AddDevCommand")?.Invoke(category, label, action);
        public void AddPlayerCommand(string category, string label, Action action) => Hub<Action<string, string, Action>>("AddPlayerCommand")?.Invoke(category, label, action);

        public void PublishCapability<T>(string owner, string name, int version, Func<T> provider, T defaultValue,
            Func<T, bool> validate = null, string unit = null, Func<T, double> rescale = null,
            double neutral = double.NaN, double naAbove = double.NaN, int freshForTicks = 0)
        {
            // The refresh window is counted in the Hub's ticks.
            if (!_counting) { _counting = true; OnGameTick(() => _ticks++); }
            // The Hub gets the reader rather than the provider, so thrown errors and refused
            // values are already replaced by defaultValue before they cross.
            Hub<Action<string, string, int, Func<object>>>("PublishCapability")?.Invoke(owner, name, version,
                Capabilities.Reader(provider, defaultValue, validate, freshForTicks, () => _ticks));
        }

        public bool TryQuery<T>(string owner, string name, int version, out T value)
        {
            value = default;
            var query = Hub<Func<string, string, int, object>>("TryQuery");
            // False when the Hub has no TryQuery or the value doesn't convert; a boxed int 5 read
            // as double gives 5.0, and a null for a value type T gives false.
            return query != null && Capabilities.TryConvert(query(owner, name, version), out value);
        }

        /// <summary>
        /// Turns the Hub's three-argument callback into the SaveLoad the mod's loader expects.
        /// </summary>
        public void RegisterSaveData(string key, int currentVersion, Func<string> save, Action<SaveLoad> load)
            => Hub<Action<string, int, Func<string>, Action<bool, int, string>>>("RegisterSaveData")?.Invoke(key, currentVersion, save,
                (existed, version, data) => load(new SaveLoad(existed, version, data)));

        public void Subscribe(string eventName, Action<object> handler) => Hub<Action<string, Action<object>>>("Subscribe")?.Invoke(eventName, handler);
        public void Emit(string eventName, object data = null) => Hub<Action<string, object>>("Emit")?.Invoke(eventName, data);
    }
}
