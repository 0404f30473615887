using System;
using System.Collections.Generic;
using RenriMex.NativeKit;

namespace AshWealth
{
    /// <summary>
    /// RenriMex integration.
    ///
    /// WHAT THIS MOD PUBLISHES:
    ///   • colony.net_worth.total@1   double — valued colony net worth, credits (0 off-map)
    ///   • colony.net_worth.tier@1    double — the tier index, 0..5
    ///   • faction.standing@1         Dictionary<string,int> — faction id → reputation
    ///
    /// WHAT IT CONSUMES:
    ///   • renrimex.optics/ui.text_scale@1 — pulled on a tick cadence (it may be published by a
    ///     mod that loads after Wealth's announce) to rescale the panel layout.
    /// </summary>
    internal static class WealthBroker
    {
        /// <summary>
        /// Must match the owner string passed literally to each PublishCapability call below,
        /// because the log line reports it as the owner.
        /// </summary>
        internal const string Owner = "renrimex.wealth";
        internal const string NetWorthTotal = "colony.net_worth.total";
        internal const string NetWorthTier = "colony.net_worth.tier";
        internal const string Standing = "faction.standing";
        internal const int Version = 1;

        // Freshness windows for the published values, in game ticks.
        private const int NetWorthRefreshTicks = 120;
        private const int StandingRefreshTicks = 300;
        private const int UiScaleRefreshTicks = 120;
        private const long SnapshotMs = 2000;  // cap on the walk supplied callers share
        private const float MinScale = 0.5f;
        private const float MaxScale = 3f;

        // Cached so the two net-worth capabilities compute at most once per window regardless
        // of which one a caller queries first.
        private static readonly object SnapGate = new object();
        /// <summary>
        /// long.MinValue marks "never computed", so the first call always walks. The check
        /// short-circuits before now - _snapAt, which would overflow for this value.
        /// </summary>
        private static long _snapAt = long.MinValue;
        private static double _snapTotal;
        private static double _snapTier;

        public static void Install(IModHost host)
        {
            host.PublishCapability("renrimex.wealth", NetWorthTotal, Version,
                provider: () => Snapshot().Total, defaultValue: 0d,
                validate: v => v >= 0 && !double.IsNaN(v) && !double.IsInfinity(v),
                unit: "credits (valued colony net worth)",
                rescale: v => v, neutral: 0d, naAbove: double.NaN,
                freshForTicks: NetWorthRefreshTicks);

            // The upper bound comes from the last tier entry, so adding a tier widens the accepted
            // range without editing this call.
            host.PublishCapability("renrimex.wealth", NetWorthTier, Version,
                provider: () => Snapshot().Tier, defaultValue: 0d,
                validate: v => v >= 0 && v <= MaxTier,
                unit: "wealth tier index (0 Struggling .. 5 Opulent)",
                rescale: v => v, neutral: 0d, naAbove: MaxTier,
                freshForTicks: NetWorthRefreshTicks);

            host.PublishCapability("renrimex.wealth", Standing, Version,
                provider: FactionRep.Snapshot, defaultValue: new Dictionary<string, int>(),
                validate: v => v != null,
                unit: null, rescale: null, neutral: double.NaN, naAbove: double.NaN,
                freshForTicks: StandingRefreshTicks);

            // The periodic pull picks up a scale that another add-on publishes after this install.
            // The immediate call covers a value that already exists.
            host.ScheduleEvery(UiScaleRefreshTicks, delegate { PullUiScale(host); });
            PullUiScale(host);              // consume an already-published value at init

            WealthMod.Log("[broker] published " + Owner + "/" + NetWorthTotal + "@" + Version + ", "
                      + Owner + "/" + NetWorthTier + "@" + Version + " (double) and "
                      + Owner + "/" + Standing + "@" + Version + " (Dictionary<string,int>); "
                      + "consuming renrimex.optics/ui.text_scale@1 for panel layout.");
        }

        private static double MaxTier
        {
            // Relies on WealthTiers.All being non-empty and ordered with the highest tier last.
            get { return WealthTiers.All[WealthTiers.All.Length - 1].Index; }
        }

        /// <summary>
        /// One valued walk serving both net-worth capabilities, reused within SnapshotMs.
        /// Negative net worth is clamped to 0 for both the total and the tier.
        /// </summary>
        private static (double Total, double Tier) Snapshot()
        {
            // The host may call providers from any thread it queries on. The lock keeps the total
            // and tier from one walk paired, and lets only one walk run at a time.
            lock (SnapGate)
            {
                long now = Environment.TickCount64;
                // TickCount64 counts real milliseconds, so the reuse window does not depend on
                // game speed. For example, a walk taken at 10000 is reused up to 11999 and redone
                // at 12000.
                if (_snapAt == long.MinValue || now - _snapAt >= SnapshotMs)
                {
                    // Clamping before the tier lookup keeps an indebted colony at tier 0 and keeps
                    // the total inside the v >= 0 validator.
                    float net = Math.Max(0f, WealthModel.Compute().NetWorth);
                    _snapTotal = net;
                    _snapTier = WealthTiers.Of(net).Index;
                    _snapAt = now;
                }
                return (_snapTotal, _snapTier);
            }
        }

        /// <summary>
        /// Consume renrimex.optics/ui.text_scale@1 when Optics is installed (not required —
        /// Optics may load after Wealth's announce). A non-finite value degrades to 1; the
        /// value is clamped to the supported range, and a read failure leaves it unchanged.
        /// </summary>
        private static void PullUiScale(IModHost host)
        {
            // Any throw leaves UiScale at its previous value.
            try
            {
                // When the query fails or Optics is absent, the scale falls back to 1, so removing
                // Optics returns the layout to normal size.
                float scale = 1f;
                float v;
                if (host.TryQuery<float>("renrimex.optics", "ui.text_scale", 1, out v))
                    scale = v;
                if (float.IsNaN(scale) || float.IsInfinity(scale)) scale = 1f;
                // Example: 4 becomes 3, 0.2 becomes 0.5, and 1.25 passes through unchanged.
                scale = Math.Max(MinScale, Math.Min(MaxScale, scale));

                // The tolerance stops float noise from rewriting UiScale and logging on every pull
                // when nothing changed.
                if (Math.Abs(scale - WealthTunables.UiScale) > 0.001f)
                {
                    WealthTunables.UiScale = scale;
                    // The new size applies the next time the panel is opened.
                    WealthMod.Log("[broker] UI scale is now " + scale.ToString("0.00")
                              + "x — panels will size to it when next opened.");
                }
            }
            catch (Exception ex)
            {
                WealthMod.Log("[broker] ui scale read skipped: " + ex.GetType().Name + " — " + ex.Message);
            }
        }
    }
}
