// Colony-wealth tier monitoring + an on-screen banner when a NEW tier is first reached.
using Ascent.Engine;
using Godot;
using System;

namespace AshWealth
{
    /// <summary>
    /// Polls a wealth metric no more than once per 1.5 s of real time, maps it to a tier, and shows
    /// a timed on-screen banner when the colony rises above the highest tier seen so far. Its state
    /// is shared through static fields that WealthHistory.ResetForColony clears for each new world.
    /// </summary>
    public static class WealthEvents
    {
        /// <summary>Metric the tiers are read from — defaults to colony net worth.</summary>
        public static Func<float> Metric = delegate { return WealthHistory.HasLatest ? WealthHistory.Latest.NetWorth : 0f; };

        /// <summary>
        /// Stays at -1 until the first reading sets it. After that it only goes up, so a colony
        /// that drops a tier and climbs back gets no second banner.
        /// </summary>
        private static int _highestAnnounced = -1;   // announce on CROSSING, not on the first reading
        public static WealthTiers.Tier CurrentTier = WealthTiers.All[0];

        /// <summary>
        /// The banner expiry is checked before the poll throttle, so a banner is cleared on time
        /// even on ticks that skip the tier check.
        /// </summary>
        public static void Tick()
        {
            ulong now = Godot.Time.GetTicksMsec();
            if (_banner != null && now >= _bannerUntilMs) ClearBanner();
            // The next check time is set before the map and metric checks. For example, a check at
            // 10000 ms means the next one is due at 11500 ms, even if this one returns early.
            if (now < _nextCheckMs) return; _nextCheckMs = now + CheckEveryMs;
            // CurrentTier keeps its last value here; only HasTier tells readers it is stale.
            if (!WealthModel.HasActiveMap()) { HasTier = false; return; }   // no wealth readout on empty space / the start menu
            // A throwing metric just skips this check. The next try comes one interval later.
            float worth; try { worth = Metric(); } catch { return; }
            CurrentTier = WealthTiers.Of(worth);
            HasTier = true;
            if (!_baselineSet) { _baselineSet = true; _highestAnnounced = CurrentTier.Index; return; }   // first reading = baseline (no fanfare)
            // Only the tier actually reached is announced. Going from 1 straight to 3 shows one
            // banner, for tier 3.
            if (CurrentTier.Index > _highestAnnounced)
            {
                _highestAnnounced = CurrentTier.Index;
                Announce(CurrentTier);
            }
        }

        private static void Announce(WealthTiers.Tier t)
        {
            WealthMod.Log("THRESHOLD reached tier " + t.Index + " \"" + t.Name + "\" — " + t.Flavor);
            // Tier 0 is logged but gets no banner.
            if (t.Index == 0) { return; }
            ShowBanner(WealthI18n.F("Your colony is now {0}", WealthI18n.L(t.Name)), WealthI18n.L(t.Flavor));
        }

        /// <summary>Called when a new game/world begins so a fresh colony starts at the bottom tier.</summary>
        public static void ResetForNewGame() { _highestAnnounced = -1; _baselineSet = false; _nextCheckMs = 0; }   // re-baseline the fresh colony

        /// <summary>General notice banner.</summary>
        public static void ShowNotice(string title, string sub)
        {
            ShowBanner(title, sub);
        }

        // ---------- the banner ----------

        private static CanvasLayer _banner;
        private const ulong CheckEveryMs = 1500;   // every 1.5 s — cheap poll
        private const ulong BannerMs = 6000;       // show for 6 s
        private static bool _baselineSet = false;
        private static ulong _nextCheckMs = 0;
        private static ulong _bannerUntilMs = 0;

        /// <summary>
        /// Any banner already showing is removed first, so only one is ever on screen.
        /// </summary>
        private static void ShowBanner(string title, string flavor)
        {
            try
            {
                ClearBanner();
                var rootNode = GameRoot.MainNode;
                if (rootNode == null) return;
                // The viewport width centres the panel. At 1920 px wide and a scale of 1, w is 460
                // and x is 730.
                var size = rootNode.GetViewport().GetVisibleRect().Size;
                _banner = new CanvasLayer { Layer = 95, Name = "AshWealthBanner" };
                rootNode.AddChild(_banner);
                // The scale is read when the banner is built, so a later scale change leaves an
                // open banner unchanged.
                float u = WealthTunables.UiScale;
                float w = 460 * u, h = 74 * u;
                var panel = new Panel { Position = new Vector2((size.X - w) / 2, 64), Size = new Vector2(w, h) };
                var sb = new StyleBoxFlat { BgColor = new Color(0.07f, 0.075f, 0.09f, 0.96f) };
                sb.BorderColor = new Color(0.78f, 0.15f, 0.19f, 1f); sb.SetBorderWidthAll(1); sb.BorderWidthLeft = 5; sb.SetCornerRadiusAll(8); sb.SetContentMarginAll(12);
                panel.AddThemeStyleboxOverride("panel", sb);
                _banner.AddChild(panel);
                var t = new Label { Text = title, Position = new Vector2(16 * u, 12 * u) };
                t.AddThemeFontSizeOverride("font_size", 18); t.AddThemeColorOverride("font_color", new Color(0.93f, 0.55f, 0.58f, 1f));
                panel.AddChild(t);
                var f = new Label { Text = flavor, Position = new Vector2(16 * u, 42 * u) };
                f.AddThemeFontSizeOverride("font_size", 13); f.AddThemeColorOverride("font_color", new Color(0.86f, 0.88f, 0.92f, 0.85f));
                panel.AddChild(f);
                _bannerUntilMs = Godot.Time.GetTicksMsec() + BannerMs;
            }
            catch (Exception e) { WealthMod.Log("banner error: " + e.Message); ClearBanner(); }
        }

        private static void ClearBanner()
        {
            // QueueFree defers deletion. The validity check skips a node that has already been
            // freed.
            try { if (_banner != null && GodotObject.IsInstanceValid(_banner)) _banner.QueueFree(); } catch { }
            _banner = null;
        }

        /// <summary>
        /// True only while the latest poll found an active map and the metric read succeeded.
        /// </summary>
        public static bool HasTier;
    }
}
