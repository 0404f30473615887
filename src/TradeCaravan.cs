/*
 * Models a faction caravan visiting a location, with its specialty, credits, stock keyed by item
 * name and the days it arrives and leaves. Generate builds one by rolling specialty and stock
 * through CaravanCatalog. StockItems turns the stored names back into item definitions, and the
 * two label methods map faction and specialty keys to localized display text.
 */
using System;
using System.Collections.Generic;
using Dec;
using Ascent.Entities;
using Ascent.Maps;

namespace AshWealth
{
    // A visiting faction caravan: its specialty, credits, stock and departure day,
    // plus the leader pawn and group it maps to.
    public sealed class TradeCaravan
    {
        public string LocationName;       // "Port Fortitude"
        public string Faction;            // settler, scavenger, raider, remnant, mechanoid, cultist
        public string Specialty;          // materials, weapons, medical, provisions, goods
        public int Credits;               // caravan's disposable credits
        public Dictionary<string, int> Stock;   // ItemDec names -> units carried
        public double ArrivalDay;
        public double DepartDay;

        // Real-pawn mapping (best effort).
        public Agent LeaderPawn;
        public string LeaderName;
        public AgentGroup Group;

        /// <summary>
        /// Partial days round up and the result never goes below zero: with DepartDay 10.2 and now
        /// 8.5, the 1.7 days left become 2, and once now passes DepartDay it returns 0.
        /// </summary>
        public int DaysLeft(double now) => Math.Max(0, (int)Math.Ceiling(DepartDay - now));

        /// <summary>
        /// Yields lazily and yields nothing when Stock is null; names that no longer resolve to an
        /// item, and counts of zero or less, are skipped.
        /// </summary>
        public IEnumerable<(ItemDec dec, int units)> StockItems()
        {
            if (Stock == null) yield break;
            foreach (var kv in Stock)
            {
                var d = TradeState.ItemByName(kv.Key);
                if (d != null && kv.Value > 0) yield return (d, kv.Value);
            }
        }

        public static TradeCaravan Generate(string location, string faction, double nowDay, double stayDays, Random rng)
        {
            var specialty = CaravanCatalog.RollSpecialty(faction, rng);
            var stock = CaravanCatalog.BuildStock(specialty, rng);
            // Next(2800) returns 0 to 2799, so Credits fall between 1200 and 3999; a null location
            // or faction falls back to a default.
            return new TradeCaravan
            {
                LocationName = location ?? "Unknown",
                Faction = faction ?? "settler",
                Specialty = specialty,
                Credits = 1200 + rng.Next(2800),
                Stock = stock,
                ArrivalDay = nowDay,
                DepartDay = nowDay + stayDays,
            };
        }

        /// <summary>
        /// Any key not listed, null included, falls back to the "Trade" label, and "cultist" is
        /// shown as "Tech Cultist".
        /// </summary>
        public static string FactionLabel(string f)
        {
            switch (f)
            {
                case "settler": return WealthI18n.L("Settler");
                case "scavenger": return WealthI18n.L("Scavenger");
                case "raider": return WealthI18n.L("Raider");
                case "remnant": return WealthI18n.L("Remnant");
                case "mechanoid": return WealthI18n.L("Mechanoid");
                case "cultist": return WealthI18n.L("Tech Cultist");
                default: return WealthI18n.L("Trade");
            }
        }

        /// <summary>
        /// "goods" and any unknown key share the "General Goods" label, and "weapons" is shown as
        /// "Arms".
        /// </summary>
        public static string SpecialtyLabel(string s)
        {
            switch (s)
            {
                case "materials": return WealthI18n.L("Materials");
                case "weapons": return WealthI18n.L("Arms");
                case "medical": return WealthI18n.L("Medical");
                case "provisions": return WealthI18n.L("Provisions");
                default: return WealthI18n.L("General Goods");
            }
        }
    }
}
