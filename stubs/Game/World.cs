// Stand-in for the colony game (the host program, not to be had): the world, its clock, factions,
// world events and the map with its agent groups. Visitors whose stay is over, or who were sent
// home, walk off the map a few frames later.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace Ascent.Worlds
{
    public struct GameTime
    {
        public double TotalDays;
        public void AddTime(double days, double hours, double minutes, double seconds)
            => TotalDays += days + hours / 24.0 + minutes / 1440.0 + seconds / 86400.0;
    }

    public class WorldTime
    {
        public GameTime CurrentTime;
        public bool IsPaused { get; private set; }
        public void SetPaused(bool paused) => IsPaused = paused;
    }

    public class World
    {
        public static World Active { get; internal set; }
        public Map ActiveMap { get; internal set; }
        public WorldTime Time { get; } = new WorldTime();

        /// <summary>Raised when the player accepts a discovered location.</summary>
        public static event Action<Destination> DestinationDiscovered;
        internal static void RaiseDiscovered(Destination d) => DestinationDiscovered?.Invoke(d);
    }

    /// <summary>A place on the world map.</summary>
    public class Destination
    {
        public string Label { get; internal set; }
        public string Description { get; internal set; }
        public bool Discovered { get; internal set; }
    }

    public class FactionDec : Dec.Dec { }
    public static class FactionDecOf { public static FactionDec Player => Dec.Database<FactionDec>.Get("Player"); }

    public class WorldEventWorker { }
    public class WorldEventWorker_Visitors : WorldEventWorker { public AgentGroupDec GroupDec { get; set; } }
    public class WorldEventDec : Dec.Dec { public List<WorldEventWorker> Workers { get; set; } = new List<WorldEventWorker>(); }
    public class EventSeverityDec : Dec.Dec { }
}

namespace Ascent.Maps
{
    public class MapData
    {
        public Vector3I Bounds { get; internal set; }
        public AabbI BoundsAabbI => new AabbI(Vector3I.Zero, Bounds);
    }

    public class AgentGroupDec : Dec.Dec
    {
        public FactionDec Faction { get; set; }
        public int Size { get; set; } = 3;
    }

    public class AgentGroup
    {
        internal int LeftAtFrame = -1;
        public FactionDec Faction { get; internal set; }
        public Objective Objective { get; set; }
        public List<Agent> Agents { get; } = new List<Agent>();

        /// <summary>Up to the dec's size of named humans, one on each position, members of this group.</summary>
        public IEnumerable<Agent> SpawnAgents(AgentGroupDec dec, Map map, IEnumerable<(Vector3I pos, Direction dir)> positions, string context)
        {
            var made = new List<Agent>();
            foreach (var (pos, _) in positions.Take(dec.Size))
            {
                Human h = Names.NewHuman(Faction);
                h.Group = this;
                h.Spawn(map, new Vector3(pos.X, pos.Y, pos.Z), Vector3.Zero, true);
                h.RefreshActiveTask();
                Agents.Add(h);
                made.Add(h);
            }
            return made;
        }
    }

    public class AgentGroupManager
    {
        public List<AgentGroup> Groups { get; } = new List<AgentGroup>();

        public AgentGroup SpawnGroup(AgentGroupDec dec, Map map)
        {
            var g = new AgentGroup { Faction = dec.Faction };
            Groups.Add(g);
            return g;
        }
    }

    public class Map
    {
        /// <summary>Frames a leaving group takes to walk off the map.</summary>
        internal const int WalkOffFrames = 20;
        internal readonly List<Entity> Entities = new List<Entity>();
        public MapData Data { get; } = new MapData();
        public AgentGroupManager AgentGroupManager { get; } = new AgentGroupManager();
        public IEnumerable<Entity> SpawnedEntities => Entities.ToList();
        public IEnumerable<T> GetSpawnedEntities<T>() => Entities.OfType<T>().ToList();
        public int GetTerrainHeightAtPosition(int x, int z) => 0;

        /// <summary>One frame of the visitors' AI: a stay that is over turns them home, and a group
        /// whose members are leaving is off the map WalkOffFrames later.</summary>
        internal void Update(int frame, GameTime now)
        {
            foreach (AgentGroup g in AgentGroupManager.Groups.ToList())
            {
                if (g.Objective is Objective_VisitBase vb && !vb.IsLeaving && now.TotalDays >= vb.Until.TotalDays)
                {
                    vb.IsLeaving = true;
                    foreach (Agent a in g.Agents) a.RefreshActiveTask();
                }
                bool leaving = g.Agents.Any(a => a.IsSpawned && a.Task == "leaving");
                if (leaving && g.LeftAtFrame < 0) g.LeftAtFrame = frame;
                if (g.LeftAtFrame >= 0 && frame - g.LeftAtFrame >= WalkOffFrames)
                    foreach (Agent a in g.Agents.Where(a => a.IsSpawned && !a.IsDeadOrDowned)) a.Despawn();
                if (g.Agents.All(a => !a.IsSpawned)) AgentGroupManager.Groups.Remove(g);
            }
        }
    }

    public static class MapUtility
    {
        /// <summary>The nearest cell on the map's border.</summary>
        public static Vector3I GetClosestReachableBorderMapPosition(Vector3I from)
        {
            Vector3I b = World.Active.ActiveMap.Data.Bounds;
            int toW = from.X, toE = b.X - 1 - from.X, toN = from.Z, toS = b.Z - 1 - from.Z;
            int min = Math.Min(Math.Min(toW, toE), Math.Min(toN, toS));
            if (min == toW) return new Vector3I(0, from.Y, from.Z);
            if (min == toE) return new Vector3I(b.X - 1, from.Y, from.Z);
            if (min == toN) return new Vector3I(from.X, from.Y, 0);
            return new Vector3I(from.X, from.Y, b.Z - 1);
        }
    }
}
