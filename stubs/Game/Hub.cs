// Stand-in for the RenriMex Hub, the mod manager that starts mods before the game loads their decs
// (the maker's own program, not to be had). It finds each mod's StartFromLoader(spec) and hands it a
// spec of plain delegates, and does the work behind them with the game: settings the player changes
// with `set KEY VALUE`, ticks from the engine's frames, commands in the game's console, save data in
// the game's saves, the game's discovery of a destination, and the process's capability registry.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Ascent;
using Ascent.Engine;
using Ascent.Worlds;

namespace RenriMexHub
{
    internal static class Hub
    {
        private sealed class Setting { public double Value; public string[] Options; public bool Toggle; public Action OnChanged; }
        private static readonly Dictionary<string, Setting> Settings = new Dictionary<string, Setting>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, List<Action<object>>> Handlers = new Dictionary<string, List<Action<object>>>();

        internal static void Start(string modsDir)
        {
            if (!Directory.Exists(modsDir)) return;
            foreach (string dir in Directory.GetDirectories(modsDir).OrderBy(d => d, StringComparer.Ordinal))
                foreach (Assembly asm in Game.LoadAssemblies(dir))
                {
                    Type[] types;
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    foreach (Type t in types)
                    {
                        MethodInfo start = t.GetMethod("StartFromLoader", BindingFlags.Public | BindingFlags.Static, new[] { typeof(Dictionary<string, object>) });
                        if (start == null) continue;
                        Game.Print("[hub] starting " + Path.GetFileName(dir) + " through " + t.FullName + ".StartFromLoader");
                        start.Invoke(null, new object[] { Spec(Path.GetFileName(dir)) });
                    }
                }
        }

        private static Dictionary<string, object> Spec(string modId) => new Dictionary<string, object>
        {
            ["ModId"] = modId,
            ["Route"] = "RenriMex Hub",
            ["AddToggle"] = (Func<string, string, bool, string, Action, Func<double>>)((key, label, def, tip, changed)
                => Declare(key, new Setting { Value = def ? 1 : 0, Toggle = true, OnChanged = changed })),
            ["AddSlider"] = (Func<string, string, double, double, double, bool, string, Action, Func<double>>)((key, label, min, max, def, integral, tip, changed)
                => Declare(key, new Setting { Value = def, OnChanged = changed })),
            ["AddChoice"] = (Func<string, string, string[], int, string, Action, Func<double>>)((key, label, options, def, tip, changed)
                => Declare(key, new Setting { Value = def, Options = options, OnChanged = changed })),
            ["OnGameTick"] = (Action<Action>)(handler => GameRoot.MainNode.GetTree().ProcessFrame += handler),
            ["ScheduleEvery"] = (Action<int, Action>)((interval, work) =>
            {
                int frames = 0;
                GameRoot.MainNode.GetTree().ProcessFrame += () => { if (++frames % Math.Max(1, interval) == 0) work(); };
            }),
            ["AddDevCommand"] = (Action<string, string, Action>)((cat, label, action) => DevConsole.AddCommand(cat, label, action, false)),
            ["AddPlayerCommand"] = (Action<string, string, Action>)((cat, label, action) => DevConsole.AddCommand(cat, label, action, true)),
            ["PublishCapability"] = (Action<string, string, int, Func<object>>)((owner, name, version, read)
                => Capabilities.Registry()[owner + "/" + name + "@" + version] = read),
            ["TryQuery"] = (Func<string, string, int, object>)Capabilities.Read,
            ["RegisterSaveData"] = (Action<string, int, Func<string>, Action<bool, int, string>>)SaveSystem.RegisterModData,
            ["Subscribe"] = (Action<string, Action<object>>)Subscribe,
            ["Emit"] = (Action<string, object>)Emit,
        };

        private static Func<double> Declare(string key, Setting s)
        {
            Settings[key] = s;
            return () => s.Value;
        }

        private static void Subscribe(string eventName, Action<object> handler)
        {
            if (!Handlers.TryGetValue(eventName, out var list))
            {
                Handlers[eventName] = list = new List<Action<object>>();
                if (eventName == "DestinationDiscovered") World.DestinationDiscovered += d => Emit(eventName, d);
            }
            list.Add(handler);
        }

        private static void Emit(string eventName, object data)
        {
            if (Handlers.TryGetValue(eventName, out var list)) foreach (Action<object> h in list.ToList()) h(data);
        }

        /// <summary>The player changes a setting in the Hub: a toggle takes on/off, a choice its option or index.</summary>
        internal static void Set(string key, string value)
        {
            if (!Settings.TryGetValue(key, out Setting s)) { Game.Print("[hub] no setting " + key + " (known: " + string.Join(", ", Settings.Keys) + ")"); return; }
            int option = s.Options == null ? -1 : Array.FindIndex(s.Options, o => o.Equals(value, StringComparison.OrdinalIgnoreCase));
            if (option >= 0) s.Value = option;
            else if (s.Toggle && bool.TryParse(value, out bool on)) s.Value = on ? 1 : 0;
            else if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) s.Value = v;
            else { Game.Print("[hub] " + key + " does not take " + value); return; }
            Game.Print("[hub] " + key + " = " + s.Value.ToString(CultureInfo.InvariantCulture));
            s.OnChanged?.Invoke();
        }
    }
}
