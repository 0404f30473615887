using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using RenriMex.NativeKit;
using Ascent.Entities;
using Ascent.Maps;
using Godot;

namespace AshWealth
{
    /// <summary>
    /// Trade = visiting wandering TRADE CARAVANS. A caravan is a real pack of
    /// same-faction people (leader + visitors/guards) that walks onto the map,
    /// camps near you for a few days, then leaves — Bannerlord villagers style.
    /// You open the leader's Party screen to trade; goods stock/cash deplete and
    /// only re-form when a fresh caravan comes.
    /// </summary>
    public static class TradeState
    {
        public static readonly List<Route> Routes = new List<Route>();
        public static readonly List<TradeCaravan> Caravans = new List<TradeCaravan>();
        public static int Credits;
        /// <summary>
        /// A value of -1 means no arrival is scheduled yet, and Tick schedules one once routes
        /// exist.
        /// </summary>
        public static double NextArrivalDay = -1;
        public static int MaxConcurrent => WealthTunables.MaxConcurrent; // Settings-tunable
        public static bool HasRoutes => Routes.Count > 0;
        public static bool AnyCaravanPresent => Caravans.Any(CanTradeWith);
        private static readonly Random _rng = new Random();
        /// <summary>
        /// Load restores a blob only when its version equals this, and otherwise starts fresh.
        /// </summary>
        public const int BlobVersion = 1;
        private static readonly string[] TestFactions =
            { "settler", "scavenger", "raider", "remnant", "mechanoid", "cultist" };
        private static readonly string[] DevBundle =
            { "Steel", "Wood", "StoneBlocks", "Cloth", "Leather", "Chitin", "Components", "Medicine",
              "Meat", "Potato", "Berries", "HandgunAmmo", "SmallRifleAmmo", "ShotgunAmmo" };
        private static int _testN;

        /// <summary>A known destination caravans can come from.</summary>
        public sealed class Route
        {
            public string Name { get; set; }
            public string Faction { get; set; }
        }

        /// <summary>True while this caravan is tracked and its leader is still present.</summary>
        public static bool CanTradeWith(TradeCaravan c)
            => c != null && Caravans.Contains(c) && CaravanSpawner.LeaderPresent(c.LeaderPawn);

        // Economy (tunable). You sell at SellMul of value, buy at BuyMul.
        public const float SellMul = 0.6f, BuyMul = 1.3f;
        // Weapons and apparel cost a premium — buying is dear, so set
        // the forge up first rather than always buying (reinvestment case).
        public const float FinishedGoodBuyMul = 2.6f;
        public static bool IsFinishedGood(ItemDec dec)
            { var c = WealthCategories.Classify(dec);
              return c == WealthCat.Weapons || c == WealthCat.Apparel; }
        public static int SellPrice(ItemDec dec) =>
            dec == null ? 0 : Math.Max(1, (int)Math.Floor(WealthValue.ValueOf(dec) * SellMul));
        /// <summary>
        /// Buying rounds up and selling rounds down, so a buy/sell round trip never gains credits.
        /// </summary>
        public static int BuyPrice(ItemDec dec) =>
            dec == null ? 0 : Math.Max(1, (int)Math.Ceiling(WealthValue.ValueOf(dec) * (IsFinishedGood(dec) ? FinishedGoodBuyMul : BuyMul)));

        // Faction-aware unit prices for the Party-screen diff: the reputation
        // edge plus the caravan's demand/supply for the item.
        public static int SellPrice(string faction, ItemDec dec)
        {
            if (dec == null) return 0;
            float edge = FactionRep.PriceEdge(faction);
            float demand = CaravanCatalog.SellDemand(faction, dec);
            // The reputation edge raises what they pay, and demand scales it. An item worth 100
            // with edge 0.1 and demand 1 sells for floor(100 × 0.6 × 1.1) = 66, and never for less
            // than 1.
            return Math.Max(1, (int)Math.Floor(WealthValue.ValueOf(dec) * SellMul * (1 + edge) * demand));
        }
        public static int BuyPrice(string faction, ItemDec dec)
        {
            if (dec == null) return 0;
            float edge = FactionRep.PriceEdge(faction);
            float baseMul = IsFinishedGood(dec) ? FinishedGoodBuyMul : BuyMul;
            float supply = CaravanCatalog.BuySupply(faction, dec);
            // The same edge lowers what you pay. An item worth 100 with edge 0.1 and supply 1
            // costs ceil(100 × 1.3 × 0.9) = 117, and a finished good with the same numbers costs
            // 234.
            return Math.Max(1, (int)Math.Ceiling(WealthValue.ValueOf(dec) * baseMul * (1 - edge) * supply));
        }

        // --- Event: a new destination was discovered → add a trade route ---
        public static void OnDestinationDiscovered(object payload)
        {
            try
            {
                if (payload is null) return;
                string label = RenriMex.NativeKit.Events.Field(payload, "Label") as string;
                string desc = RenriMex.NativeKit.Events.Field(payload, "Description") as string;
                // A missing label is stored as "Unknown Location", but faction inference still
                // sees the raw label and description.
                string name = string.IsNullOrWhiteSpace(label) ? "Unknown Location" : label.Trim();
                // Routes are deduplicated by their trimmed name only, so the same name with a
                // different description is ignored.
                if (Routes.Any(r => r.Name == name)) return; // already known
                Routes.Add(new Route { Name = name, Faction = InferFaction(label, desc) });
                // The first discovered route schedules the first caravan 1–2 days out. Later
                // discoveries keep the existing schedule.
                if (NextArrivalDay < 0) NextArrivalDay = Now() + 1 + _rng.NextDouble();
                WealthMod.Log($"[trade] route added: {name} ({Routes.Last().Faction}) — {Routes.Count} route(s)");
            }
            catch (Exception e) { WealthMod.Log("[trade] discovery error: " + e.Message); }
        }

        // infer the faction from a route/location name + description
        private static string InferFaction(string label, string desc)
        {
            // Checks run in order and the first hit wins. A text with both "raider" and "fort"
            // becomes raider, and a text with no keyword becomes settler.
            string t = (label + " " + desc).ToLowerInvariant();
            bool kw(params string[] ws) => ws.Any(w => t.Contains(w));
            if (kw("raider", "bandit", "gang", "outlaw", "marauder", "pirate")) return "raider";
            if (kw("cult", "transhuman", "ascend", "augment", "shrine")) return "cultist";
            if (kw("scavenger", "scrap", "salvage", "junk", "bionic")) return "scavenger";
            if (kw("remnant", "military", "fort", "garrison", "army", "soldier", "checkpoint")) return "remnant";
            if (kw("mechanoid", "robot", "drone", "automated", "machine")) return "mechanoid";
            return "settler";
        }

        // --- Dev helpers (called from the dev panel) ---
        public static void DevAddTestRoute()
        {
            // Test routes cycle through TestFactions in order and number themselves from 1.
            string f = TestFactions[_testN % TestFactions.Length];
            string name = $"Test {TradeCaravan.FactionLabel(f)} Outpost {++_testN}";
            Routes.Add(new Route { Name = name, Faction = f });
            // Test routes bring the first caravan in half a day when nothing is scheduled yet.
            if (NextArrivalDay < 0) NextArrivalDay = Now() + 0.5;
            WealthMod.Log($"[trade][dev] test route added: {name} ({f}) — {Routes.Count} route(s)");
        }

        // Raw blob data, held until the map has loaded — caravan LIST entities
        // need a live map to Spawn() into, which doesn't exist when this
        // component loads (Save.Load runs before map gen).
        private static List<CaravanBlob> _pending;

        /// <summary>
        /// Re-spawn caravans saved on the live map (called from <see cref="Tick"/>
        /// until it succeeds once). Groups don't persist to the save themselves,
        /// so this is what keeps a visit alive across a save/load. Match by
        /// leader NAME (they have randomly-generated first+last names); skip a
        /// caravan whose leader died in the meantime.
        /// </summary>
        private static void RehydrateCaravans()
        {
            // An empty or null pending list is normalised to null so Tick stops calling here.
            if (_pending == null || _pending.Count == 0) { _pending = null; return; }
            try
            {
                var map = Ascent.Worlds.World.Active?.ActiveMap;
                if (map == null) return;
                var agents = map.GetSpawnedEntities<Human>().ToList();
                // With no map or no humans spawned yet, return without touching _pending so the
                // next Tick retries.
                if (agents.Count == 0) return;
                var blobs = _pending;
                // _pending is cleared before matching, so rehydration runs once even if some blobs
                // are dropped or a later step throws.
                _pending = null;

                var byName = new Dictionary<string, List<Agent>>(StringComparer.Ordinal);
                foreach (var h in agents)
                {
                    try
                    {
                        // The player's own colonists are never leader candidates, even when a name
                        // collides.
                        if (!h.IsSpawned || h.Faction == Ascent.Worlds.FactionDecOf.Player) continue;
                        var fn = h.Name?.FullName; if (string.IsNullOrEmpty(fn)) continue;
                        if (!byName.TryGetValue(fn, out var l)) byName[fn] = l = new List<Agent>();
                        l.Add(h);
                    } catch { }
                }
                int restored = 0, dropped = 0;
                foreach (var b in blobs)
                {
                    if (b == null || string.IsNullOrEmpty(b.leaderName)) { dropped++; continue; }
                    // A leader name must match exactly one non-player human. With zero matches the
                    // leader is gone, and with two or more the leader can't be told apart, so
                    // either way the caravan is dropped rather than bound to the wrong pawn.
                    if (!byName.TryGetValue(b.leaderName, out var matches) || matches.Count != 1)
                    { dropped++; continue; } // gone, or ambiguous (two same-named visitors)
                    var lp = matches[0];
                    // Saved fields are sanitised: missing location and faction fall back to
                    // defaults, negative credits become 0, and null stock becomes empty.
                    Caravans.Add(new TradeCaravan
                    {
                        LocationName = b.location ?? "Unknown",
                        Faction = b.faction ?? "settler",
                        Specialty = b.specialty,
                        Credits = Math.Max(0, b.credits),
                        Stock = b.stock ?? new Dictionary<string, int>(),
                        ArrivalDay = b.arrivalDay,
                        DepartDay = b.departDay,
                        LeaderName = b.leaderName,
                        LeaderPawn = lp,
                        Group = lp.Group,
                    });
                    restored++;
                }
                WealthMod.Log($"[trade] rehydrated {restored} caravan(s) from the save" + (dropped > 0 ? $", dropped {dropped} whose leader was gone" : ""));
            }
            catch (Exception e) { WealthMod.Log("[trade] rehydrate error: " + e.Message); }
        }

        /// <summary>Remove one caravan from the world snapshot (the group is being torn down).</summary>
        private static void Retire(TradeCaravan c, string why)
        {
            if (c == null) return;
            // A failed send-away is logged and the caravan is still dropped from tracking and from
            // the dialogue and raid hooks.
            try { CaravanSpawner.SendAway(c.Group); } catch (Exception e) { WealthMod.Log("[trade] send-away threw: " + e.Message); }
            Caravans.Remove(c);
            CaravanDialogue.OnCaravanLeft(c);
            CaravanRaid.OnCaravanRetired(c);
            WealthMod.Log($"[trade] caravan from {c.LocationName} departed ({why})");
        }

        /// <summary>True while this caravan is tracked and its group still has a living member.</summary>
        public static bool IsAlive(TradeCaravan c)
            => c != null && Caravans.Contains(c) && CaravanSpawner.AnyLiving(c.Group);

        /// <summary>A caravan was overrun (its whole group killed) — drop it from the snapshot.</summary>
        public static void LoseCaravan(TradeCaravan c) => Retire(c, "overrun");

        /// <summary>Send every caravan and visiting group on the map on their way.</summary>
        public static string SendAllCaravansHome()
        {
            try
            {
                var map = Ascent.Worlds.World.Active?.ActiveMap;
                if (map == null) return "No colony loaded.";
                int beforeCaravans = Caravans.Count;
                // Retire removes each caravan from Caravans, so the loop walks a copy.
                foreach (var c in Caravans.ToList()) Retire(c, "sent home by the player");
                int groups = CaravanSpawner.SendAllVisitorsHome(map);
                if (groups == 0 && beforeCaravans == 0) return "No caravans or visitors on the map.";
                return groups == 0
                    ? $"Sent {beforeCaravans} caravan(s) on their way."
                    : $"Sent {groups} visiting group(s) on their way — they'll walk off the map.";
            }
            catch (Exception e) { WealthMod.Log("[trade] send-all-home error: " + e.Message); return "Couldn't send the caravans home — see the log."; }
        }

        /// <summary>Send one caravan home out of the dialogue menu. Their original
        /// stay is cut to now.</summary>
        public static void Dismiss(TradeCaravan c)
        {
            // Untracked or already-retired caravans are ignored, so a second dismiss does nothing.
            if (c == null || !Caravans.Contains(c)) return;
            c.DepartDay = Now();                 // visit is up
            Retire(c, "dismissed by the player");
        }

        // ---------- hooks for the world-switch sweep ----------

        /// <summary>Drop the live caravan snapshot (entity handles go stale on a teardown).</summary>
        public static void ClearActiveCaravans()
        {
            // Only the caravans are cleared. Routes, credits and rep survive a world switch.
            if (Caravans.Count == 0) return;   // keep the routes — those are world-portable
            Caravans.Clear();
            WealthMod.Log("[trade] cleared active caravans (world changed)");
        }

        // ---------- dev panel hooks ----------

        public static void DevSendCaravanNow()
        {
            if (!HasRoutes) DevAddTestRoute();
            // The newest route is always used, which is the test route just added when there were
            // none.
            var route = Routes[Routes.Count - 1];
            SpawnCaravanFor(route, Now());
        }
        public static void DevSendFaction(string faction)
        {
            // Forcing a faction reuses its first existing route, or adds one test route that is
            // reused on later calls.
            var route = Routes.FirstOrDefault(r => r.Faction == faction)
                        ?? new Route { Name = "Test " + TradeCaravan.FactionLabel(faction) + " Outpost", Faction = faction };
            if (!Routes.Contains(route)) Routes.Add(route);
            SpawnCaravanFor(route, Now());
            WealthMod.Log("[trade][dev] force-sent " + faction + " caravan");
        }
        public static void DevGiveCredits()
        {
            Credits += 5000;
            WealthMod.Log($"[trade][dev] +5000 cr → {Credits}");
        }
        public static void DevSpawnGoods()
        {
            int n = 0;
            foreach (var nm in DevBundle)
            {
                var dec = ItemByName(nm);
                if (dec != null && SpawnUnits(dec, 100, null) > 0) n++;
            }
            WealthMod.Log($"[trade][dev] spawned 100× each of {n} trade goods");
        }
        public static void DevSpawnContractGoods()
        {
            foreach (var c in TradeRequests.Snapshot())
            {
                var dec = ItemByName(c.DecName);
                if (dec != null) SpawnUnits(dec, c.Quantity, null);
            }
            WealthMod.Log("[trade][dev] spawned goods for active contracts");
        }
        public static void DevReset()
        {
            // Groups are despawned before the list is cleared, since the group handles are lost
            // after that.
            foreach (var c in Caravans.ToList()) CaravanSpawner.DespawnGroup(c.Group);
            Credits = 0; Routes.Clear(); Caravans.Clear();
            NextArrivalDay = -1; _testN = 0;
            FactionRep.ResetToDefaults();
            TradeRequests.Clear();
            TradeConvoys.Clear();
            WealthMod.Log("[trade][dev] trade state reset");
        }

        public static void DevBoostRep()
        {
            foreach (var f in TestFactions) FactionRep.Add(f, 15);
            WealthMod.Log("[trade][dev] +15 rep to all factions");
        }

        // --- the caravan lifecycle (runs every daily tick) ---
        public static void Tick()
        {
            try
            {
                if (Ascent.Worlds.World.Active?.ActiveMap == null) return; // no colony loaded yet
                double now = Now();

                // 0) Re-spawn any caravans restored from a save (one-shot).
                if (_pending != null) RehydrateCaravans();

                // 1) Dead-trader recovery: a leader who dies doesn't strand the group
                //    — a surviving member steps up so your deal stays.
                //    If nobody's left, the caravan is gone.
                foreach (var c in Caravans.ToList())
                {
                    var leader = c.LeaderPawn;
                    // Leader succession is checked before departure, so a caravan whose leader
                    // died still gets a new leader or is retired this tick.
                    if (CaravanSpawner.LeaderGone(leader))
                    {
                        var succ = CaravanSpawner.NewLeaderOf(c.Group);
                        if (succ != null)
                        {
                            c.LeaderPawn = succ;
                            // If the successor isn't a Human or has no name, the old LeaderName is
                            // kept, so rehydration after a save looks for the previous name.
                            c.LeaderName = (succ as Human)?.Name?.FullName ?? c.LeaderName;
                            WealthMod.Log($"[trade] caravan from {c.LocationName}: leader lost, {succ.ShortNameOrLabel} takes over");
                        }
                        else Retire(c, "no one left");
                    }
                    // 2) Departure: the stay is over and the leader is still on
                    //    the active map → send the group off.
                    else if (CaravanSpawner.OnActiveMap(leader) && now >= c.DepartDay)
                        Retire(c, "visit over");
                }

                // 3) Arrivals: stagger a new caravan in when a slot is free
                //    and the (jittered) mean-time-between-arrivals has elapsed.
                if (Caravans.Count < MaxConcurrent && HasRoutes)
                {
                    // With no schedule yet, the first tick that has a free slot only schedules an
                    // arrival, so a caravan never appears on that same tick.
                    if (NextArrivalDay < 0) ScheduleNext(now); // first run: schedule, don't fire immediately
                    else if (now >= NextArrivalDay)
                    {
                        // Arrive sets NextArrivalDay itself on a refused or empty pick; the normal
                        // gap is scheduled only when it didn't.
                        Arrive(now);
                        if (NextArrivalDay <= now) ScheduleNext(now);
                    }
                }
            }
            catch (Exception e) { WealthMod.Log("[trade] tick error: " + e.Message); }
        }

        // weighted pick of the arriving route: raider routes stay rare,
        // growing a little likelier as raider rep rises above neutral
        private static Route PickArrivingRoute()
        {
            double total = 0;
            var weights = new double[Routes.Count];
            for (int i = 0; i < Routes.Count; i++)
            {
                double w = 1.0;
                if (Routes[i].Faction == "raider")
                {
                    int rep = FactionRep.Get("raider");
                    // Raider routes weigh 0.05 at rep below 45 and rise linearly to 0.35 at rep
                    // 100. At rep 72, for example, the weight is 0.05 + 27/55 × 0.3 ≈ 0.197, still
                    // about a fifth of a normal route's 1.0.
                    w = rep < 45 ? 0.05 : 0.05 + (rep - 45) / 55.0 * 0.3;
                }
                weights[i] = w;
                total += w;
            }
            // Returns null only when there are no routes. Arrive then retries after one day.
            if (total <= 0) return null;
            // The roll lands in [0, total), and each route owns a slice of that range in
            // proportion to its weight.
            double roll = _rng.NextDouble() * total;
            for (int i = 0; i < Routes.Count; i++)
            {
                if (roll < weights[i]) return Routes[i];
                roll -= weights[i];
            }
            // Reached only if floating-point subtraction leaves roll at or above the last weight,
            // and then the last route is taken.
            return Routes[Routes.Count - 1];
        }

        // how long until the next arrival: more routes → shorter gaps, scaled by
        // the factions' frequency and the settings multiplier, jittered each time
        private static void ScheduleNext(double now)
        {
            // The gap is 7 minus the route count, held to 3–7 days, plus up to 1.5 days of jitter.
            // One route gives 6–7.5 days, and four or more routes give 3–4.5 days.
            double baseDays = Math.Clamp(7 - Routes.Count, 3, 7) + _rng.NextDouble() * 1.5;
            baseDays *= FactionRep.FrequencyMul(Routes.Select(r => r.Faction));
            baseDays *= WealthTunables.ArrivalGapMul; // Dev → Settings scalar (1 = stock cadence)
            NextArrivalDay = now + baseDays;
        }

        // a caravan shows up now; a raider caravan only comes with a
        // rep-dependent chance, else the next try is soon
        private static void Arrive(double now)
        {
            var route = PickArrivingRoute();
            if (route == null) { NextArrivalDay = now + 1; return; }
            if (route.Faction == "raider")
            {
                int rep = FactionRep.Get("raider");
                // Even when a raider route is picked, it only comes with a 20% chance below rep
                // 45, rising linearly to 75% at rep 100. At rep 72 the chance is 0.2 + 27/55 ×
                // 0.55 = 0.47.
                double comeChance = rep < 45 ? 0.2 : 0.2 + (rep - 45) / 55.0 * 0.55;
                if (_rng.NextDouble() > comeChance)
                {
                    // A refused raider arrival reschedules 1.5–3 days out instead of calling
                    // ScheduleNext, so the normal gap does not apply to this retry.
                    NextArrivalDay = now + 1.5 + _rng.NextDouble() * 1.5; // try again soon, but not instantly
                    return;
                }
            }
            SpawnCaravanFor(route, now);
        }

        // spawn the physical caravan group and record its trade snapshot
        static void SpawnCaravanFor(Route route, double now)
        {
            // The stay is the tuned StayDays jittered by ±0.5 days and never shorter than half a
            // day.
            double stay = Math.Max(0.5, WealthTunables.StayDays + (_rng.NextDouble() - 0.5));
            AgentGroup group;
            Agent leader = CaravanSpawner.Spawn(route.Faction, stay, out group);
            // If the group fails to spawn, no snapshot is recorded and the next arrival is still
            // scheduled by Tick, so this arrival is simply lost.
            if (leader == null) { WealthMod.Log("[trade] physical spawn failed — skipping this arrival"); return; }

            var c = TradeCaravan.Generate(route.Name, route.Faction, now, stay, _rng);
            c.LeaderPawn = leader;
            c.Group = group;
            c.LeaderName = (leader as Human)?.Name?.FullName;
            Caravans.Add(c);
            WealthMod.Log($"[trade] caravan arrived from {route.Name} ({route.Faction}/{c.Specialty}): {c.Credits} cr, {c.Stock.Count} goods, stays {stay:0.0}d — {Caravans.Count} present");
        }

        // --- small helpers ---
        internal static double Now()
        {
            // With no world or clock, time reads as day 0, which makes any departure at or before
            // 0 due.
            try { return Ascent.Worlds.World.Active?.Time?.CurrentTime.TotalDays ?? 0; }
            catch { return 0; }
        }

        /// <summary>Preview the post-deal totals for a (possibly empty) selection — pure math, no mutation.
        /// deltas[dec] = net units (+buy / −sell). Returns the would-be
        /// colony + caravan credit totals and whether the deal is executable.</summary>
        public static (int colonyAfter, int caravanAfter, bool ok) Preview(TradeCaravan car, Dictionary<ItemDec, int> deltas)
        {
            int your = 0, theirDelta = 0;
            bool enough = true; string fac = car?.Faction;
            if (deltas != null)
            {
                // Holdings are looked up by decl, matching what RemoveUnits later takes from.
                var invByDec = SellInventory().ToDictionary(t => t.Dec, t => t.Qty); // dec-keyed, like ExecuteDeal's removal
                foreach (var kv in deltas)
                {
                    int d = kv.Value; if (d == 0) continue;
                    // Each line is priced per unit at the faction price for its direction. Preview
                    // takes positive d as a buy and negative d as a sell.
                    int line = Math.Abs(d) * (d > 0 ? BuyPrice(fac, kv.Key) : SellPrice(fac, kv.Key));
                    if (d > 0) { your -= line; theirDelta += line; if (StockOf(car, kv.Key) < d) enough = false; }
                    else
                    {
                        your += line; theirDelta -= line;
                        // Colony holdings are looked up by the same dec key that RemoveUnits
                        // matches on, so the preview and the removal agree.
                        if (!invByDec.TryGetValue(kv.Key, out int have) || have < -d) enough = false;
                    }
                }
            }
            int colonyAfter = Credits + your, caravanAfter = (car?.Credits ?? 0) + theirDelta;
            // A deal is valid only when the caravan is still present, every line can be covered by
            // stock or colony items, and neither side ends up with negative credits.
            return (colonyAfter, caravanAfter, CanTradeWith(car) && enough && colonyAfter >= 0 && caravanAfter >= 0);
        }

        /// <summary>Apply a validated selection: items are spawned/removed, the caravan stock and both
        /// credit ledgers are updated and reputation is gained. Not all-or-nothing on an internal
        /// throw — but no gameplay state is touched unless the preview is valid.</summary>
        public static bool ExecuteDeal(TradeCaravan car, Dictionary<ItemDec, int> deltas)
        {
            var (colonyAfter, caravanAfter, ok) = Preview(car, deltas);
            // Checked again after Preview so a caravan that left in between can't be traded with.
            if (!ok || !CanTradeWith(car)) return false;
            try
            {
                int spend = 0;
                foreach (var kv in deltas)
                {
                    int d = kv.Value; if (d == 0) continue;
                    spend += Math.Abs(d) * (d > 0 ? BuyPrice(car.Faction, kv.Key) : SellPrice(car.Faction, kv.Key));
                    if (d > 0)
                    {
                        int spawned = SpawnUnits(kv.Key, d, car.LeaderPawn);
                        car.Stock.TryGetValue(kv.Key.DecName ?? "", out int have);
                        // Stock drops by the units actually spawned rather than the units
                        // requested, and is floored at 0. A null DecName is keyed under the empty
                        // string.
                        car.Stock[kv.Key.DecName ?? ""] = Math.Max(0, have - spawned);
                    }
                    else RemoveUnits(kv.Key, -d); // colony sells items → remove
                }
                // Both ledgers take the totals that Preview computed, clamped at 0. They are not
                // recomputed from what actually spawned or was removed.
                Credits = Math.Max(0, colonyAfter);
                car.Credits = Math.Max(0, caravanAfter);
                // Rep gain scales with trade volume at 1 point per 400 cr, held to 1–6 before the
                // faction multiplier. A 1200 cr deal gives 3 × GainMul, floored, and a multiplier
                // that floors the result to 0 gives no rep.
                int gain = (int)Math.Floor(Math.Clamp(spend / 400f, 1, 6) * FactionRep.GainMul(car.Faction));
                if (gain > 0) FactionRep.Add(car.Faction, gain);
                WealthMod.Log($"[trade] deal done → you {Credits} cr, caravan {car.Credits} cr, vol {spend}");
                return true;
            }
            catch (Exception e) { WealthMod.Log("[trade] deal failed: " + e.Message); return false; }
        }

        // --- contract integration ---
        /// <summary>Units of this decl across all sellable colony stock.</summary>
        public static int ColonyCountOf(ItemDec dec)
        {
            if (dec == null) return 0;
            foreach (var (d, qty) in SellInventory()) if (d == dec) return qty;
            return 0;
        }

        /// <summary>Remove colony units of exactly this decl. Returns units removed.</summary>
        public static int TakeColonyItems(ItemDec dec, int qty) => RemoveUnits(dec, qty);
        /// <summary>Drop units of this decl beside a colonist. Returns units spawned.</summary>
        public static int ReturnColonyItems(ItemDec dec, int qty) => SpawnUnits(dec, qty, null);

        public static void GrantCredits(int amount) { if (amount > 0) Credits += amount; }

        public static int StockOf(TradeCaravan car, ItemDec dec)
            => car?.Stock != null && dec?.DecName != null && car.Stock.TryGetValue(dec.DecName, out int q) ? q : 0;

        /// <summary>
        /// Everything that's physically on the player's colony right now (loose + stored),
        /// merged by decl, sorted by total value descending.
        /// </summary>
        public static List<(ItemDec Dec, int Qty)> SellInventory()
        {
            var merged = new Dictionary<ItemDec, int>();
            try
            {
                var map = Ascent.Worlds.World.Active?.ActiveMap;
                if (map == null) return new List<(ItemDec, int)>();
                // Sellable = stuff physically ON the player's colony right now: loose items on
                // the map + everything stored in containers.
                foreach (var it in map.GetSpawnedEntities<Item>().Where(x => !x.IsStored))
                    Add(merged, it.ItemDec, it.StackCount);
                foreach (var sc in map.GetSpawnedEntities<StorageContainer>())
                    foreach (var held in sc.GetContents())
                        Add(merged, held.ItemDec, held.StackCount);
            }
            catch (Exception e) { WealthMod.Log("[trade] sell-inventory failed: " + e.Message); }
            // Stacks are ordered by total value, quantity times unit value, so large cheap piles
            // can rank above single valuable items.
            return merged.Where(kv => kv.Value > 0).Select(kv => (Dec: kv.Key, Qty: kv.Value))
                         .OrderByDescending(t => t.Qty * WealthValue.ValueOf(t.Dec)).ToList();
        }

        /// <summary>
        /// Null decls are skipped, so items with no decl never count as sellable.
        /// </summary>
        private static void Add(Dictionary<ItemDec, int> d, ItemDec k, int n) { if (k != null) { d.TryGetValue(k, out int q); d[k] = q + n; } }

        /// <summary>Everything the player can buy (from their catalog — goods).</summary>
        public static List<ItemDec> BuyCatalog()
        {
            var list = new List<ItemDec>();
            try
            {
                foreach (var d in Dec.Database<ItemDec>.List)
                    if (d is { } && WealthValue.Overrides.ContainsKey(d.DecName ?? "")
                                 && !WealthValue.IsCrafted(d)) // crafted wares are made at the workbench
                        list.Add(d);
            }
            catch (Exception e) { WealthMod.Log("[trade] catalog build failed: " + e.Message); }
            return list;
        }

        private static int RemoveUnits(ItemDec dec, int qty)
        {
            int left = qty;
            try
            {
                // spawned + stored, same coverage as the inventory tally.
                foreach (var it in Ascent.Entities.EntitySelector.GetSpawnedOrStoredItems(x => x.Dec == dec).ToList())
                {
                    if (left <= 0) break;
                    int take = Math.Min(left, it.StackCount);
                    // Units are split off each stack and destroyed until qty is met. The return is
                    // what was actually removed, which can be less than qty.
                    if (take > 0) { Ascent.Entities.EntitySpawner.DestroyDeferred(it.TakeQuantity(take)); left -= take; }
                }
            }
            catch (Exception e) { WealthMod.Log("[trade] remove failed: " + e.Message); }
            return qty - left;
        }

        // drop the goods at the caravan leader, else beside a colonist.
        private static int SpawnUnits(ItemDec dec, int qty, Agent leader)
        {
            int left = qty;
            try
            {
                var map = Ascent.Worlds.World.Active?.ActiveMap;
                if (map == null) return 0;
                Vector3 pos;
                if (leader != null && leader.IsSpawned)
                    pos = leader.PositionWorld;
                else
                {
                    // Without a spawned leader, goods go to the first player human found, and with
                    // none nothing is spawned.
                    var anchor = map.GetSpawnedEntities<Human>().FirstOrDefault(h => h.Faction == Ascent.Worlds.FactionDecOf.Player);
                    if (anchor == null) { WealthMod.Log("[trade] nowhere to drop goods"); return 0; }
                    pos = anchor.PositionWorld;
                }
                // The cap is held to at least 1 so a decl with MaxStackCount 0 can't loop forever.
                int cap = Math.Max(1, dec.MaxStackCount);
                while (left > 0)
                {
                    int batch = Math.Min(left, cap);
                    // If the decl doesn't make an Item, spawning stops and the shortfall shows in
                    // the returned count.
                    if (dec.MakeEntity() is not Item it) break;
                    it.StackCount = batch;
                    it.Spawn(map, pos, Vector3.Zero, true);
                    left -= batch;
                }
            }
            catch (Exception e) { WealthMod.Log("[trade] spawn failed: " + e.Message); }
            return qty - left;
        }

        private static Dictionary<string, ItemDec> _byName;
        public static ItemDec ItemByName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // The name cache is built once on first use and never refreshed. A throw while
            // building leaves it partly filled.
            if (_byName == null)
            {
                _byName = new Dictionary<string, ItemDec>();
                try { foreach (var d in Dec.Database<ItemDec>.List) if (d?.DecName != null) _byName[d.DecName] = d; }
                catch { }
            }
            return _byName.TryGetValue(name, out var it) ? it : null;
        }

        // --- persistence (per-colony state in a named saveable) ---
        private sealed class Blob
        {
            public int credits { get; set; }
            public List<Route> routes { get; set; }
            public double nextArrivalDay { get; set; }
            public Dictionary<string, int> rep { get; set; }
            public List<TradeRequests.Contract> contracts { get; set; }
            public Dictionary<string, double> contractCooldowns { get; set; }
            public List<TradeConvoys.Convoy> convoys { get; set; }
            // the live visitor snapshot, re-spawned after load so an
            // in-progress visit survives a save/load
            public List<CaravanBlob> caravans { get; set; }
        }

        /// <summary>Raw shape of <see cref="TradeCaravan"/> for JSON — same pattern
        /// as Convoys/Contracts/Reps. The live handles (Group, LeaderPawn) restore
        /// via LeaderName in <see cref="RehydrateCaravans"/>.</summary>
        private sealed class CaravanBlob
        {
            public string location { get; set; }
            public string faction { get; set; }
            public string specialty { get; set; }
            public string leaderName { get; set; }
            public int credits { get; set; }
            public Dictionary<string, int> stock { get; set; }
            public double arrivalDay { get; set; }
            public double departDay { get; set; }
        }

        public static string Save()
            => JsonSerializer.Serialize(new Blob { credits = Credits, routes = Routes.ToList(), nextArrivalDay = NextArrivalDay, rep = FactionRep.Snapshot(), contracts = TradeRequests.Snapshot(), contractCooldowns = TradeRequests.SnapshotCooldowns(), convoys = TradeConvoys.Snapshot(),
                                        caravans = Caravans.Select(c => new CaravanBlob { location = c.LocationName, faction = c.Faction, specialty = c.Specialty, leaderName = c.LeaderName, credits = c.Credits, stock = c.Stock != null ? new Dictionary<string, int>(c.Stock) : new Dictionary<string, int>(), arrivalDay = c.ArrivalDay, departDay = c.DepartDay }).ToList() });

        public static void Load(SaveLoad info)
        {
            // All state is reset first, so a missing save, a version mismatch or a parse error
            // leaves a fresh colony state.
            Credits = 0; Routes.Clear(); Caravans.Clear();
            NextArrivalDay = -1;
            FactionRep.ResetToDefaults();
            TradeRequests.Clear();
            TradeConvoys.Clear();
            if (info.Existed && info.Version == BlobVersion && !string.IsNullOrEmpty(info.Data))
            {
                try
                {
                    var b = JsonSerializer.Deserialize<Blob>(info.Data);
                    if (b != null)
                    {
                        Credits = Math.Max(0, b.credits);
                        // Routes without a name are dropped on load.
                        if (b.routes != null) Routes.AddRange(b.routes.Where(r => r != null && !string.IsNullOrEmpty(r.Name)));
                        FactionRep.Restore(b.rep);
                        TradeRequests.Restore(b.contracts, b.contractCooldowns);
                        TradeConvoys.Restore(b.convoys);
                        // the caravans themselves can't be rebuilt here (no map
                        // to spawn into yet — this runs too early, before map
                        // gen) — stash the blobs; Tick() re-spawns them once
                        // the world is live
                        _pending = b.caravans;
                        // A negative saved schedule falls back to day 1 when routes exist, which
                        // is already past on most saves, so an arrival comes on the next eligible
                        // tick.
                        NextArrivalDay = b.nextArrivalDay >= 0 ? b.nextArrivalDay : (Routes.Count > 0 ? 1 : -1);
                    }
                }
                catch (Exception e) { WealthMod.Log("[trade] save-data parse error: " + e.Message); }
            }
            WealthMod.Log($"[trade] loaded: {Credits} cr, {Routes.Count} route(s) (existed={info.Existed})");
        }
    }
}
