using Ascent.Entities;
using Ascent.Worlds;
using System;
using System.Collections.Generic;

namespace AshWealth
{
    /// <summary>What kind of thing each asset is — the trend panel's per-category breakdown.</summary>
    public static class WealthCategories
    {
        /// <summary>
        /// Enum declaration order. Push writes into by[(int)c], so the enum values must run 0..n-1
        /// with no gaps.
        /// </summary>
        public static readonly WealthCat[] Order =
            (WealthCat[])Enum.GetValues(typeof(WealthCat));

        private static readonly Dictionary<ItemDec, WealthCat> _itemCat = new Dictionary<ItemDec, WealthCat>();
        private static readonly Dictionary<EntityDec, float> _structVal = new Dictionary<EntityDec, float>();
        private static HashSet<EntityDec> _furnitureDecs;

        // ---------- classification ----------

        public static WealthCat Classify(ItemDec dec)
        {
            if (dec == null) return WealthCat.Other;
            WealthCat cached;
            if (_itemCat.TryGetValue(dec, out cached)) return cached;

            WealthCat c;
            // The check order decides overlaps: weapons and apparel win over food, and anything
            // edible counts as Food even if crafted.
            if (dec is WeaponDec) c = WealthCat.Weapons;
            else if (dec is ApparelDec) c = WealthCat.Apparel;
            else if (WealthValue.NutritionOf(dec) > 0f) c = WealthCat.Food;
            else if (!WealthValue.IsCrafted(dec)) c = WealthCat.Materials;   // raw resources
            else c = WealthCat.Other;                                         // crafted items

            // Every result is cached, including Other, until Reset.
            _itemCat[dec] = c;
            return c;
        }

        /// <summary>
        /// True for anything that is a thing colonists built (a wall, a floor, a crafting station,
        /// a fridge, a bed…) rather than a living pawn or a creature.
        /// </summary>
        public static bool IsBuildable(EntityDec dec)
        {
            return dec != null && dec.TryGetComponentProps(out BuildableProps _);
        }

        /// <summary>
        /// Bucket a buildable (structure) dec for the trend panel. A furniture buildsite in the
        /// catalog names its erected form in its Building field, so the set of furniture
        /// buildings is that reverse map — anything in it falls in Furniture, the rest in Buildings.
        /// </summary>
        public static WealthCat ClassifyStructure(EntityDec dec)
        {
            // Built lazily once. If the build failed the set is empty, so every structure counts
            // as Buildings until Reset.
            EnsureFurnitureSet();
            return (dec != null && _furnitureDecs.Contains(dec)) ? WealthCat.Furniture : WealthCat.Buildings;
        }

        // ---------- structure valuation ----------

        /// <summary>
        /// Derived credit value of ONE erected structure, by what it costs to build: the derived
        /// value of its material build ingredients plus its labour, all marked up by LaborMargin.
        /// 0 for a non-buildable dec (a pawn or a creature), so the walk can call it on anything
        /// without a gate. Memoised per dec.
        /// </summary>
        public static float StructureValue(EntityDec dec)
        {
            if (dec == null) return 0f;
            float cached;
            if (_structVal.TryGetValue(dec, out cached)) return cached;

            float value = 0f;
            try
            {
                BuildableProps bp;
                if (dec.TryGetComponentProps(out bp) && bp != null)
                {
                    if (bp.BuildCosts != null)
                        foreach (var kv in bp.BuildCosts)                              // materials the structure is built FROM
                            value += WealthValue.ValueOf(kv.Key) * kv.Value;
                    // Example: a build cost of 10 units worth 2 each gives 20, so the value is (20
                    // + WorkAmount*WorkValue) * LaborMargin.
                    value += bp.WorkAmount * WealthValue.WorkValue;                    // labour to raise it
                    value *= WealthValue.LaborMargin;
                }
            }
            catch (Exception e)
            {
                WealthMod.Log("[cat] StructureValue(" + (dec.DecName ?? "?") + ") failed: " + e.Message);
            }
            // Also caches the partial or zero value left by an exception, so a failed dec is not
            // retried until Reset.
            _structVal[dec] = value;
            return value;
        }

        /// <summary>Build the set of furniture-building decs: the Building of every furniture buildsite in the catalog.</summary>
        private static void EnsureFurnitureSet()
        {
            if (_furnitureDecs != null) return;
            var set = new HashSet<EntityDec>();
            try
            {
                foreach (var bs in Dec.Database<BuildSiteDec_Furniture>.List)
                    if (bs?.Building != null) set.Add(bs.Building);
            }
            catch (Exception e) { WealthMod.Log("[cat] furniture-set build failed: " + e.Message); }
            _furnitureDecs = set;
        }

        /// <summary>Drop the per-dec classification caches (colony / world change).</summary>
        public static void Reset() { _itemCat.Clear(); _structVal.Clear(); _furnitureDecs = null; }

        public static string Label(WealthCat c)
        {
            switch (c)
            {
                case WealthCat.Colonists: return WealthI18n.L("Colonists");
                case WealthCat.Credits: return WealthI18n.L("Credits");
                case WealthCat.Weapons: return WealthI18n.L("Weapons");
                case WealthCat.Apparel: return WealthI18n.L("Apparel");
                case WealthCat.Food: return WealthI18n.L("Food");
                case WealthCat.Materials: return WealthI18n.L("Materials");
                case WealthCat.Furniture: return WealthI18n.L("Furniture");
                case WealthCat.Buildings: return WealthI18n.L("Buildings");
                default: return WealthI18n.L("Other");
            }
        }
    }
}
