using System;
using System.Collections.Generic;

namespace AshWealth;

/// <summary>Per-faction standing (0–100). Drives price edge and contract frequency.
/// Mechanoids start warier; raiders start lowest.</summary>
public static class FactionRep
{
    static readonly Dictionary<string, int> Defaults = new Dictionary<string, int>
    {
        ["settler"] = 55, ["scavenger"] = 50, ["remnant"] = 48, ["mechanoid"] = 45, ["cultist"] = 40, ["raider"] = 35,
    };

    static readonly Dictionary<string, int> _rep = new Dictionary<string, int>();

    public static int Get(string? faction)
    {
        // Null faction reads as neutral 50 and is never stored.
        if (faction == null) return 50;
        if (_rep.TryGetValue(faction, out int r)) return r;
        int d = Defaults.TryGetValue(faction, out int def) ? def : 50;
        // First read stores the default, so later Adds build on that seeded value.
        _rep[faction] = d;
        return d;
    }

    /// <summary>Reputation gain multiplier. Raiders trade grudgingly: their standing
    /// still climbs with deliveries, just less per run.</summary>
    public static float GainMul(string faction) => faction == "raider" ? 0.25f : 1f;

    public static void Add(string faction, int delta)
    {
        if (faction == null || delta == 0) return;
        int before = Get(faction);
        // Standing is kept in 0..100; an overshoot such as 95 + 10 stores 100.
        int after = Math.Clamp(before + delta, 0, 100);
        _rep[faction] = after;
        // A tier change is worth telling the player once; quiet on ordinary rep drift.
        int tierBefore = Tier(before);
        if (Tier(after) != tierBefore)
        {
            // Notice failures are ignored so a display problem never blocks the standing change.
            try { WealthEvents.ShowNotice(TradeCaravan.FactionLabel(faction) + " standing: " + TierName(after), after > before ? "Your dealings have earned their regard." : "You've soured relations."); } catch { }
        }
        WealthMod.Log($"[rep] {faction} {before}→{after} ({(delta > 0 ? "+" : "")}{delta})");
    }

    /// <summary>Standing bands the player can feel and plan around.</summary>
    public static int Tier(int rep) => rep < 20 ? 0 : rep < 40 ? 1 : rep < 60 ? 2 : rep < 80 ? 3 : 4;
    public static int TierOf(string faction) => Tier(Get(faction));
    /// <summary>Display label for a standing band.</summary>
    public static string TierName(int rep)
    {
        return WealthI18n.L(Tier(rep) == 4 ? "Trusted" : Tier(rep) == 3 ? "Friendly" : Tier(rep) == 2 ? "Neutral" : Tier(rep) == 1 ? "Wary" : "Hostile");
    }

    /// <summary>Extra price markup (+) or discount (−) for trading with a faction, from −0.1 to +0.18.</summary>
    public static float PriceEdge(string faction)
    {
        // Rep 50 is neutral; rep 100 gives +0.18, rep 0 gives −0.10, rep 75 gives +0.09.
        float v = (Get(faction) - 50) / 50f;   // −1..+1
        return v >= 0f ? v * 0.18f : v * 0.10f;
    }

    /// <summary>Contract frequency multiplier from the best standing among the given factions,
    /// kept within ±30%.</summary>
    public static float FrequencyMul(IEnumerable<string> factions)
    {
        // Starting at 40 sets a floor, so an empty set or all-hostile factions behave as rep 40.
        int best = 40;
        foreach (string f in factions) best = Math.Max(best, Get(f));
        float v = (best - 50) / 50f;               // −1..+1
        // Higher standing lowers the multiplier: best 100 gives 0.7, best 40 gives 1.06.
        return Math.Clamp(1f - v * 0.30f, 0.7f, 1.3f);
    }

    public static Dictionary<string, int> Snapshot() => new Dictionary<string, int>(_rep);
    public static void Restore(Dictionary<string, int>? data)
    {
        _rep.Clear();
        // Loaded values are clamped into 0..100; missing factions fall back to defaults on first
        // read.
        if (data != null) foreach (var kv in data) _rep[kv.Key] = Math.Clamp(kv.Value, 0, 100);
    }
    /// <summary>
    /// Clearing is enough because Get reseeds defaults lazily.
    /// </summary>
    public static void ResetToDefaults() => _rep.Clear();
}
