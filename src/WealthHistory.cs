// Colony wealth getter + sampled history + derived tier milestones.
using Ascent.Worlds;
using System;
using System.Collections.Generic;

namespace AshWealth
{
    /// <summary>
    /// Keeps the latest valued breakdown, a capped list of net-worth samples, and the tier
    /// milestones crossed. All of it is cleared when World.Active becomes a different instance.
    /// </summary>
    public static class WealthHistory
    {
        public struct Sample { public double Day; public float NetWorth; public float[] ByCat; }
        public struct Milestone { public double Day; public int TierIndex; public string Name; }

        /// <summary>
        /// A sample needs both this much game time and MinSampleGapMs of real time. Fast-forwarding
        /// therefore cannot flood the history.
        /// </summary>
        public const double SampleDays = 0.1;      // minimum game days between samples
        public const int MaxSamples = 480;         // history length kept
        private const ulong MinSampleGapMs = 300;  // never sample faster than this many real ms
        public static WealthModel.Breakdown Latest;
        public static bool HasLatest;
        private static readonly List<Sample> _samples = new List<Sample>();
        private static readonly List<Milestone> _milestones = new List<Milestone>();
        public static IReadOnlyList<Sample> Samples => _samples;
        public static IReadOnlyList<Milestone> Milestones => _milestones;
        /// <summary>
        /// Starting at negative infinity makes the first game-day gap always large enough.
        /// </summary>
        private static double _lastSampleDay = double.NegativeInfinity;
        private static ulong _lastSampleMs;
        private static int _lastMilestoneTier = -1;
        private static World _lastWorld;

        /// <summary>Call every game tick (main thread).</summary>
        public static void Tick()
        {
            try
            {
                var w = World.Active;
                if (w == null || w.ActiveMap == null) return;
                // The world is compared by reference, so a newly loaded world counts as a new
                // colony even if it looks the same.
                if (!ReferenceEquals(w, _lastWorld)) { _lastWorld = w; ResetForColony(); }
                ulong now = Godot.Time.GetTicksMsec();
                double day = w.Time.CurrentTime.TotalDays;

                // Suppose the last sample was on day 3.0. On day 3.05 nothing is due; on day 3.1 a
                // sample is due once 300 ms of real time have passed.
                bool timeDue = (day - _lastSampleDay) >= SampleDays && (now - _lastSampleMs) >= MinSampleGapMs;
                // While HasLatest is false, the walk runs on every tick until an on-map reading
                // succeeds.
                if (HasLatest && !timeDue) return;                 // nothing due: skip the expensive walk
                Recompute(day, now, timeDue);
            }
            catch (Exception e) { WealthMod.Log("[history] tick error: " + e.Message); }
        }

        /// <summary>Command-line & diagnostics: force a recompute now.</summary>
        public static void PrimeNow()
        {
            try
            {
                var w = World.Active;
                if (w == null || w.ActiveMap == null) return;
                Recompute(w.Time.CurrentTime.TotalDays, Godot.Time.GetTicksMsec(), false);
            }
            catch (Exception e) { WealthMod.Log("[history] prime error: " + e.Message); }
        }

        /// <summary>
        /// When forceSample is false, only Latest is refreshed. The exception is an empty history,
        /// which always gets a first sample.
        /// </summary>
        private static void Recompute(double day, ulong now, bool forceSample)
        {
            Latest = WealthModel.Compute();
            HasLatest = Latest.OnMap;
            // A failed reading leaves HasLatest false, and Tick then retries on the next tick.
            if (!HasLatest) return;                                // off-map: no sample, no milestone change

            if (forceSample || _samples.Count == 0)
            {
                Push(day, Latest);
                _lastSampleDay = day;
                _lastSampleMs = now;
            }
        }

        private static void Push(double day, WealthModel.Breakdown b)
        {
            var by = new float[WealthCategories.Order.Length];
            // Indexing by (int)c requires each WealthCat value to lie in 0..Order.Length-1.
            foreach (WealthCat c in WealthCategories.Order) by[(int)c] = b.CategoryValue(c);
            _samples.Add(new Sample { Day = day, NetWorth = b.NetWorth, ByCat = by });
            // Once 480 samples are held, each new sample drops the oldest one.
            if (_samples.Count > MaxSamples) _samples.RemoveAt(0);

            int tier = WealthTiers.Of(b.NetWorth).Index;
            if (_lastMilestoneTier < 0) { _lastMilestoneTier = tier; return; }   // first ever reading: baselines, no fake milestones
            if (tier > _lastMilestoneTier)                          // crossed one or more tier thresholds this sample
            {
                // Every crossed tier is logged, each with the same day. Going from tier 1 to tier
                // 4 adds milestones for tiers 2, 3 and 4.
                for (int i = _lastMilestoneTier + 1; i <= tier; i++)
                    _milestones.Add(new Milestone { Day = day, TierIndex = i, Name = WealthTiers.All[i].Name });
                _lastMilestoneTier = tier;
            }
        }

        private static void ResetForColony()
        {
            _samples.Clear();
            _milestones.Clear();
            _lastMilestoneTier = -1;
            HasLatest = false;
            _lastSampleDay = double.NegativeInfinity;
            _lastSampleMs = 0;
            // These caches are cleared before Tick's Recompute for the new world, so values are
            // derived from scratch rather than reused from the previous colony.
            WealthValue.Reset();
            WealthCategories.Reset();
            // trade state is per-world too, so caravans/contracts from one colony don't leak into the next
            CaravanCatalog.Reset();
            TradeState.ClearActiveCaravans();
            CaravanRaid.ResetForWorld();
            // Resetting WealthEvents too means the new colony's first reading becomes a baseline
            // rather than a banner.
            WealthEvents.ResetForNewGame();
        }
    }
}
