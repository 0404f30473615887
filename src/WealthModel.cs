using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ascent.Entities;
using Ascent.Worlds;

namespace AshWealth {
    /// <summary>
    /// Two passes over the active map: ComputeQuantity counts colonists and item units, and Compute
    /// adds $ values with a per-category split. Both return a default Breakdown with OnMap false
    /// when no map is loaded.
    /// </summary>
    public static class WealthModel {
        /// <summary>True IFF a map is loaded (the panel can then open).</summary>
        public static bool HasActiveMap() {
            // Any exception while reaching the world or map counts as "no map", so callers can
            // gate on this without their own try.
            try { return World.Active != null && World.Active.ActiveMap != null; }
            catch { return false; }
        }

        public struct Breakdown {
            /// <summary>False = no active map, nothing was counted.</summary>
            public bool OnMap;
            public int Colonists;
            /// <summary>Floor units on the ground not stored away in anything.</summary>
            public int LooseItemUnits;
            /// <summary>Units inside storage containers.</summary>
            public int StoredItemUnits;
            public int ItemUnits { get { return LooseItemUnits + StoredItemUnits; } }

            /// <summary>Valued item wealth (ground + stored + equipped), $. From Compute() only.</summary>
            public float ItemValue;
            /// <summary>Valued structure wealth, $.</summary>
            public float StructValue;
            /// <summary>Valued colonist wealth, $.</summary>
            public float PawnValue;
            /// <summary>Trade credits, $.</summary>
            public float CreditValue;
            /// <summary>Per-category split of the net worth. Null = not computed this call.</summary>
            public Dictionary<WealthCat, float> ByCategory;

            /// <summary>
            /// Comparable wealth units: a weighted count of colonists and item units.
            /// Pure count — ignores quality/mood/skill.
            /// </summary>
            public float Total {
                // The unit count ignores value. For example, 3 colonists and 40 item units give 3
                // × PerColonist + 40 × PerItemUnit.
                get { return Colonists * WealthWeights.PerColonist + ItemUnits * WealthWeights.PerItemUnit; }
            }

            /// <summary>Net worth in $: items + structures + colonists + credits. 0 when unknown (no map).</summary>
            public float NetWorth { get { return ItemValue + StructValue + PawnValue + CreditValue; } }

            /// <summary>$ of a category. 0 if not computed on this breakdown.</summary>
            public float CategoryValue(WealthCat c) {
                // Returns 0 both when the split was never computed and when a category gathered
                // nothing, so the two cases look the same.
                float v; return (ByCategory != null && ByCategory.TryGetValue(c, out v)) ? v : 0f;
            }

            public string Describe() {
                // Without a map the fields are still at their defaults, so one fixed line replaces
                // the figures.
                if (!OnMap) return "[wealth] no active map (nothing to value)";
                var sb = new StringBuilder();
                if (ByCategory != null) {
                    // Walks WealthCategories.Order rather than the dictionary, so the line keeps a
                    // fixed category order. A category with no entry prints 0.
                    foreach (var c in WealthCategories.Order)
                        sb.Append($"  {WealthCategories.Label(c)} {CategoryValue(c):0}");
                }
                return $"[wealth] total {Total:0}  net worth {NetWorth:0}  |  colonists {Colonists} (value {PawnValue:0}) "
                     + $"+ items {ItemUnits} (loose {LooseItemUnits} / stored {StoredItemUnits}, value {ItemValue:0}) "
                     + $"+ structures {StructValue:0} + credits {CreditValue:0}\n         by category:{sb}";
            }
        }

        /// <summary>Cheap QUANTITY count (colonists + item units). Never throws; errors are logged.</summary>
        public static Breakdown ComputeQuantity() {
            // The default struct has OnMap false and every count at 0, which is what the caller
            // gets when there is no map.
            var b = default(Breakdown);
            try {
                var map = World.Active?.ActiveMap;
                if (map == null) return b;
                // OnMap is set before the counts. If a later count throws, the result reads as
                // on-map with only the counts done so far.
                b.OnMap = true;
                b.Colonists = map.GetSpawnedEntities<Human>().Count(h => h.Faction == FactionDecOf.Player);
                b.LooseItemUnits = map.GetSpawnedEntities<Item>()
                    .Where(it => !it.IsStored).Sum(it => it.StackCount);
                b.StoredItemUnits = map.GetSpawnedEntities<StorageContainer>()
                    .Sum(s => s.GetContents().Sum(it => it.StackCount));
            } catch (System.Exception ex) {
                WealthMod.Log("ComputeQuantity error: " + ex);
            }
            return b;
        }

        /// <summary>Value-weighted net worth with a per-category split. Never throws; errors are logged.</summary>
        public static Breakdown Compute() {
            // Starts from the quantity pass, so the unit counts and OnMap match the $ figures
            // below.
            var b = ComputeQuantity();
            try {
                if (!b.OnMap) return b;
                var map = World.Active.ActiveMap;

                // The dictionary is built only once a map is known. Off-map results keep
                // ByCategory null, and CategoryValue then reports 0.
                b.ByCategory = new Dictionary<WealthCat, float>();
                float itemVal = 0f;

                // Loose floor items: $ each, keyed by what the thing IS.
                foreach (var it in map.GetSpawnedEntities<Item>().Where(it => !it.IsStored))
                    itemVal += AddItem(b.ByCategory, it);

                // Items stored in containers: same rule — a stored Luxury is still a Luxury, dropping
                // it into a cooler doesn't downgrade it to Raw.
                foreach (var sc in map.GetSpawnedEntities<StorageContainer>())
                    foreach (var it in sc.GetContents())
                        itemVal += AddItem(b.ByCategory, it);

                // Colonists + gear on them.
                float pawnVal = 0f;
                // Uses the same player-faction filter as the colonist count in ComputeQuantity, so
                // PawnValue covers the same people.
                foreach (var h in map.GetSpawnedEntities<Human>().Where(x => x.Faction == FactionDecOf.Player)) {
                    float pv  = WealthPawn.Value(h);
                    pawnVal  += pv;
                    AddCat(b.ByCategory, WealthCat.Colonists, pv);
                    var inv = h.Inventory;
                    if (inv != null) {
                        var apparel = inv.EquippedApparel;
                        if (apparel != null)
                            foreach (var a in apparel) if (a != null) itemVal += AddItem(b.ByCategory, a);
                        var weapons = inv.EquippedWeapons;
                        if (weapons != null)
                            foreach (var w in weapons) if (w != null) itemVal += AddItem(b.ByCategory, w);
                    }
                }

                // Set only after every item pass finishes. If one throws, ItemValue and PawnValue
                // stay 0 while ByCategory may already hold partial sums.
                b.ItemValue = itemVal;
                b.PawnValue = pawnVal;

                // Structures — $, bucketed by what the thing is.
                float structVal = 0f;
                foreach (var se in map.GetSpawnedEntities<StaticEntity>()) {
                    var dec = se.Dec;
                    // Entities whose Dec is not buildable are skipped entirely and add no $.
                    if (!WealthCategories.IsBuildable(dec)) continue;
                    float sv = WealthCategories.StructureValue(dec);
                    structVal += sv;
                    AddCat(b.ByCategory, WealthCategories.ClassifyStructure(dec), sv);
                }
                b.StructValue = structVal;

                // Credits.
                b.CreditValue = TradeState.Credits;
                // Credits that are zero or negative still count in NetWorth through CreditValue,
                // but no Credits bucket is added to the split.
                if (b.CreditValue > 0) AddCat(b.ByCategory, WealthCat.Credits, b.CreditValue);

                WealthValue.DumpTable(false);
            } catch (System.Exception ex) {
                WealthMod.Log("Compute error: " + ex);
            }
            return b;
        }

        /// <summary>$ of one item: stack × per-unit value. Adds into the category bucket too.</summary>
        private static float AddItem(Dictionary<WealthCat, float> byCat, Item it) {
            // Value is the stack count times the per-unit value of its Dec. For example, a stack
            // of 25 at 4 each is worth 100.
            float v = it.StackCount * WealthValue.ValueOf(it.ItemDec);
            AddCat(byCat, WealthCategories.Classify(it.ItemDec), v);
            return v;
        }

        private static void AddCat(Dictionary<WealthCat, float> byCat, WealthCat c, float v) {
            // When the key is missing, TryGetValue sets cur to 0, so the first add for a category
            // just stores v.
            float cur; byCat.TryGetValue(c, out cur);
            byCat[c] = cur + v;
        }

        /// <summary>Quick quantity-only total — never the value pass.</summary>
        public static float Total() { return ComputeQuantity().Total; }
    }
}
