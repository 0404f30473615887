// Stand-in for the colony game (the host program, not to be had): the start and the console.
// It builds the engine root and the Dec database, lets the RenriMex Hub stand-in start its mods
// (with --hub), loads every mod folder under Mods/ as the game's mod loader does, creates the world,
// opens the game UI and then reads commands from standard input, one a line. After each it prints
// what happened and the new lines of the mod's log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;

namespace Ascent
{
    public static class Game
    {
        private static readonly StringBuilder _out = new StringBuilder();
        private static readonly List<Button> _buttons = new List<Button>();
        private static string _logPath;
        private static long _logRead;
        private static int _frame;
        internal static bool HubRunning;

        internal static void Print(string line) => _out.AppendLine(line);

        public static int Main(string[] args)
        {
            bool hub = args.Contains("--hub");
            string mods = args.SkipWhile(a => a != "--mods").Skip(1).FirstOrDefault() ?? Path.Combine("out", "Mods");
            Console.Write(Boot(mods, hub));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                if (line.Trim() == "quit") break;
                Console.Write(Run(line));
            }
            return 0;
        }

        /// <summary>Starts the game with the mods under <paramref name="modsDir"/>; returns what it printed.</summary>
        public static string Boot(string modsDir, bool hub)
        {
            _logPath = Path.Combine(Path.GetTempPath(), "ashwealth.log");
            _logRead = File.Exists(_logPath) ? new FileInfo(_logPath).Length : 0;
            var root = new Viewport { Name = "root" };
            Node.Root = root;
            GameRoot.MainNode = new Node { Name = "Main" };
            root.AddChild(GameRoot.MainNode);
            CameraManager.Main = new Camera3D { Name = "Camera" };
            GameRoot.MainNode.AddChild(CameraManager.Main);
            Content.Build();
            Print("[game] database built: " + Dec.Database<Dec.Dec>.List.Length + " decs");
            if (hub) { HubRunning = true; RenriMexHub.Hub.Start(modsDir); }
            LoadMods(modsDir);
            Content.NewWorld();
            GameUI.Open();
            Localization.LoadLocals(Localization.Current);
            Tick(1);
            Print("[game] colony ready on day " + World.Active.Time.CurrentTime.TotalDays.ToString("0.00"));
            return Flush();
        }

        /// <summary>Loads each mod folder's assemblies, creates the Dec subclasses they hold, then calls PostLoad on every dec.</summary>
        private static void LoadMods(string modsDir)
        {
            if (!Directory.Exists(modsDir)) { Print("[game] no mods folder at " + Path.GetFullPath(modsDir)); return; }
            foreach (string dir in Directory.GetDirectories(modsDir).OrderBy(d => d, StringComparer.Ordinal))
            {
                Print("[game] loading mod " + Path.GetFileName(dir));
                foreach (Assembly asm in LoadAssemblies(dir))
                {
                    Type[] types;
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    foreach (Type t in types.Where(t => t.IsSubclassOf(typeof(Dec.Dec)) && !t.IsAbstract))
                        Dec.Database.Create(t, t.Name);
                }
            }
            foreach (Dec.Dec d in Dec.Database<Dec.Dec>.List) d.PostLoad(msg => Print("[game] " + d.DecName + ": " + msg));
        }

        /// <summary>The assemblies of one mod folder; one already loaded under the same name is reused.</summary>
        internal static List<Assembly> LoadAssemblies(string modDir)
        {
            var list = new List<Assembly>();
            string asmDir = Path.Combine(modDir, "Assemblies");
            if (!Directory.Exists(asmDir)) return list;
            foreach (string dll in Directory.GetFiles(asmDir, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                string name = AssemblyName.GetAssemblyName(dll).Name;
                list.Add(AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(dll));
            }
            return list;
        }

        /// <summary>Runs one console command; returns what it printed and the new lines of the mod's log.</summary>
        public static string Run(string line)
        {
            string[] w = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string arg = w.Length > 1 ? w[1].Trim() : "";
            try
            {
                switch (w.Length == 0 ? "" : w[0])
                {
                    case "tick": Tick(arg == "" ? 1 : int.Parse(arg)); break;
                    case "cmds": ListCommands(); break;
                    case "cmd": Command(int.Parse(arg)); break;
                    case "key": Input.Held.Add(Enum.Parse<Key>(arg, true)); Tick(1); Input.Held.Clear(); break;
                    case "ui": DumpUi(); break;
                    case "click": Click(int.Parse(arg)); break;
                    case "alerts": Alerts(null); break;
                    case "alert": Alerts(int.Parse(arg)); break;
                    case "pawns": Pawns(); break;
                    case "kill": case "down": Harm(arg, w[0] == "kill"); break;
                    case "discover": Discover(arg); break;
                    case "recruit": Recruit(arg); break;
                    case "lang": Localization.LoadLocals(arg); break;
                    case "save": SaveGame.Save(arg); Print("[game] saved to " + arg); break;
                    case "load": SaveGame.Load(arg); Print("[game] loaded " + arg + ", day " + World.Active.Time.CurrentTime.TotalDays.ToString("0.00")); break;
                    case "set": SetSetting(arg); break;
                    case "query": Query(arg); break;
                    case "publish": Publish(arg); break;
                    default: Print("commands: tick N, cmds, cmd N, key K, ui, click N, alerts, alert N, pawns, kill NAME, down NAME, discover LABEL | DESCRIPTION, recruit NAME, lang ID, save FILE, load FILE, set KEY VALUE, query OWNER NAME VERSION, publish OWNER NAME VERSION VALUE, quit"); break;
                }
            }
            catch (Exception e) { Print("[game] error: " + e.Message); }
            Node.FlushFrees();
            return Flush();
        }

        private static string Flush()
        {
            try
            {
                if (File.Exists(_logPath))
                {
                    using var fs = new FileStream(_logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    if (fs.Length < _logRead) _logRead = 0;
                    fs.Seek(_logRead, SeekOrigin.Begin);
                    string fresh = new StreamReader(fs).ReadToEnd();
                    _logRead = fs.Length;
                    foreach (string l in fresh.Split('\n', StringSplitOptions.RemoveEmptyEntries)) _out.AppendLine("  log| " + l.TrimEnd('\r'));
                }
            }
            catch (IOException) { }
            string s = _out.ToString();
            _out.Clear();
            return s;
        }

        /// <summary>N engine frames: the scene tree's frame event, the clock, game time and the visitors' AI.</summary>
        private static void Tick(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                _frame++;
                Time.Msec += 16;
                World world = World.Active;
                if (!world.Time.IsPaused) world.Time.CurrentTime.TotalDays += 0.01;
                Node.Root.Tree.RaiseProcessFrame();
                if (!world.Time.IsPaused) world.ActiveMap?.Update(_frame, world.Time.CurrentTime);
                Node.FlushFrees();
            }
            Print($"[game] {frames} frame(s); day {World.Active.Time.CurrentTime.TotalDays:0.00}" + (World.Active.Time.IsPaused ? " (paused)" : ""));
        }

        private static void ListCommands()
        {
            int i = 0;
            foreach (var c in DevConsole.Commands) Print($"[{++i}] {c.Category}: {c.Label}" + (c.Player ? " (player)" : " (dev)"));
            if (i == 0) Print("[game] no commands registered");
        }

        private static void Command(int n)
        {
            var c = DevConsole.Commands[n - 1];
            Print("[game] running " + c.Category + ": " + c.Label);
            c.Action();
        }

        /// <summary>Each visible canvas layer (and the game HUD) with its labels and buttons; buttons are numbered for click.</summary>
        private static void DumpUi()
        {
            _buttons.Clear();
            Walk(Node.Root);
        }

        private static void Walk(Node n)
        {
            if (n is CanvasItem ci && !ci.Visible || n is CanvasLayer cl && !cl.Visible) return;
            if (n is CanvasLayer || n is GameUI) Print("== " + n.Name);
            if (n is Label l && l.Text != "") Print("   " + l.Text.Replace("\n", " / "));
            if (n is Button b)
            {
                _buttons.Add(b);
                string text = b.Text != "" ? b.Text : "(" + b.Name + (b.TooltipText != null ? ": " + b.TooltipText : "") + ")";
                Print($"   [{_buttons.Count}] {text.Replace("\n", " / ")}" + (b.ToggleMode ? (b.ButtonPressed ? " (on)" : " (off)") : "") + (b.Disabled ? " (disabled)" : ""));
            }
            if (n is Line2D line) Print($"   ~ line, {line.Points.Length} points");
            foreach (Node c in n.Children.ToList()) Walk(c);
        }

        private static void Click(int n)
        {
            if (n < 1 || n > _buttons.Count) { Print("[game] no button " + n + " (run ui first)"); return; }
            Button b = _buttons[n - 1];
            if (!GodotObject.IsInstanceValid(b)) { Print("[game] that button is gone"); return; }
            if (b.Disabled) { Print("[game] button " + n + " is disabled"); return; }
            Print("[game] clicked " + (b.Text != "" ? b.Text : b.Name));
            b.Click();
        }

        private static void Alerts(int? click)
        {
            var shown = Dec.Database<AlertDec>.List.Where(a => a.Worker != null && a.Worker.ShouldDisplay()).ToList();
            if (click == null)
            {
                for (int i = 0; i < shown.Count; i++) Print($"[{i + 1}] {shown[i].Label} ({shown[i].Severity?.DecName}) — {shown[i].Description}");
                if (shown.Count == 0) Print("[game] no alerts");
                return;
            }
            shown[click.Value - 1].Worker.OnClick();
            Print("[game] selected: " + string.Join(", ", Selection.Selected.Select(e => (e as Human)?.Name.FullName ?? e.Dec?.DecName))
                  + "; camera over " + CameraManager.Main.Position);
        }

        private static void Pawns()
        {
            var groups = World.Active.ActiveMap.AgentGroupManager.Groups;
            foreach (Human h in World.Active.ActiveMap.GetSpawnedEntities<Human>())
                Print($"{h.Name.FullName} ({h.Faction?.DecName}" + (h.Group != null ? ", group " + (groups.IndexOf(h.Group) + 1) : "") + $") {h.Task}"
                      + (h.IsDeadOrDowned ? ", downed" : "") + " at " + h.PositionWorld);
        }

        private static Human FindHuman(string name)
            => World.Active.ActiveMap.GetSpawnedEntities<Human>().FirstOrDefault(h => string.Equals(h.Name.FullName, name, StringComparison.OrdinalIgnoreCase))
               ?? World.Active.ActiveMap.GetSpawnedEntities<Human>().FirstOrDefault(h => string.Equals(h.Name.First, name, StringComparison.OrdinalIgnoreCase));

        private static void Harm(string name, bool kill)
        {
            Human h = FindHuman(name);
            if (h == null) { Print("[game] nobody called " + name); return; }
            h.IsDeadOrDowned = true;
            if (kill) h.Despawn();
            Print("[game] " + h.Name.FullName + (kill ? " dies" : " is downed"));
        }

        private static void Discover(string arg)
        {
            string[] parts = arg.Split('|', 2);
            var d = new Destination { Label = parts[0].Trim(), Description = parts.Length > 1 ? parts[1].Trim() : "" };
            DialogMaker.MakeTextBoxWithConfirm("Discovered a new location", d.Label + ": " + d.Description, () =>
            {
                d.Discovered = true;
                Print("[game] " + d.Label + " marked as discovered");
                World.RaiseDiscovered(d);
            });
        }

        private static void Recruit(string name)
        {
            string[] n = name.Split(' ', 2);
            DialogMaker.MakeTextBoxWithConfirm("New Recruit", name + " asks to join your colony.", () =>
            {
                Human h = Names.NewHuman(FactionDecOf.Player, n[0], n.Length > 1 ? n[1] : "Newcomer");
                h.Spawn(World.Active.ActiveMap, new Godot.Vector3(32, 0, 32), Godot.Vector3.Zero, true);
                Print("[game] " + h.Name.FullName + " joined the colony");
            });
        }

        private static void SetSetting(string arg)
        {
            string[] kv = arg.Split(' ', 2);
            if (!HubRunning) { Print("[game] settings are changed in the RenriMex Hub (start with --hub); without it, edit the mod's settings.cfg"); return; }
            RenriMexHub.Hub.Set(kv[0], kv.Length > 1 ? kv[1] : "");
        }

        private static void Query(string arg)
        {
            string[] p = arg.Split(' ');
            object v = Capabilities.Read(p[0], p[1], int.Parse(p[2]));
            Print("[game] " + arg + " = " + (v is System.Collections.IDictionary d
                ? string.Join(", ", d.Keys.Cast<object>().Select(k => k + "=" + d[k]))
                : v?.ToString() ?? "(not published)"));
        }

        private static void Publish(string arg)
        {
            string[] p = arg.Split(' ', 4);
            object value = double.TryParse(p[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double dv) ? dv : p[3];
            Capabilities.Registry()[p[0] + "/" + p[1] + "@" + p[2]] = () => value;
            Print("[game] another mod published " + p[0] + "/" + p[1] + "@" + p[2] + " = " + p[3]);
        }
    }

    /// <summary>The capability registry every mod in the process shares, kept in AppDomain data.</summary>
    internal static class Capabilities
    {
        private const string Key = "renrimex.capabilities";

        internal static Dictionary<string, Func<object>> Registry()
        {
            if (AppDomain.CurrentDomain.GetData(Key) is not Dictionary<string, Func<object>> reg)
                AppDomain.CurrentDomain.SetData(Key, reg = new Dictionary<string, Func<object>>());
            return reg;
        }

        internal static object Read(string owner, string name, int version)
            => Registry().TryGetValue(owner + "/" + name + "@" + version, out var f) ? f() : null;
    }
}
