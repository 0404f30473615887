using System;
using System.Collections.Generic;
using System.Globalization;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// The capability registry every mod in the process shares, kept in AppDomain data so copies
    /// loaded from different files, the Hub and other mods see the same one. An entry maps
    /// "owner/name@version" to a reader of the current value; only BCL types cross.
    /// </summary>
    internal static class Capabilities
    {
        private const string Key = "renrimex.capabilities";
        private static readonly object Gate = new object();

        internal static string Id(string owner, string name, int version) => owner + "/" + name + "@" + version;

        internal static Dictionary<string, Func<object>> Registry()
        {
            lock (Gate)
            {
                if (AppDomain.CurrentDomain.GetData(Key) is not Dictionary<string, Func<object>> reg)
                    AppDomain.CurrentDomain.SetData(Key, reg = new Dictionary<string, Func<object>>());
                return reg;
            }
        }

        /// <summary>
        /// Serves provider's value, or defaultValue when it throws or validate refuses it, and keeps
        /// what it served for freshForTicks ticks of <paramref name="ticks"/>.
        /// </summary>
        internal static Func<object> Reader<T>(Func<T> provider, T defaultValue, Func<T, bool> validate, int freshForTicks, Func<long> ticks)
        {
            object gate = new object(), kept = null;
            long at = long.MinValue;
            return () =>
            {
                lock (gate)
                {
                    long now = ticks();
                    if (at != long.MinValue && now - at < freshForTicks) return kept;
                    T v;
                    try { v = provider(); if (validate != null && !validate(v)) v = defaultValue; }
                    catch { v = defaultValue; }
                    kept = v;
                    at = now;
                    return kept;
                }
            };
        }

        /// <summary>A published value as T; false when it is missing or doesn't convert.</summary>
        internal static bool TryConvert<T>(object raw, out T value)
        {
            value = default;
            if (raw is T t) { value = t; return true; }
            try { value = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture); return true; }
            catch { return false; }
        }
    }

    /// <summary>A declared setting read through the host's current value; toggles read 0 or 1, choices their index.</summary>
    internal sealed class HostSetting : ISetting
    {
        private readonly Func<double> _read;
        public HostSetting(Func<double> read) { _read = read; }
        public bool Bool => _read() != 0;
        public double Number => _read();
        public int Int => (int)Math.Round(_read());
        public int Index => (int)Math.Round(_read());
    }
}
