using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Dec;

namespace AshWealth
{
    /// <summary>
    /// Faction specialties for trade: what each kind of caravan stocks and what it wants.
    ///
    /// SPECIALTY says what a caravan stocks, drawn from the item database by item group.
    ///
    /// DEMAND/SURPLUS says what a faction PAYS more for and READILY SELLS for less.
    /// </summary>
    public static class CaravanCatalog
    {
        /// <summary>Item groups used for stock and prices.</summary>
        private enum Grp { Material, Weapon, Ammo, Armor, Medicine, Food, Other }

        /// <summary>Every specialty; the rest of the mod reads the caravan's as a plain string.</summary>
        public static readonly string[] Specialties =
            { "materials", "weapons", "medical", "provisions", "general" };

        /// <summary>Stock slice each specialty leans on (group -> weight).</summary>
        private static readonly Dictionary<string, Dictionary<Grp, int>> Profile = new Dictionary<string, Dictionary<Grp, int>> {
            ["materials"]  = new Dictionary<Grp, int> { [Grp.Material] = 6, [Grp.Ammo] = 1, [Grp.Other] = 1 },
            ["weapons"]    = new Dictionary<Grp, int> { [Grp.Weapon] = 5, [Grp.Ammo] = 4, [Grp.Armor] = 2 },
            ["medical"]    = new Dictionary<Grp, int> { [Grp.Medicine] = 6, [Grp.Food] = 3, [Grp.Material] = 1 },
            ["provisions"] = new Dictionary<Grp, int> { [Grp.Food] = 6, [Grp.Medicine] = 1, [Grp.Material] = 1 },
            ["general"]    = new Dictionary<Grp, int> { [Grp.Material] = 2, [Grp.Weapon] = 1, [Grp.Ammo] = 2, [Grp.Armor] = 1, [Grp.Medicine] = 1, [Grp.Food] = 2 }
        };

        /// <summary>How likely each specialty is on its own; weapons are the rarest.</summary>
        private static readonly Dictionary<string, int> BaseWeight = new Dictionary<string, int> {
            ["materials"] = 4, ["provisions"] = 4, ["medical"] = 3, ["general"] = 3, ["weapons"] = 1
        };

        /// <summary>Which specialties a faction tilts towards, first choice first.</summary>
        private static readonly Dictionary<string, string[]> FactionLean = new Dictionary<string, string[]> {
            ["settler"]   = new[] { "provisions", "materials" },
            ["scavenger"] = new[] { "materials", "general" },
            ["raider"]    = new[] { "weapons", "general" },
            ["remnant"]   = new[] { "weapons", "medical" },
            ["mechanoid"] = new[] { "materials", "general" },
            ["cultist"]   = new[] { "medical", "materials" }
        };

        /// <summary>Hard wants: who pays a premium for what.</summary>
        private static readonly Dictionary<string, Dictionary<Grp, float>> Demand = new Dictionary<string, Dictionary<Grp, float>> {
            ["settler"]   = new Dictionary<Grp, float> { [Grp.Medicine] = 1.25f, [Grp.Material] = 1.15f },
            ["scavenger"] = new Dictionary<Grp, float> { [Grp.Food] = 1.3f,     [Grp.Medicine] = 1.1f },
            ["raider"]    = new Dictionary<Grp, float> { [Grp.Weapon] = 1.2f,   [Grp.Ammo] = 1.2f, [Grp.Food] = 1.15f },
            ["remnant"]   = new Dictionary<Grp, float> { [Grp.Food] = 1.35f },
            ["mechanoid"] = new Dictionary<Grp, float> { [Grp.Material] = 1.25f, [Grp.Ammo] = 1.1f },
            ["cultist"]   = new Dictionary<Grp, float> { [Grp.Medicine] = 1.3f, [Grp.Material] = 1.1f }
        };

        /// <summary>Things each faction piles up and will part with for less.</summary>
        private static readonly Dictionary<string, Dictionary<Grp, float>> Surplus = new Dictionary<string, Dictionary<Grp, float>> {
            ["settler"]   = new Dictionary<Grp, float> { [Grp.Food] = 0.85f },
            ["scavenger"] = new Dictionary<Grp, float> { [Grp.Material] = 0.85f },
            ["raider"]    = new Dictionary<Grp, float> { [Grp.Weapon] = 0.9f,  [Grp.Ammo] = 0.9f },
            ["remnant"]   = new Dictionary<Grp, float> { [Grp.Weapon] = 0.85f, [Grp.Ammo] = 0.85f },
            ["mechanoid"] = new Dictionary<Grp, float> { [Grp.Material] = 0.85f },
            ["cultist"]   = new Dictionary<Grp, float> { [Grp.Medicine] = 0.9f }
        };

        /// <summary>Roll a caravan's speciality: a base draw plus a bias towards its faction.</summary>
        public static string RollSpecialty(string faction, Random rng) {
            // Copy, so faction bias never changes the shared base weights.
            var weights = new Dictionary<string, int>(BaseWeight);
            if (faction != null && FactionLean.TryGetValue(faction, out var lean)) {
                foreach (var s in lean)
                    if (weights.ContainsKey(s)) weights[s] = Math.Min(weights[s] + 2, s == "weapons" ? 2 : 7);
            }
            int total = weights.Values.Sum(), pick = rng.Next(total);
            // Walks the running total in dictionary order; pick is below the total, so some entry
            // always matches.
            foreach (var kv in weights) { if (pick < kv.Value) return kv.Key; pick -= kv.Value; }
            return "general";
        }

        /// <summary>Build a caravan's stock for a speciality, keyed by item dec name.</summary>
        public static Dictionary<string, int> BuildStock(string specialty, Random rng) {
            var stock = new Dictionary<string, int>();
            try {
                var byGroup = ItemsByGroup();
                // An unknown specialty stocks like "general".
                var lean = Profile.TryGetValue(specialty, out var p) ? p : Profile["general"];
                var pool = new List<ItemDec>();
                // Each item goes in once per weight point, so a group's share also grows with how
                // many items it holds.
                foreach (var kv in lean)
                    if (byGroup.TryGetValue(kv.Key, out var items))
                        foreach (var it in items)
                            for (int k = 0; k < kv.Value; k++) pool.Add(it);
                // No classified items gives an empty stock.
                if (pool.Count == 0) return stock;

                int want = 6 + rng.Next(4); // 6..9 distinct goods
                int tries = 0;
                // The 200-try cap ends the loop when the pool has fewer usable names than wanted,
                // leaving a smaller stock.
                while (stock.Count < want && tries++ < 200) {
                    var dec = pool[rng.Next(pool.Count)];
                    string name = dec.DecName ?? "";
                    // Unnamed or already stocked picks still use up a try.
                    if (name.Length == 0 || stock.ContainsKey(name)) continue;
                    // At least 1, so the division below never divides by zero.
                    int price = Math.Max(1, TradeState.BuyPrice(dec));
                    // Cheap goods stack up; dear goods are scarce.
                    int qty = Math.Max(1, (250 + rng.Next(500)) / price);
                    // Finished goods stop at 2; others at 8 stacks, and at least 1 even with a
                    // zero stack size.
                    int cap = TradeState.IsFinishedGood(dec) ? 2 : Math.Max(1, dec.MaxStackCount * 8);
                    stock[name] = Math.Min(qty, cap);
                }
            } catch (Exception ex) { WealthMod.Log("[catalog] build stock failed: " + ex.Message); }
            // On failure, whatever was stocked before the error is returned.
            return stock;
        }

        /// <summary>Which group an item belongs to: ammo and medicine by name or treatment
        /// quality, the rest by its wealth category.</summary>
        private static Grp GroupOf(ItemDec dec, string lowerName) {
            // Checked before medicine and category, so a name with "ammo" is always Ammo.
            if (lowerName.Contains("ammo")) return Grp.Ammo; // "ammo box" etc.
            if (lowerName.Contains("medicine") || dec.TreatmentQuality > 0f) return Grp.Medicine;
            switch (WealthCategories.Classify(dec)) {
                case WealthCat.Weapons: return Grp.Weapon;
                case WealthCat.Apparel: return Grp.Armor;
                case WealthCat.Food:    return Grp.Food;
                case WealthCat.Materials: return Grp.Material;
                default: return Grp.Other;
            }
        }

        /// <summary>
        /// Built once and reused until Reset clears it.
        /// </summary>
        private static Dictionary<Grp, List<ItemDec>> _byGroup;

        private static Dictionary<Grp, List<ItemDec>> ItemsByGroup() {
            if (_byGroup != null) return _byGroup;
            var v = new Dictionary<Grp, List<ItemDec>>();
            // Every group gets a list, so lookups find an empty list rather than nothing.
            foreach (Grp g in Enum.GetValues(typeof(Grp))) v[g] = new List<ItemDec>();
            try {
                foreach (var dec in Database<ItemDec>.List) {
                    if (dec?.DecName == null) continue;
                    string n = dec.DecName.ToLowerInvariant();
                    // Names holding "test" or "costume" are never traded.
                    if (n.Contains("test") || n.Contains("costume")) continue;
                    v[GroupOf(dec, n)].Add(dec);
                }
            } catch (Exception ex) { WealthMod.Log("[catalog] classify failed: " + ex.Message); }
            // Cached even if classifying stopped part way, until Reset.
            return _byGroup = v;
        }

        /// <summary>Invalidate the supply index (call when the database reloads).</summary>
        public static void Reset() { _byGroup = null; }

        /// <summary>How much a faction pays for a good: &gt;1 on a hard want.</summary>
        public static float SellDemand(string faction, ItemDec dec) {
            if (faction == null || dec == null) return 1f;
            var g = GroupOf(dec, (dec.DecName ?? "").ToLowerInvariant());
            // Unknown factions and unlisted groups trade at 1.
            return Demand.TryGetValue(faction, out var d) && d.TryGetValue(g, out var m) ? m : 1f;
        }

        /// <summary>How willingly a faction sells a good: &lt;1 where it is plentiful.</summary>
        public static float BuySupply(string faction, ItemDec dec) {
            if (faction == null || dec == null) return 1f;
            var g = GroupOf(dec, (dec.DecName ?? "").ToLowerInvariant());
            return Surplus.TryGetValue(faction, out var s) && s.TryGetValue(g, out var m) ? m : 1f;
        }

        /// <summary>Plain-words name for a group, for the price window ("wants: food, meds").</summary>
        private static string GrpLabel(Grp g) {
            switch (g) {
                case Grp.Weapon: return "weapons";
                case Grp.Ammo: return "ammo";
                case Grp.Armor: return "armour";
                case Grp.Medicine: return "medicine";
                case Grp.Food: return "food";
                case Grp.Material: return "materials";
                default: return "goods";
            }
        }

        /// <summary>Pick an item from one of the groups the faction wants, from the cheaper half.</summary>
        public static ItemDec RequestItem(string faction, Random rng) {
            try {
                Dictionary<Grp, float> wants;
                if (faction == null || !Demand.TryGetValue(faction, out wants) || wants.Count == 0) return null;
                var byGroup = ItemsByGroup();
                // Each wanted group is equally likely, whatever its multiplier.
                Grp group = wants.Keys.ElementAt(rng.Next(wants.Count));
                if (!byGroup.TryGetValue(group, out var items) || items.Count == 0) return null;
                // Prefer raw materials over finished goods; fall back to the whole group.
                var raw = items.Where(i => !TradeState.IsFinishedGood(i)).OrderBy(WealthValue.ValueOf).ToList();
                // If all are finished goods, the group is used as listed, unsorted.
                if (raw.Count == 0) raw = items;
                // 5 items gives the first 3, and 1 item gives 1. The list is never empty here.
                int cheaper = Math.Max(1, raw.Count / 2 + 1);
                return raw[rng.Next(cheaper)];
            } catch (Exception ex) { WealthMod.Log("[catalog] request item failed: " + ex.Message); return null; }
        }

        /// <summary>What a faction says it wants, for the price window ("wants: food, meds").</summary>
        public static string WantsLabel(string faction) {
            Dictionary<Grp, float> wants;
            if (faction == null || !Demand.TryGetValue(faction, out wants) || wants.Count == 0) return "";
            // Groups come in table order: a raider reads "weapons, ammo, food".
            return string.Join(", ", wants.Keys.Select(GrpLabel));
        }
    }
}
