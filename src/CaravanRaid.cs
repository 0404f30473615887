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
/// Opt-in ambushes: a random raid group telegraphed ahead of time. Repelling
/// it earns credits and goodwill; losing the caravan costs standing.
/// </summary>
public static class CaravanRaid
{
    /// <summary>
    /// One generator shared by the roll, target pick and reward, so raid odds and payouts are not
    /// reproducible between runs.
    /// </summary>
    private static readonly Random _rng = new Random();
    private static readonly List<Agent> _raiders = new List<Agent>();
    /// <summary>
    /// Starts far in the past so the first roll is not blocked by the cooldown.
    /// </summary>
    private static double _lastRaidDay = -999;
    /// <summary>
    /// Any negative value means no raid is telegraphed; SpawnRaid and the dev hook are the only
    /// places that set or clear the spawn day besides ticks with ambushes off.
    /// </summary>
    private static double _telegraphAt = -1;   // while >= 0, raid spawns at this day
    private static TradeCaravan _target;
    private static double _spawnedDay;
    private static double _nextRollDay;
    private static TradeCaravan _pending;

    /// <summary>
    /// A roll that succeeds at day 10.0 spawns the raid at day 10.4.
    /// </summary>
    private const double LeadDays = 0.40;     // telegraph lead time
    /// <summary>
    /// A raid that neither side has finished by this long after spawning is scored on whether the
    /// caravan still lives.
    /// </summary>
    private const double TimeoutDays = 2.5;   // resolve the ambush after this long
    /// <summary>
    /// Measured from the day raiders actually spawned, not from the telegraph.
    /// </summary>
    private const double CooldownDays = 6.0;  // cooldown between raids
    /// <summary>
    /// With a 0.25-day interval and 15% chance, a fully eligible window averages about 1.7 days
    /// before a raid is telegraphed.
    /// </summary>
    private const double RollEveryDays = 0.25;
    private const double RaidChance = 0.15;
    private const int RaidGroups = 2;         // raider groups per ambush

    /// <summary>Forget the target if its caravan leaves before the ambush resolves.</summary>
    public static void OnCaravanRetired(TradeCaravan c)
    {
        try
        {
            // Only the caravan currently under attack matters; a caravan that is merely
            // telegraphed stays in _pending and SpawnRaid drops it if it can no longer trade.
            if (c == null || !ReferenceEquals(_target, c)) return;
            WealthMod.Log("[raid] target caravan left before the ambush resolved — no loss, no penalty");
            _target = null;
            // Raiders are despawned because no resolution will run once the target is null.
            Cleanup();
        }
        catch { }
    }

    /// <summary>
    /// Advances the ambush: spawns a telegraphed raid when due, resolves a running
    /// one, or rolls for a new one.
    /// </summary>
    public static void Tick()
    {
        try
        {
            var map = World.Active?.ActiveMap;
            if (map == null) return;
            double now = TradeState.Now();
            // Turning ambushes off cancels a telegraph but lets a raid already on the map run to
            // its resolution.
            if (!WealthTunables.Ambushes && _raiders.Count == 0)
            {
                _telegraphAt = -1; return;
            }

            // Spawning runs before the resolution check so a raid that spawns this tick is not
            // scored until the next one.
            if (_telegraphAt >= 0 && now >= _telegraphAt)
                SpawnRaid(map, now);

            if (_raiders.Count > 0)
                CheckResolution(map, now);
            else if (_telegraphAt < 0 && now >= _nextRollDay &&
                     now - _lastRaidDay >= CooldownDays)
            {
                // The next roll time advances even when the roll fails or no caravan is eligible.
                _nextRollDay = now + RollEveryDays;
                TryStartRaid(now);
            }
        }
        catch (Exception ex) { WealthMod.Log("[raid] tick error: " + ex.Message); }
    }

    private static void TryStartRaid(double now)
    {
        var live = TradeState.Caravans.Where(TradeState.CanTradeWith)
                    .Where(c => now - c.ArrivalDay > 0.3).ToList();   // settled in
        // A draw above RaidChance means no raid this roll.
        if (live.Count == 0 || _rng.NextDouble() > RaidChance)
        {
            return;
        }
        _pending = live[_rng.Next(live.Count)];
        _telegraphAt = now + LeadDays;
        try
        {
            WealthEvents.ShowNotice(
                WealthI18n.L("Ambush incoming!"),
                WealthI18n.F("Raiders are moving to hit the {0} caravan. Defend them, or leave them to it.",
                    TradeCaravan.SpecialtyLabel(_pending.Specialty)));
        }
        catch { }
        WealthMod.Log("[raid] telegraphed on " + _pending.Faction + " caravan");
    }

    private static void SpawnRaid(Map map, double now)
    {
        // Cleared first so a failed spawn does not retry every tick.
        _telegraphAt = -1;
        var target = _pending;
        _pending = null;
        // A caravan that left or can no longer trade during the lead time cancels the raid
        // silently.
        if (target == null || !TradeState.CanTradeWith(target)) return;
        try
        {
            var dec = Database<AgentGroupDec>.Get("RaidersLow");
            if (dec == null) { WealthMod.Log("[raid] no RaidersLow dec"); return; }

            // Clears before adding so the count logged and resolved covers only this ambush.
            _raiders.Clear();
            for (int b = 0; b < RaidGroups; b++)
            {
                // Each call rotates the map edge, so the two groups usually come from different
                // sides.
                var candidates = CaravanSpawner.EdgeSpawnPositions(map, 5).ToList();
                if (candidates.Count == 0) continue;
                var group = map.AgentGroupManager.SpawnGroup(dec, map);
                if (group == null) continue;
                group.Objective = new Objective_GuardArea { Bounds = TargetArea(map, target) };
                var spawned = group.SpawnAgents(dec, map, candidates, "map").ToList();
                if (spawned.Count > 0) _raiders.AddRange(spawned);
            }
            // With no raider spawned, no target or cooldown is recorded and a new roll can come at
            // the next interval.
            if (_raiders.Count == 0) return;
            _target = target;
            _spawnedDay = now;
            _lastRaidDay = now;
            WealthMod.Log($"[raid] spawned {_raiders.Count} raiders on {target.Faction} caravan");
            try { WealthEvents.ShowNotice(WealthI18n.L("Ambush!"), WealthI18n.L("Raiders are attacking the caravan!")); }
            catch { }
        }
        catch (Exception ex) { WealthMod.Log("[raid] spawn error: " + ex.Message); }
    }

    private static AabbI TargetArea(Map map, TradeCaravan target)
    {
        try
        {
            // the caravan's own visit area if its group is still active
            if (target?.Group?.Objective is Objective_VisitBase vb && vb.Bounds.Size != Vector3I.Zero)
                return vb.Bounds;
            // otherwise a 16x16 patch around the caravan's leader
            var leader = target?.LeaderPawn;
            if (leader != null && leader.IsSpawned)
            {
                var p = leader.PositionWorld.ToMapSpace();
                // Origin is clamped to the map; a leader at (3, 40) gives an origin of (0, 32).
                var o = new Vector3I(Math.Max(0, p.X - 8), 0, Math.Max(0, p.Z - 8));
                // Size is cut at the far edge; with a map 100 wide and origin 90, the width
                // becomes 10.
                var s = new Vector3I(Math.Min(16, map.Data.Bounds.X - o.X), map.Data.Bounds.Y, Math.Min(16, map.Data.Bounds.Z - o.Z));
                if (s.X > 0 && s.Z > 0) return new AabbI(o, s);
            }
        }
        catch (Exception ex) { WealthMod.Log("[raid] target area fallback: " + ex.Message); }
        // Last resort guards the whole map.
        return new AabbI(Vector3I.Zero, map.Data.Bounds);
    }

    private static void CheckResolution(Map map, double now)
    {
        // Raiders that are dead, downed, null or on another map no longer count as a threat.
        int alive = _raiders.Count(a => a != null && ReferenceEquals(a.Map, map) && !a.IsDeadOrDowned);
        bool caravanAlive = TradeState.IsAlive(_target);
        bool timedOut = now - _spawnedDay > TimeoutDays;
        // The raid resolves when the raiders are all out, the caravan falls, or the timeout
        // passes.
        if (alive > 0 && caravanAlive && !timedOut) return;

        if (caravanAlive)
        {
            // Reward ranges from 300 to 699 credits.
            int reward = 300 + _rng.Next(400);
            TradeState.GrantCredits(reward);
            FactionRep.Add(_target.Faction, 6);
            try
            {
                WealthEvents.ShowNotice(WealthI18n.L("Ambush repelled!"),
                    WealthI18n.F("The {0} caravan pulled through. +{1} cr and their gratitude.",
                        TradeCaravan.FactionLabel(_target.Faction), reward));
            }
            catch { }
        }
        else if (_target != null)
        {
            // Retiring the caravan calls OnCaravanRetired, which would clear _target as a caravan
            // that left unharmed; the lost one is taken off the target first.
            var lost = _target; _target = null;
            TradeState.LoseCaravan(lost);
            FactionRep.Add(lost.Faction, -4);
            try
            {
                WealthEvents.ShowNotice(WealthI18n.L("Caravan lost"),
                    WealthI18n.F("The {0} caravan was overrun. Their kin won't forget you let it happen.",
                        TradeCaravan.FactionLabel(lost.Faction)));
            }
            catch { }
        }
        // Cleanup despawns any surviving raiders, including ones still fighting at a timeout.
        Cleanup();
        _target = null;
    }

    private static void Cleanup()
    {
        try
        {
            // Iterates a copy so despawning cannot disturb the list being walked.
            foreach (var a in _raiders.ToList())
                if (a != null && a.IsSpawned) { try { EntitySpawner.DespawnDeferred(a); } catch { } }
        }
        catch { }
        _raiders.Clear();
    }

    /// <summary>Called on world load: drop any in-flight raid.</summary>
    public static void ResetForWorld()
    {
        Cleanup();
        _target = null;
        _pending = null;
        // The cooldown and roll schedule start over too, since the loaded world's days need not
        // follow the last one's.
        _lastRaidDay = -999; _nextRollDay = 0;
        _telegraphAt = -1;
    }

    /// <summary>
    /// Dev aid: telegraph a raid on the first tradeable caravan so that it spawns
    /// on the next tick.
    /// </summary>
    public static void DevForceRaid()
    {
        var target = TradeState.Caravans.FirstOrDefault(TradeState.CanTradeWith);
        if (target == null) { WealthMod.Log("[raid][dev] no caravan present"); return; }
        _pending = target;
        // Spawns on the next tick because the telegraph day is already due; it ignores the ambush
        // setting only if a raid is already running.
        _telegraphAt = TradeState.Now();
        WealthMod.Log("[raid][dev] forcing raid on " + target.Faction);
    }
}
