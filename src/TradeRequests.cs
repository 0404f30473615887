/*
 * Tracks delivery contracts per faction in static state. RollOffer builds an offer sized from the
 * item's wealth value but does not store it; Accept adds it to the active list, and later Fulfill
 * or Tick removes it. Both removal paths start a cooldown in a shared dictionary, which RollOffer
 * and CooldownDaysLeft then check. Snapshot, SnapshotCooldowns and Restore copy both collections
 * out and back in for saving and loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Dec;

namespace AshWealth
{
    /// <summary>Faction HOLD-LIST contracts: "X wants N Y by day D". Deliver by the
    /// deadline for a cash + rep reward; miss it and they cool off (cooldown). One
    /// active contract per faction at a time.</summary>
    public static class TradeRequests
    {
        public sealed class Contract
        {
            public string Faction { get; set; }
            public string DecName { get; set; }
            public int Quantity { get; set; }
            public int RewardCredits { get; set; }
            public int RewardRep { get; set; }
            public double DeadlineDay { get; set; }

            /// <summary>
            /// The item is looked up by name on every access, so it is null if DecName no longer
            /// resolves, and CanFulfill then returns false.
            /// </summary>
            public ItemDec Item { get { return TradeState.ItemByName(DecName); } }
            /// <summary>
            /// Partial days round up and the result never drops below zero: a deadline of 12.3 at
            /// time 10.0 gives ceil(2.3) = 3.
            /// </summary>
            public int DaysLeft(double now) { return Math.Max(0, (int)Math.Ceiling(DeadlineDay - now)); }
        }

        /// <summary>
        /// Each cooldown lasts 18 days plus a random 0 to 8 extra days, since Next(0, 9) excludes
        /// 9.
        /// </summary>
        private const int CooldownBaseDays = 18;
        private static readonly List<Contract> _active = new List<Contract>();
        private static readonly Dictionary<string, double> _cooldownUntil = new Dictionary<string, double>();
        private static readonly Random _rng = new Random();

        public static Contract ActiveFor(string faction) { return _active.FirstOrDefault(c => c.Faction == faction); }

        public static int CooldownDaysLeft(string faction, double now)
        {
            // A return of -1 means a contract is active rather than cooling down, and 0 means
            // neither.
            if (ActiveFor(faction) != null) return -1; // already have one
            // For example, a cooldown until 20.2 at time 18.0 gives ceil(2.2) = 3.
            double until; return _cooldownUntil.TryGetValue(faction, out until) && until > now ? (int)Math.Ceiling(until - now) : 0;
        }

        /// <summary>Roll a fresh demand for a faction (or null if one's already active / on cooldown).</summary>
        public static Contract RollOffer(string faction, double now)
        {
            try
            {
                if (ActiveFor(faction) != null) return null;
                // Once now equals the cooldown end, a new offer may be rolled.
                double cd; if (_cooldownUntil.TryGetValue(faction, out cd) && now < cd) return null;
                var item = CaravanCatalog.RequestItem(faction, _rng); if (item == null) return null;
                // Flooring the value at 1 keeps the division below from blowing up for worthless
                // items.
                float wv = Math.Max(1f, WealthValue.ValueOf(item));
                // With a value of 10 and a roll of 300, the quantity is 800 / 10 = 80; cheap items
                // cap at 250 and costly ones at 5.
                int qty = Math.Clamp((int)((500 + _rng.Next(700)) / wv), 5, 250);          // ~500-1200 cr of goods
                // Continuing that example, 10 × 80 × 1.6 = 1280, plus 150 gives 1430 credits.
                int reward = (int)(wv * qty * 1.6f) + 150;
                // The deadline falls 8 to 16 days after now.
                return new Contract { Faction = faction, DecName = item.DecName, Quantity = qty, RewardCredits = reward, RewardRep = 10, DeadlineDay = now + 8 + _rng.Next(9) };
            }
            catch (Exception e) { WealthMod.Log("[req] roll failed: " + e.Message); return null; }
        }

        public static void Accept(Contract c)
        {
            // If the faction already has an active contract, the new one is silently ignored.
            if (c == null || ActiveFor(c.Faction) != null) return;
            _active.Add(c);
            WealthMod.Log($"[req] accepted: {c.Faction} wants {c.Quantity}× {c.DecName} by day {c.DeadlineDay:0.0} for {c.RewardCredits} cr");
        }

        public static bool CanFulfill(Contract c) { return c != null && c.Item != null && TradeState.ColonyCountOf(c.Item) >= c.Quantity; }

        public static bool Fulfill(Contract c)
        {
            // Contract does not override Equals, so this match is by reference and needs the same
            // instance that was accepted or restored.
            if (c == null || !_active.Contains(c) || !CanFulfill(c)) return false;
            try
            {
                int taken = TradeState.TakeColonyItems(c.Item, c.Quantity);
                // If fewer items come back than required, the credit and rep steps are skipped,
                // and the items already taken are given back to the colony.
                if (taken < c.Quantity) { TradeState.ReturnColonyItems(c.Item, taken); WealthMod.Log($"[req] fulfill short ({taken}/{c.Quantity}) — aborted"); return false; }
                // Rewards are granted only after the full quantity has been taken.
                TradeState.GrantCredits(c.RewardCredits);
                FactionRep.Add(c.Faction, c.RewardRep);
                _active.Remove(c);
                StartCooldown(c.Faction);
                WealthMod.Log($"[req] fulfilled {c.Faction}: +{c.RewardCredits} cr, +{c.RewardRep} rep");
                return true;
            }
            catch (Exception e) { WealthMod.Log("[req] fulfill error: " + e.Message); return false; }
        }

        /// <summary>Day-advance hook: expire overdue contracts (rep loss + cooldown).</summary>
        public static void Tick()
        {
            try
            {
                double now = TradeState.Now();
                // ToList copies the expired contracts first, because removing from _active while
                // Where enumerates it would throw. A contract expires only once now is strictly
                // past its deadline.
                var expired = _active.Where(c => now > c.DeadlineDay).ToList();
                foreach (var c in expired)
                {
                    _active.Remove(c);
                    FactionRep.Add(c.Faction, -6);
                    StartCooldown(c.Faction);
                    WealthMod.Log("[req] " + c.Faction + " contract expired");
                    // Errors from the notice are swallowed so the remaining expirations still run.
                    try { WealthEvents.ShowNotice(TradeCaravan.FactionLabel(c.Faction) + " contract expired", $"You failed to deliver {c.Quantity} {c.Item?.Label ?? c.DecName} in time. Their regard has cooled."); } catch { }
                }
            }
            catch (Exception e) { WealthMod.Log("[req] tick error: " + e.Message); }
        }

        private static void StartCooldown(string faction)
        {
            if (faction == null) return;
            // This overwrites any cooldown already stored for the faction.
            _cooldownUntil[faction] = TradeState.Now() + CooldownBaseDays + _rng.Next(0, 9);
        }

        /// <summary>
        /// The list is new, but it holds the same Contract objects.
        /// </summary>
        public static List<Contract> Snapshot() { return _active.ToList(); }
        public static Dictionary<string, double> SnapshotCooldowns() { return new Dictionary<string, double>(_cooldownUntil); }
        public static void Restore(List<Contract> data, Dictionary<string, double> cooldowns)
        {
            _active.Clear(); _cooldownUntil.Clear();
            // Entries missing a faction or item name are dropped, and duplicate factions are not
            // checked.
            if (data != null) _active.AddRange(data.Where(c => c != null && !string.IsNullOrEmpty(c.Faction) && !string.IsNullOrEmpty(c.DecName)));
            if (cooldowns != null) foreach (var kv in cooldowns) _cooldownUntil[kv.Key] = kv.Value;
        }
        public static void Clear() { _active.Clear(); _cooldownUntil.Clear(); }
    }
}
