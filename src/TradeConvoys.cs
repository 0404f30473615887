/*
 * Tracks outbound colony convoys in one shared static list of at most three. Dispatch takes the
 * requested goods off the colony at once and records only the units actually removed, keyed by
 * item name, with a return day five to nine days out. While a map is loaded, Tick resolves each
 * convoy whose return day has passed. Resolve values the goods at the faction's convoy price, may
 * cut the proceeds by an ambush, grants credits and standing, may discover a new route and posts a
 * letter. Snapshot and Restore copy the list out and back for saving and loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dec;
using Ascent.Entities;
using Ascent.Worlds;

namespace AshWealth
{
    // Colony caravans sent to other settlements. Goods are physically removed from
    // the colony now; the credits and standing land once the convoy returns.
    public static class TradeConvoys
    {
        public sealed class Convoy
        {
            public string Faction { get; set; }
            public string LocationName { get; set; }
            public Dictionary<string, int> Goods { get; set; }   // ItemDec name -> units
            public double DepartDay { get; set; }
            public double ReturnDay { get; set; }
            public int DaysLeft(double now) => Math.Max(0, (int)Math.Ceiling(ReturnDay - now));
        }

        /// <summary>
        /// Cap on convoys out at once, checked by both CanDispatch and Dispatch.
        /// </summary>
        public const int MaxOut = 3;
        public const float ConvoySellMul = 0.85f;   // a caravan takes a cut at the other end

        private static readonly List<Convoy> _out = new List<Convoy>();
        private static readonly Random _rng = new Random();
        private static readonly string[] Factions = { "settler", "scavenger", "remnant", "mechanoid", "cultist" };

        private const double AmbushChance = 0.2;       // a caravan lost on the road
        private const double DiscoverChance = 0.25;    // discovers another settlement to trade with

        public static IReadOnlyList<Convoy> Active { get { return _out; } }

        /// <summary>
        /// True only with room below MaxOut and at least one known trade route.
        /// </summary>
        public static bool CanDispatch { get { return _out.Count < MaxOut && TradeState.HasRoutes; } }

        // What a unit of this item brings at that faction, at the convoy cut.
        public static int UnitValue(string faction, ItemDec dec)
        {
            if (dec == null) return 0;
            // Base value times the convoy cut times faction demand: a 10 cr item at demand 1.2
            // gives 10 × 0.85 × 1.2 = 10.2, which rounds to 10.
            float c = WealthValue.ValueOf(dec) * ConvoySellMul * CaravanCatalog.SellDemand(faction, dec);
            // Floored at 1, so any non-null item brings at least 1 cr per unit.
            return Math.Max(1, (int)Math.Round(c));
        }

        public static int EstimateProceeds(string faction, Dictionary<ItemDec, int> goods)
        {
            int g = 0;
            // Uses the requested counts with no ambush loss, so the credits Resolve later grants
            // can differ; a null dictionary gives 0.
            if (goods != null) foreach (var kv in goods) g += UnitValue(faction, kv.Key) * kv.Value;
            return g;
        }

        // Pull goods off the colony and load them on a caravan to `route`.
        public static bool Dispatch(TradeState.Route route, Dictionary<ItemDec, int> goods)
        {
            if (route == null || goods == null || goods.Count == 0 || _out.Count >= MaxOut) return false;
            try
            {
                var taken = new Dictionary<string, int>();
                foreach (var kv in goods)
                {
                    if (kv.Value <= 0 || kv.Key?.DecName == null) continue;
                    // The returned count can be lower than requested, and only that count is
                    // stored on the convoy.
                    int n = TradeState.TakeColonyItems(kv.Key, kv.Value);   // only what's actually there
                    if (n > 0) taken[kv.Key.DecName] = n;
                }
                // When nothing could be taken, no convoy is created and the call reports failure.
                if (taken.Count == 0) return false;

                double now = TradeState.Now();
                // Next(5) gives 0 to 4, so the trip lasts 5 to 9 days.
                double days = 5 + _rng.Next(5);   // out and back
                _out.Add(new Convoy
                {
                    Faction = route.Faction,
                    LocationName = route.Name,
                    Goods = taken,
                    DepartDay = now,
                    ReturnDay = now + days,
                });
                WealthMod.Log($"[convoy] dispatched to {route.Name} ({route.Faction}), {taken.Count} goods, back in {days:0}d");
                return true;
            }
            catch (Exception e) { WealthMod.Log("[convoy] dispatch error: " + e.Message); return false; }
        }

        public static void Tick()
        {
            try
            {
                double now = TradeState.Now();
                if (World.Active?.ActiveMap == null) return;                  // only while a map is loaded
                // With convoys switched off, ticking stops only once none are out, so convoys
                // already sent still come home.
                if (!WealthTunables.Convoys && _out.Count == 0) return;

                // Iterates over a copy because Resolve removes entries from _out.
                foreach (var c in _out.ToList())
                    if (now >= c.ReturnDay) Resolve(c, now);
            }
            catch (Exception e) { WealthMod.Log("[convoy] tick error: " + e.Message); }
        }

        private static void Resolve(Convoy c, double now)
        {
            // Removed before anything that can throw, so a failed resolve is not retried on the
            // next tick.
            _out.Remove(c);
            try
            {
                int gross = 0;
                foreach (var kv in c.Goods)
                {
                    var dec = TradeState.ItemByName(kv.Key);
                    // Goods whose names no longer resolve add nothing to the gross.
                    if (dec != null) gross += UnitValue(c.Faction, dec) * kv.Value;
                }

                bool ambushed = _rng.NextDouble() < AmbushChance;
                // An ambush loses 35% to 60%: a gross of 1000 with a loss of 0.5 grants 500.
                float loss = ambushed ? 0.35f + (float)_rng.NextDouble() * 0.25f : 0f;   // lose a third–half
                int net = (int)Math.Round(gross * (1f - loss));
                TradeState.GrantCredits(net);
                // Standing rises by 3 whether or not the convoy was ambushed.
                FactionRep.Add(c.Faction, 3);

                string discovered = TryDiscoverRoute();
                string fl = TradeCaravan.FactionLabel(c.Faction);
                string body = ambushed
                    ? $"Your convoy to {c.LocationName} was hit by raiders on the road — you salvaged {net:n0} cr of the take."
                    : $"Your convoy returned from {c.LocationName} with {net:n0} cr from the sale.";
                if (discovered != null)
                    body += "\nThey also brought word of a new trade route: " + discovered + ".";
                // A failure to post the letter is ignored so the log line below still runs.
                try { EventLetters.Add(ambushed ? "Convoy attacked" : "Convoy returned", body, null); } catch { }
                WealthMod.Log($"[convoy] returned from {c.LocationName}: gross {gross}, net {net}, ambushed={ambushed}, discovered={discovered}");
            }
            catch (Exception e) { WealthMod.Log("[convoy] resolve error: " + e.Message); }
        }

        // Sometimes a convoy comes back with word of somewhere new to trade with.
        private static string TryDiscoverRoute()
        {
            // Succeeds about one time in four.
            if (_rng.NextDouble() >= DiscoverChance) return null;
            string faction = Factions[_rng.Next(Factions.Length)];
            // The name comes only from the faction label, so there is at most one waystation per
            // label, and rolling a known one discovers nothing.
            string name = TradeCaravan.FactionLabel(faction) + " Waystation";
            if (TradeState.Routes.Any(r => r.Name == name)) return null;          // already known
            TradeState.Routes.Add(new TradeState.Route { Name = name, Faction = faction });
            return name;
        }

        public static List<Convoy> Snapshot() { return _out.ToList(); }
        public static void Restore(List<Convoy> data)
        {
            _out.Clear();
            // Clears first, then keeps only entries that have goods and a faction.
            if (data != null) _out.AddRange(data.Where(c => c != null && c.Goods != null && !string.IsNullOrEmpty(c.Faction)));
        }
        public static void Clear() { _out.Clear(); }
    }
}
