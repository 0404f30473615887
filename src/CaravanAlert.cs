/*
 * Shows an alert while any trade caravan that TradeState allows trading with has a leader spawned
 * in the world, and each click moves the selection and camera to the next such leader.
 * EnsureRegistered gets or creates the alert's dec, fills in its label, description, worker and
 * severity, and then sets a flag so later calls return at once. It can be called again and again
 * until the AlertDec database is loaded.
 */
using System;
using System.Linq;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Dec;
using Godot;

namespace AshWealth
{
    /// <summary>
    /// AlertWorker for the caravan alert: shown while a trade caravan can be traded with.
    /// </summary>
    public sealed class CaravanAlertWorker : AlertWorker
    {
        private static Ascent.Entities.Agent[] Leaders()
        {
            return TradeState.Caravans.Where(TradeState.CanTradeWith).Select(c => c.LeaderPawn)
                .Where(l => l != null && l.IsSpawned).ToArray();
        }

        /// <summary>Only post the alert when a trade caravan is actually in the colony.</summary>
        public override bool ShouldDisplay() {
            // Any exception while collecting leaders counts as no caravan, so the alert is hidden
            // rather than failing.
            try { return Leaders().Length > 0; } catch { return false; }
        }

        /// <summary>Cycle the view through every caravan leader.</summary>
        public override void OnClick() {
            try {
                var leaders = Leaders();
                if (leaders.Length == 0) return;
                // If several leaders are selected, the one latest in the array wins.
                var sel = leaders.LastOrDefault(a => Selection.IsSelected(a));
                // With three leaders and the second selected, next is (1 + 1) % 3 = 2; with the
                // third selected, (2 + 1) % 3 = 0 wraps to the first; with none selected, the
                // first.
                int next = sel != null ? (Array.IndexOf(leaders, sel) + 1) % leaders.Length : 0;
                var a = leaders[next];
                // Clearing first leaves a single leader selected, which the next click reads to
                // find its place.
                Selection.Clear();
                Selection.Select(a);
                CameraManager.OverridePositionAndRotation(a.PositionWorld, null, null, false); // centre camera on that caravan
            } catch (Exception ex) { WealthMod.Log("[alert] click error: " + ex.Message); }
        }
    }

    /// <summary>Registers the "Trade caravan" alert once the AlertDec database is loaded.</summary>
    public static class CaravanAlert
    {
        private static bool _registered;

        public static void EnsureRegistered()
        {
            if (_registered) return;
            try {
                // Returning here leaves the flag unset, so a later call tries again.
                if (Database<AlertDec>.List == null) return;
                var dec = Database<AlertDec>.Get("AshWealthCaravanAlert") ?? Database.Create<AlertDec>("AshWealthCaravanAlert");
                // A null dec still sets the flag, so registration is not attempted again.
                if (dec == null) { _registered = true; return; }
                dec.Label = WealthI18n.L("Trade caravan");
                dec.Description = "A trade caravan is visiting. Click to look at it; walk up to the leader's ⚑ marker to trade.";
                dec.Worker = new CaravanAlertWorker();
                dec.Severity = PickSeverity();
                // On an exception the flag stays false and the next call retries.
                _registered = true;
                WealthMod.Log("[alert] caravan alert registered");
            } catch (Exception ex) { WealthMod.Log("[alert] register failed: " + ex.Message); }
        }

        private static EventSeverityDec PickSeverity()
        {
            try {
                // The severity falls back from Neutral to Opportunity to the first one listed, and
                // is null if none exists or the lookup throws.
                return Database<EventSeverityDec>.Get("Neutral")
                    ?? Database<EventSeverityDec>.Get("Opportunity")
                    ?? Database<EventSeverityDec>.List.FirstOrDefault();
            } catch { return null; }
        }
    }
}
