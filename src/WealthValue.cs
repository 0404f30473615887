using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Dec;

namespace AshWealth
{
    // ═══════════════════════════════════════════════════════════════════════════
    // ITEM VALUATION — the one source of truth for what anything is worth.
    //
    // An explicit override always wins. An item with a recipe is worth what it takes
    // to MAKE: ingredient values plus labour, times a margin, spread over the yield.
    // Anything else is a raw material, priced by a name-based guess.
    //
    // A recipe slot that names a category takes its cheapest usable member.
    // ═══════════════════════════════════════════════════════════════════════════
    public static class WealthValue
    {
        // What a RAW material is worth per unit when nothing else matches.
        public static float DefaultRawValue = 1f;

        // Raw cost per unit of recipe work.
        public static float WorkValue = 1f;

        // Multiplier on a recipe's total cost.
        public static float LaborMargin = 1.35f;

        /// <summary>
        /// Keys compare case-insensitively. ValueOf checks this before the cache, so an edited
        /// entry applies without Reset.
        /// </summary>
        public static readonly Dictionary<string, float> Overrides = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "Steel", 3.0f }, { "Wood", 2.0f }, { "StoneBlocks", 1.0f }, { "Cloth", 2.0f },
            { "Leather", 4.0f }, { "Chitin", 3.0f }, { "Components", 20.0f }, { "Medicine", 12.0f },
            { "Meat", 2.0f }, { "Potato", 1.5f }, { "PricklyPearFruit", 1.0f }, { "Berries", 1.0f },
            { "HandgunAmmo", 1.5f }, { "MagnumAmmo", 2.0f }, { "SmallRifleAmmo", 1.5f },
            { "LargeRifleAmmo", 2.0f }, { "ShotgunAmmo", 1.5f },
            { "BallisticVest", 60.0f }, { "ImpactHelmet", 45.0f },
        };

        // Match substrings in lower case; the first match wins.
        private static readonly (string key, float value)[] RawGuesses = new[]
        {
            ("plasteel", 6f),  ("uranium", 8f),   ("gold", 40f),    ("silver", 4f),
            ("jade", 5f),      ("component", 8f), ("medicine", 6f), ("medkit", 6f),
            ("chemfuel", 2f),  ("fuel", 2f),      ("steel", 2.5f), ("metal", 2.5f),
            ("plastic", 1.5f), ("silicon", 2f),   ("glass", 1.5f), ("cloth", 1.2f),
            ("fabric", 1.2f),  ("leather", 1.5f), ("wool", 1.3f),  ("wood", 0.6f),
            ("stone", 0.4f),   ("rock", 0.4f),    ("sand", 0.3f),  ("clay", 0.3f),
            ("meal", 1.5f),    ("meat", 1.0f),    ("food", 1.0f),  ("berr", 0.5f),
            ("herb", 0.5f),
        };

        // Dec instances are definition singletons, so reference identity is a safe key.
        private static readonly Dictionary<ItemDec, float> _cache = new Dictionary<ItemDec, float>();
        /// <summary>
        /// Items whose recipe cost is being worked out right now; meeting one again means a recipe
        /// cycle.
        /// </summary>
        private static readonly HashSet<ItemDec> _visiting = new HashSet<ItemDec>();

        // Warning keys already logged.
        private static readonly HashSet<string> _warned = new HashSet<string>();
        /// <summary>
        /// Makes DumpTable log once until Reset or a forced call.
        /// </summary>
        private static bool _dumped;

        /// <summary>
        /// Order matters: override, then cache, then cycle guard, then derive, so an override is
        /// never shadowed by a cached number.
        /// </summary>
        public static float ValueOf(ItemDec dec)
        {
            if (dec == null) return 0f;
            try
            {
                float o;
                if (Overrides.TryGetValue(dec.DecName ?? "", out o)) return o;     // an explicit number always wins
                float hit;
                if (_cache.TryGetValue(dec, out hit)) return hit;
                // This guess is not cached, but the caller's cost uses it, so values inside a
                // cycle depend on which item was priced first.
                if (_visiting.Contains(dec))                                       // a recipe cycle — take the guess rather than recurse forever
                    return BaseRawValue(dec);

                float v;
                if (IsCrafted(dec))
                {
                    _visiting.Add(dec);
                    float c = RecipeCost(dec);
                    _visiting.Remove(dec);
                    // An unpriceable recipe, with an infinite or NaN cost, falls back to the name
                    // guess.
                    v = (float.IsInfinity(c) || float.IsNaN(c)) ? BaseRawValue(dec) : c;
                }
                else
                {
                    v = BaseRawValue(dec);
                }
                // Derived and guessed values alike stay cached until Reset.
                _cache[dec] = v;
                return v;
            }
            catch (System.Exception e)
            {
                _visiting.Remove(dec);                       // never leak a poisoned key past an exception
                WarnOnce("valueof:" + (dec.DecName ?? "?"), "ValueOf(" + (dec.DecName ?? "?") + ") failed: " + e.Message);
                // The fallback is not cached, so the next call tries again.
                return DefaultRawValue;
            }
        }

        // A recipe that costs no labour and no ingredients is a vendor shortcut, not
        // something it makes sense to price from.
        public static bool IsCrafted(ItemDec dec)
        {
            var r = dec?.Recipe;
            // Any one of work or a non-empty ingredient list counts as crafted.
            return r != null &&
                   (r.WorkAmount > 0f ||
                    (r.Ingredients != null && r.Ingredients.Count > 0) ||
                    (r.IngredientsByCategory != null && r.IngredientsByCategory.Count > 0) ||
                    (r.IngredientsByNutrition != null && r.IngredientsByNutrition.Count > 0));
        }

        /// <summary>
        /// The work of the item's single recipe, or 0 when it is not crafted.
        /// </summary>
        public static float MinRecipeWork(ItemDec dec)
        {
            if (!IsCrafted(dec)) return 0f;
            return dec.Recipe.WorkAmount;
        }

        private static float BaseRawValue(ItemDec dec)
        {
            string name = dec.DecName ?? "";
            float o;
            if (Overrides.TryGetValue(name, out o)) return o;
            string n = name.ToLowerInvariant();
            // Order of RawGuesses matters: "plasteel" and "chemfuel" must come before "steel" and
            // "fuel", or a plasteel item would price at 2.5 instead of 6.
            foreach (var g in RawGuesses)
                if (n.Contains(g.key)) return g.value;
            return DefaultRawValue;
        }

        // ---------------------------------------------------------------------------

        // The nutrition an edible item provides, 0 for anything else.
        public static float NutritionOf(ItemDec dec)
        {
            if (dec == null) return 0f;
            try
            {
                EdibleProps e;
                return (dec.TryGetComponentProps<EdibleProps>(out e) && e != null) ? e.Nutrition : 0f;
            }
            catch { return 0f; }
        }

        // Cost to craft ONE unit of `output` from its recipe, in raw-cost units: ingredient
        // values plus labour, times the margin. A recipe yields Recipe.Count units, so the
        // total is amortised across them.
        private static float RecipeCost(ItemDec output)
        {
            var r = output.Recipe;
            string outName = output.DecName ?? "?";
            float unit = 0f;

            if (r.Ingredients != null)
                foreach (var kv in r.Ingredients)
                    if (kv.Key != null) unit += ValueOf(kv.Key) * kv.Value;

            // A slot that names a CATEGORY takes the cheapest usable member.
            if (r.IngredientsByCategory != null)
                foreach (var kv in r.IngredientsByCategory)
                {
                    int need = kv.Value;
                    // A category slot needs the same count whichever member is picked.
                    unit += CheapestInCategory(kv.Key, outName, it => need);
                }

            // A nutrition slot needs as many units as it takes to reach the required nutrition.
            if (r.IngredientsByNutrition != null)
                foreach (var kv in r.IngredientsByNutrition)
                {
                    float nutrition = kv.Value;
                    // Units are required nutrition over the item's own. Example: 0.9 needed at
                    // 0.05 each takes 18 units. Items with no nutrition are excluded.
                    unit += CheapestInCategory(kv.Key, outName, it => { float n = NutritionOf(it); return n > 0.0001f ? nutrition / n : float.PositiveInfinity; });
                }

            unit += r.WorkAmount * WorkValue;

            // A count of zero or below is treated as 1, avoiding a divide by zero.
            int yields = r.Count > 0 ? r.Count : 1;
            // Example: 2 Steel (3 each) plus 10 work is 16, times 1.35 is 21.6, and a yield of 2
            // makes 10.8 per unit.
            return unit * LaborMargin / yields;
        }

        // The cheapest member of a category, each priced at its value times the units it takes.
        private static float CheapestInCategory(ItemCategoryDec cat, string recipeName, System.Func<ItemDec, float> unitsNeeded)
        {
            float best = float.PositiveInfinity;
            // Both lists being null counts as unusable; the warning key is per recipe and
            // category, so it logs once.
            if (cat == null || (cat.Items == null && cat.ChildCategories == null))
            {
                WarnOnce("emptycat:" + recipeName + ":" + (cat?.DecName ?? "null"),
                         "recipe for '" + recipeName + "' has an ingredient category '" + (cat?.DecName ?? "null") + "' that yields no usable ItemDec");
                return DefaultRawValue;
            }

            var members = cat.GetAllItemsRecursive();
            // A category can list the same item more than once; price each only once.
            foreach (var hit in members.Distinct())
            {
                if (hit == null) continue;
                // A member with an infinite or NaN unit count cannot fill the slot and is skipped.
                float q = unitsNeeded(hit);
                if (float.IsInfinity(q) || float.IsNaN(q)) continue;
                // This recurses into ValueOf, so a member already being priced returns its guess
                // via the cycle guard.
                float c = ValueOf(hit) * q;
                if (c < best) best = c;
            }
            // No member was priceable; the same key as above keeps this to one warning per recipe
            // and category.
            if (float.IsPositiveInfinity(best))
            {
                WarnOnce("emptycat:" + recipeName + ":" + (cat?.DecName ?? "null"),
                         "recipe for '" + recipeName + "' has an ingredient category '" + (cat?.DecName ?? "null") + "' that yields no usable ItemDec");
                return DefaultRawValue;
            }
            return best;
        }

        public static void DumpTable(bool force = false)
        {
            if (_dumped && !force) return;
            _dumped = true;
            try
            {
                var rows = new List<(string name, float value, string how, int recipes, float work)>();
                // Each ValueOf call also fills the cache, so dumping first warms every item.
                foreach (var dec in Dec.Database<ItemDec>.List)
                {
                    if (dec == null) continue;
                    float v = ValueOf(dec);
                    bool crafted = IsCrafted(dec);
                    // A crafted item is labelled "crafted" even when its cost fell back to the
                    // guess. A guess equal to DefaultRawValue shows as "default".
                    string how = Overrides.ContainsKey(dec.DecName ?? "") ? "override"
                               : crafted ? "crafted"
                               : BaseRawValue(dec) != DefaultRawValue ? "guess"
                               : "default";
                    rows.Add((dec.DecName, v, how, crafted ? 1 : 0, crafted ? MinRecipeWork(dec) : 0f));
                }
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("[value] derived value table (" + rows.Count + " items)  "
                            + "DefaultRaw=" + DefaultRawValue + " WorkValue=" + WorkValue + " LaborMargin=" + LaborMargin);
                foreach (var row in rows.OrderByDescending(r => r.value))
                    sb.AppendLine("    " + row.value.ToString("n2").PadLeft(10) + "  [" + row.how.PadRight(8) + "]  " + row.name
                                  + (row.work > 0f ? "  (work " + row.work.ToString("0") + ")" : "")
                                  + (row.recipes > 1 ? "  (" + row.recipes + " recipes)" : ""));
                // Counts distinct warning keys since the last Reset, including ones from before
                // this dump.
                if (_warned.Count > 0) sb.AppendLine("[value] " + _warned.Count + " warning(s) fired during valuation (see lines above).");
                WealthMod.Log(sb.ToString());
            }
            catch (System.Exception e) { WealthMod.Log("[value] DumpTable failed: " + e); }
        }

        private static void WarnOnce(string key, string message)
        {
            // HashSet.Add is false for a key already present, so each key logs once until Reset.
            if (_warned.Add(key)) WealthMod.Log("[value][warn] " + message);
        }

        /// <summary>
        /// Call after changing DefaultRawValue, WorkValue or LaborMargin; cached values still hold
        /// the old ones.
        /// </summary>
        public static void Reset()
        {
            _cache.Clear(); _visiting.Clear(); _warned.Clear();
            _dumped = false;
        }
    }
}
