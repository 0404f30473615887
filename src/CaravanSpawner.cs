/*
 * Spawns a trade caravan as a visitor group at a map edge and dresses it by faction. It also turns
 * visit groups around toward the border and answers leader-state checks. Spawn resolves a reusable
 * group definition once and caches it. It then takes edge positions, gives the group a visit
 * objective bounded by the colony's buildings, spawns the agents, and applies faction weapons,
 * apparel and colours. Sending groups home works by rewriting that same visit objective, so it
 * only affects groups built around Objective_VisitBase. EdgeSpawnPositions keeps a rotating edge
 * counter that every caller shares, raids included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Dec;
using Godot;

namespace AshWealth;

/// <summary>
/// Caravan pawns: spawning a caravan that reuses visitor content, faction dress,
/// sending groups home, and leader checks.
/// </summary>
public static class CaravanSpawner
{
    /// <summary>
    /// One shared generator drives the weapon and outfit picks and the 60% accessory roll.
    /// </summary>
    private static readonly Random _rng = new Random();
    /// <summary>
    /// Filled by Resolve on its first success and kept after that; while it stays null, every Spawn
    /// tries the lookup again.
    /// </summary>
    private static AgentGroupDec _groupDec; // visitor group, reused deliberately
    // per-faction kit
    private static readonly Dictionary<string, (string[] Weapons, string[] Outfits, string[] Accessories)> Gear =
        new Dictionary<string, (string[], string[], string[])>
    {
        // A null or unlisted faction falls back to the "scavenger" kit, whose empty accessory list
        // skips the accessory roll.
        ["settler"]    = (new[] { "ServicePistol", "HuntingRifle", "Knife", "Club" },
                          new[] { "WorkClothes", "BasicClothes" }, new[] { "SummerHat" }),
        ["scavenger"]  = (new[] { "ServicePistol", "MagnumRevolver", "Machete", "Knife" },
                          new[] { "ScrapArmor", "BasicClothes" }, new string[0]),
        ["raider"]     = (new[] { "PDW", "HuntingShotgun", "Machete", "Mace", "Sledgehammer" },
                          new[] { "ScrapArmor", "BallisticVest" }, new[] { "ImpactHelmet" }),
        ["remnant"]    = (new[] { "AssaultRifle", "HuntingRifle", "ServicePistol" },
                          new[] { "BallisticVest", "CarapaceArmor" }, new[] { "ImpactHelmet", "CarapaceHelm" }),
        ["cultist"]    = (new[] { "PDW", "ServicePistol", "Claymore" },
                          new[] { "FineClothes", "CarapaceArmor" }, new[] { "CarapaceHelm" }),
        ["mechanoid"]  = (new[] { "AssaultRifle", "PDW" },
                          new[] { "CarapaceArmor" }, new[] { "CarapaceHelm" }),
    };
    // faction tint: primary, secondary, armor
    private static readonly Dictionary<string, (Color Primary, Color Secondary, Color Armor)> Colors =
        new Dictionary<string, (Color, Color, Color)>
    {
        // Unlike Gear there is no fallback here, so an unlisted faction keeps the spawned pawns'
        // default colours.
        ["settler"]    = (new Color(0.36f, 0.42f, 0.25f), new Color(0.52f, 0.44f, 0.30f), new Color(0.42f, 0.40f, 0.30f)),
        ["scavenger"]  = (new Color(0.44f, 0.36f, 0.28f), new Color(0.30f, 0.30f, 0.33f), new Color(0.46f, 0.40f, 0.32f)),
        ["raider"]     = (new Color(0.42f, 0.12f, 0.12f), new Color(0.13f, 0.12f, 0.14f), new Color(0.26f, 0.10f, 0.10f)),
        ["remnant"]    = (new Color(0.28f, 0.34f, 0.26f), new Color(0.30f, 0.37f, 0.44f), new Color(0.32f, 0.36f, 0.30f)),
        ["cultist"]    = (new Color(0.44f, 0.30f, 0.54f), new Color(0.86f, 0.86f, 0.92f), new Color(0.50f, 0.40f, 0.62f)),
        ["mechanoid"]  = (new Color(0.20f, 0.22f, 0.26f), new Color(0.30f, 0.72f, 0.76f), new Color(0.26f, 0.29f, 0.33f)),
    };

    /// <summary>Spawn a caravan group at the map edge. Returns the leader.</summary>
    public static Agent Spawn(string faction, double stayDays, out AgentGroup group)
    {
        // The out value is set only on the success path, so any early return or exception leaves
        // the caller with a null group.
        group = null;
        // Declared outside the try so that the catch can despawn a group that was created before
        // the failure.
        AgentGroup grp = null;
        try
        {
            var map = World.Active?.ActiveMap;
            if (map == null) return null;
            if (!Resolve()) { WealthMod.Log("[caravan] no visitor content to reuse"); return null; }

            var positions = EdgeSpawnPositions(map, 6).ToList();
            if (positions.Count == 0) { WealthMod.Log("[caravan] no spawn positions"); return null; }

            grp = map.AgentGroupManager.SpawnGroup(_groupDec, map);
            if (grp == null) { WealthMod.Log("[caravan] SpawnGroup returned null"); return null; }

            // defined visit behaviour: migrate in, visit a few days, depart
            grp.Objective = BuildVisitObjective(map, stayDays);

            var agents = grp.SpawnAgents(_groupDec, map, positions, "map").ToList();
            // A group that exists but spawned no agents is returned as a failure without being
            // despawned.
            if (agents.Count == 0) { WealthMod.Log("[caravan] SpawnAgents produced none"); return null; }

            // Runs after spawning because gear goes into each Human's inventory.
            EquipFactionGear(agents, faction);

            // The first spawned agent is the leader that callers track with the Leader* checks
            // below.
            var leader = agents[0];
            group = grp;
            WealthMod.Log($"[caravan] spawned {agents.Count} pawn(s), leader '{leader?.ShortNameOrLabel}', " +
                          $"faction {grp.Faction?.DecName}");
            return leader;
        }
        catch (Exception ex)
        {
            WealthMod.Log("[caravan] spawn error: " + ex);
            // Removes any members already placed, so a failure partway through leaves no pawns
            // behind.
            if (grp != null) { try { DespawnGroup(grp); } catch { } }
            return null;
        }
    }

    /// <summary>Remove a visit group from the map.</summary>
    public static void DespawnGroup(AgentGroup grp)
    {
        try
        {
            if (grp?.Agents == null) return;
            foreach (var a in grp.Agents.ToList())
            {
                try { if (a != null) a.Despawn(); } catch { }
            }
        }
        catch (Exception ex) { WealthMod.Log("[caravan] despawn error: " + ex.Message); }
    }

    /// <summary>
    /// Leave at once: exit the colony at the map edge instead of popping off the
    /// map. Falls back to despawn if the exit can't be arranged.
    /// </summary>
    public static bool SendAway(AgentGroup grp)
    {
        try
        {
            // Every path returns true, a null group included, so callers can treat the group as
            // handled either way.
            if (grp == null) return true;
            if (SendGroupHome(grp)) return true;
            // Reached when the group has no visit objective to redirect, so its members are
            // removed outright.
            DespawnGroup(grp);
            return true;
        }
        catch (Exception ex)
        {
            WealthMod.Log("[caravan] send-away failed, despawning instead: " + ex.Message);
            try { DespawnGroup(grp); } catch { }
            return true;
        }
    }

    /// <summary>
    /// Flip a visit group from "arrive and stay" to "depart now", walking to the
    /// map border. Each member refreshes its active task to pick up the change.
    /// </summary>
    private static bool SendGroupHome(AgentGroup grp)
    {
        var vb = grp?.Objective as Objective_VisitBase;
        if (vb == null) return false;
        // The leave point is picked only once, so calling this again on a leaving group does not
        // reroute it.
        if (!vb.IsLeaving)
        {
            vb.LeavePoint = MapUtility.GetClosestReachableBorderMapPosition(vb.Bounds.Center);
            vb.IsLeaving = true;
        }
        vb.Walk = true;
        try
        {
            // Setting Until to the current time marks the visit as already over.
            if (Ascent.Worlds.World.Active?.Time != null)
                vb.Until = Ascent.Worlds.World.Active.Time.CurrentTime;
        }
        catch { }
        if (grp.Agents != null)
            foreach (var a in grp.Agents.ToList())
            {
                // Each member restarts its current task so it picks up the leaving objective
                // instead of finishing its old job.
                try { a?.RefreshActiveTask(); } catch { }
            }
        return true;
    }

    /// <summary>
    /// Rescue sweep: route every visiting non-player group home by the map
    /// edge. Returns how many groups were sent.
    /// </summary>
    public static int SendAllVisitorsHome(Map map)
    {
        int sent = 0;
        try
        {
            var groups = map?.AgentGroupManager?.Groups?.ToList();
            if (groups == null) return 0;
            foreach (var g in groups)
            {
                try
                {
                    // Skips empty groups, the player's own groups and groups that are not
                    // visiting; raiders guarding an area are left alone.
                    if (g?.Agents == null || g.Agents.Count == 0) continue;
                    if (ReferenceEquals(g.Faction, FactionDecOf.Player)) continue;
                    if (!(g.Objective is Objective_VisitBase)) continue;
                    // SendGroupHome succeeds for every visit group, so this counts all groups that
                    // passed the filters.
                    if (SendGroupHome(g)) sent++;
                }
                catch { }
            }
            WealthMod.Log($"[caravan] rescue sweep: sent {sent} visiting group(s) home");
        }
        catch (Exception ex) { WealthMod.Log("[caravan] rescue sweep error: " + ex.Message); }
        return sent;
    }

    public static bool LeaderGone(Agent leader)
    {
        // A lookup that throws is treated as gone.
        try { return leader == null || !leader.IsSpawned; } catch { return true; }
    }

    public static bool LeaderDowned(Agent leader)
    {
        // Downed only counts while the leader is still spawned; a despawned leader is gone rather
        // than downed.
        try { return leader != null && leader.IsSpawned && leader.IsDeadOrDowned; }
        catch { return false; }
    }

    public static bool OnActiveMap(Agent leader)
    {
        try
        {
            var map = World.Active?.ActiveMap;
            return leader != null && map != null && ReferenceEquals(leader.Map, map);
        }
        catch { return false; }
    }

    public static bool LeaderPresent(Agent leader)
    {
        // Present means spawned, on the active map and neither dead nor downed.
        try { return !LeaderGone(leader) && OnActiveMap(leader) && !leader.IsDeadOrDowned; }
        catch { return false; }
    }

    public static bool AnyLiving(AgentGroup grp)
    {
        try
        {
            if (grp?.Agents == null) return false;
            // Downed members still count as living here, unlike in NewLeaderOf.
            return grp.Agents.Any(a => a != null && a.IsSpawned);
        }
        catch { return false; }
    }

    /// <summary>First group member who can carry on: spawned and not downed.</summary>
    public static Agent NewLeaderOf(AgentGroup grp)
    {
        try
        {
            if (grp?.Agents == null) return null;
            return grp.Agents.FirstOrDefault(a => a != null && a.IsSpawned && !a.IsDeadOrDowned);
        }
        catch { return null; }
    }

    // ---- internals ----

    private static bool Resolve()
    {
        // Only a successful lookup is cached; a failed one is retried on the next call.
        if (_groupDec != null) return true;
        try
        {
            // reuse the visitor group held by FriendlyVisitation's worker; fall back
            // to the wandering scavengers group
            var fv = Database<WorldEventDec>.Get("FriendlyVisitation");
            // The first Visitors worker that carries a group definition is used.
            if (fv?.Workers != null)
                foreach (var w in fv.Workers)
                    if (w is WorldEventWorker_Visitors wv && wv.GroupDec != null) { _groupDec = wv.GroupDec; break; }
            if (_groupDec == null)
                _groupDec = Database<AgentGroupDec>.Get("WanderingScavengers");
            return _groupDec != null;
        }
        catch (Exception ex) { WealthMod.Log("[caravan] resolve error: " + ex.Message); return false; }
    }

    private static Objective BuildVisitObjective(Map map, double stayDays)
    {
        var until = World.Active.Time.CurrentTime;
        // Stays shorter than an hour are raised to 1/24 of a day; for example, stayDays 0 still
        // gives an hour-long visit before the group departs.
        until.AddTime(Math.Max(1.0 / 24.0, stayDays), 0, 0, 0); // at least an hour, then depart
        Objective obj = new Objective_VisitBase(VisitBounds(map), until);
        obj.Walk = true;
        return obj;
    }

    private static AabbI VisitBounds(Map map)
    {
        // Every spawned entity with a BuildableComponent marks part of the colony, and the visit
        // box covers them all.
        var beacons = map.SpawnedEntities.Where(e => e != null && e.HasComponent<BuildableComponent>())
                          .Select(e => e.PositionWorld).ToArray();
        if (beacons.Length != 0)
        {
            float minX = beacons[0].X, minZ = beacons[0].Z, maxX = beacons[0].X, maxZ = beacons[0].Z;
            foreach (var p in beacons)
            {
                minX = Mathf.Min(p.X, minX); minZ = Mathf.Min(p.Z, minZ);
                maxX = Mathf.Max(p.X, maxX); maxZ = Mathf.Max(p.Z, maxZ);
            }
            // Pads the box by 5 on each side. For buildings spanning x 20..40, the origin is 15
            // and the size is 30, so the box covers 15..45. Near the map edge the origin is
            // clamped to 0.
            var origin = new Vector3(Mathf.Max(0, minX - 5), 0, Mathf.Max(0, minZ - 5));
            var size = new Vector3(maxX + 10 - minX, map.Data.Bounds.Y, maxZ + 10 - minZ);
            // Clips the size so the box does not run past the far edge of the map.
            size.X = Mathf.Min(size.X, map.Data.Bounds.X - origin.X);
            size.Z = Mathf.Min(size.Z, map.Data.Bounds.Z - origin.Z);
            return new AabbI(origin.ToMapSpace(), size.ToMapSpace());
        }
        // With no buildings, a 10x10 box is centred on the map. On a 100x100 map the centre at 50
        // becomes an origin of 45, with Y reset to 0.
        var b = new Vector3I(10, map.Data.Bounds.Y, 10);
        var c = map.Data.BoundsAabbI.Center;
        c.X -= b.X / 2; c.Z -= b.Z / 2; c.Y = 0;
        return new AabbI(c, b);
    }

    private static void EquipFactionGear(List<Agent> agents, string faction)
    {
        try
        {
            if (faction == null || !Gear.TryGetValue(faction, out var kit)) kit = Gear["scavenger"];
            // Passes "" for a null faction because a Dictionary lookup with a null key throws.
            bool tint = Colors.TryGetValue(faction ?? "", out var c);
            foreach (var a in agents)
            {
                // Only Human agents have the inventory and appearance being set, so other agents
                // are left as spawned.
                if (!(a is Human h)) continue;
                EquipWeapon(h, kit.Weapons[_rng.Next(kit.Weapons.Length)]);
                EquipApparel(h, kit.Outfits[_rng.Next(kit.Outfits.Length)]);
                // An accessory is added 60% of the time, and only when the kit lists any.
                if (kit.Accessories.Length != 0 && _rng.Next(100) < 60)
                    EquipApparel(h, kit.Accessories[_rng.Next(kit.Accessories.Length)]);
                if (tint) Tint(h, c.Primary, c.Secondary, c.Armor);
            }
        }
        catch (Exception ex) { WealthMod.Log("[caravan] gear/tint failed: " + ex.Message); }
    }

    private static void EquipWeapon(Human h, string decName)
    {
        try
        {
            var w = Database<WeaponDec>.Get(decName)?.MakeEntity() as Weapon;
            // If a name has no matching dec, nothing is equipped and nothing is logged.
            if (w != null) h.Inventory?.TryEquipWeapon(w, WeaponSlot.Main, false);
        }
        catch { }
    }

    private static void EquipApparel(Human h, string decName)
    {
        try
        {
            var a = Database<ApparelDec>.Get(decName)?.MakeEntity() as Apparel;
            if (a != null) h.Inventory?.TryEquipApparel(a, false);
        }
        catch { }
    }

    private static void Tint(Human h, Color primary, Color secondary, Color armor)
    {
        try
        {
            var app = h.Appearance;
            if (app == null) return;
            app.PrimaryColor = primary;
            app.SecondaryColor = secondary;
            app.ArmorColor = armor;
            // Outer wear, hat and carried gear reuse the three faction colours instead of colours
            // of their own.
            app.OuterWearColor = primary;
            app.HatColor = secondary;
            app.CarryGearColor = armor;
            // Tells the renderer to redraw, so the new colours show on a pawn that is already
            // spawned.
            h.Renderer?.OnAppearanceChanged();
        }
        catch { }
    }

    // rotates through the four map edges so arrivals don't all come in from the same side
    private static int _edgeCounter;

    /// <summary>
    /// Up to `count` spawn spots in a row one tile inside a map edge, each facing
    /// into the map; the edge rotates between calls. Also used by raids (CaravanRaid.cs).
    /// </summary>
    internal static IEnumerable<(Vector3I pos, Direction dir)> EdgeSpawnPositions(Map map, int count)
    {
        // The body runs lazily, so the edge counter advances only when the caller starts
        // enumerating, for example through ToList.
        var b = map.Data.Bounds;
        int maxX = b.X - 1, maxZ = b.Z - 1;
        // Maps narrower than 3 tiles on either axis yield no positions.
        if (maxX < 2 || maxZ < 2) yield break;
        int edge = (_edgeCounter++) % 4; // north, south, west, east
        for (int i = 0; i < count; i++)
        {
            int x, z; Direction dir;
            switch (edge)
            {
                // On a 64x64 map with count 6, the north edge gives x = 1..6 at z = 1, with each
                // spot facing +Z into the map.
                case 0: x = 1 + i; z = 1; dir = Direction.PosZ; break;           // off the north edge
                case 1: x = 1 + i; z = maxZ - 1; dir = Direction.NegZ; break;    // off the south edge
                case 2: x = 1; z = 1 + i; dir = Direction.PosX; break;           // off the west edge
                default: x = maxX - 1; z = 1 + i; dir = Direction.NegX; break;   // off the east edge
            }
            // On small maps, spots past the inner limit pile onto the last tile. With width 5, x
            // runs 1, 2, 3, 3, 3, 3.
            x = Math.Clamp(x, 1, maxX - 1);
            z = Math.Clamp(z, 1, maxZ - 1);
            int y;
            // If the terrain height can't be read, the spot falls back to height 0.
            try { y = map.GetTerrainHeightAtPosition(x, z); } catch { y = 0; }
            yield return (new Vector3I(x, y, z), dir);
        }
    }
}
