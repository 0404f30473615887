// Stand-in for the colony game (the host program, not to be had): its save files. A save holds the
// game day, the map's entities and agent groups, and each mod's data under its key and version.
// Loading hands every mod its data first, as the game does before it builds the map, then builds
// a new world from the file.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Dec;
using Godot;

namespace Ascent
{
    internal static class SaveGame
    {
        public sealed class SavedEntity
        {
            public string Dec { get; set; }
            public float[] At { get; set; }
            public int Stack { get; set; }
            public int In { get; set; } = -1;
            public string First { get; set; }
            public string Last { get; set; }
            public string Faction { get; set; }
            public int Group { get; set; } = -1;
            public bool Down { get; set; }
            public string Task { get; set; }
            public Dictionary<string, int> Skills { get; set; }
            public List<string> Gear { get; set; }
        }

        public sealed class SavedGroup
        {
            public string Faction { get; set; }
            public string Objective { get; set; }
            public int[] Bounds { get; set; }
            public double Until { get; set; }
            public bool Leaving { get; set; }
        }

        public sealed class SavedMod { public int Version { get; set; } public string Data { get; set; } }

        public sealed class SaveFile
        {
            public double Day { get; set; }
            public List<SavedEntity> Entities { get; set; } = new List<SavedEntity>();
            public List<SavedGroup> Groups { get; set; } = new List<SavedGroup>();
            public Dictionary<string, SavedMod> Mods { get; set; } = new Dictionary<string, SavedMod>();
        }

        internal static void Save(string path)
        {
            Map map = World.Active.ActiveMap;
            var file = new SaveFile { Day = World.Active.Time.CurrentTime.TotalDays };
            List<AgentGroup> groups = map.AgentGroupManager.Groups;
            foreach (AgentGroup g in groups)
            {
                AabbI b = g.Objective is Objective_VisitBase v ? v.Bounds : (g.Objective as Objective_GuardArea)?.Bounds ?? default;
                file.Groups.Add(new SavedGroup
                {
                    Faction = g.Faction?.DecName,
                    Objective = g.Objective?.GetType().Name,
                    Bounds = new[] { b.Position.X, b.Position.Y, b.Position.Z, b.Size.X, b.Size.Y, b.Size.Z },
                    Until = (g.Objective as Objective_VisitBase)?.Until.TotalDays ?? 0,
                    Leaving = (g.Objective as Objective_VisitBase)?.IsLeaving ?? false,
                });
            }
            foreach (Entity e in map.Entities)
            {
                var s = new SavedEntity { Dec = e.Dec?.DecName, At = new[] { e.PositionWorld.X, e.PositionWorld.Y, e.PositionWorld.Z }, Stack = (e as Item)?.StackCount ?? 0 };
                if (e is Human h)
                {
                    s.First = h.Name.First; s.Last = h.Name.Last; s.Faction = h.Faction?.DecName; s.Group = groups.IndexOf(h.Group);
                    s.Down = h.IsDeadOrDowned; s.Task = h.Task;
                    s.Skills = h.Skills.Levels.ToDictionary(kv => kv.Key.DecName, kv => kv.Value);
                    s.Gear = h.Inventory.EquippedWeapons.Select(x => x.Dec.DecName).Concat(h.Inventory.EquippedApparel.Select(x => x.Dec.DecName)).ToList();
                }
                file.Entities.Add(s);
                if (e is StorageContainer c)
                {
                    int at = file.Entities.Count - 1;
                    foreach (Item it in c.Contents) file.Entities.Add(new SavedEntity { Dec = it.Dec.DecName, Stack = it.StackCount, In = at });
                }
            }
            foreach (var kv in SaveSystem.Mods) file.Mods[kv.Key] = new SavedMod { Version = kv.Value.Version, Data = kv.Value.Save() };
            File.WriteAllText(path, JsonSerializer.Serialize(file, new JsonSerializerOptions { WriteIndented = true }));
        }

        internal static void Load(string path)
        {
            var file = JsonSerializer.Deserialize<SaveFile>(File.ReadAllText(path));
            foreach (var kv in SaveSystem.Mods)
            {
                bool existed = file.Mods.TryGetValue(kv.Key, out SavedMod m);
                kv.Value.Load(existed, existed ? m.Version : 0, existed ? m.Data : null);
            }

            var world = new World();
            var map = new Map();
            map.Data.Bounds = new Vector3I(64, 16, 64);
            world.ActiveMap = map;
            world.Time.CurrentTime.TotalDays = file.Day;
            var groups = new List<AgentGroup>();
            foreach (SavedGroup sg in file.Groups)
            {
                int[] b = sg.Bounds;
                var box = new AabbI(new Vector3I(b[0], b[1], b[2]), new Vector3I(b[3], b[4], b[5]));
                Objective obj = sg.Objective == nameof(Objective_VisitBase)
                    ? new Objective_VisitBase(box, new GameTime { TotalDays = sg.Until }) { IsLeaving = sg.Leaving, Walk = true }
                    : sg.Objective == nameof(Objective_GuardArea) ? new Objective_GuardArea { Bounds = box } : null;
                var g = new AgentGroup { Faction = Database<FactionDec>.Get(sg.Faction), Objective = obj };
                map.AgentGroupManager.Groups.Add(g);
                groups.Add(g);
            }
            var made = new List<Entity>();
            foreach (SavedEntity s in file.Entities)
            {
                Entity e;
                if (s.First != null)
                {
                    Human h = Names.NewHuman(Database<FactionDec>.Get(s.Faction), s.First, s.Last);
                    h.IsDeadOrDowned = s.Down;
                    h.Task = s.Task;
                    foreach (var kv in s.Skills) h.Skills.Levels[Database<SkillDec>.Get(kv.Key)] = kv.Value;
                    foreach (string gear in s.Gear)
                    {
                        Entity item = Database<ItemDec>.Get(gear).MakeEntity();
                        if (item is Weapon wpn) h.Inventory.TryEquipWeapon(wpn, WeaponSlot.Main, false);
                        else h.Inventory.TryEquipApparel((Apparel)item, false);
                    }
                    if (s.Group >= 0) { h.Group = groups[s.Group]; groups[s.Group].Agents.Add(h); }
                    e = h;
                }
                else
                {
                    e = Database<EntityDec>.Get(s.Dec).MakeEntity();
                    if (e is Item it) it.StackCount = s.Stack;
                }
                made.Add(e);
                if (s.In >= 0) ((StorageContainer)made[s.In]).Store((Item)e);
                else e.Spawn(map, new Vector3(s.At[0], s.At[1], s.At[2]), Vector3.Zero, true);
            }
            World.Active = world;
        }
    }
}
