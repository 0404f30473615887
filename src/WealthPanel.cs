using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.UI;
using Godot;

namespace AshWealth {
    /// <summary>
    /// The wealth screen: a graph of the colony's net worth (or one wealth category) over the run,
    /// with milestone markers, a category legend and caravan controls. Toggled by the registered
    /// toolbar button or the `P` key.
    /// </summary>
    public static partial class WealthPanel {
        /// <summary>
        /// Polled in Tick through the physical key state, not through an input event.
        /// </summary>
        private const Key ToggleKey = Key.P;

        // --- responsive panel geometry ---
        // Every pixel value in the live code is scaled by S; PlotW/PlotH drive the polyline code.
        static float W, H, S, PadL, PadR, PlotTop, PlotBottomPad;
        static float PlotW, PlotH;

        static CanvasLayer _canvas;
        static Label _headline;
        static Label _seriesLabel;
        static Label _sub;
        static Label _stat;
        static Label _caravanStatus;   // live visiting-caravan summary (header)
        static Label _yMax, _yMin, _xLeft, _xRight;
        static Label _empty;

        static Control _plot;          // clipping area — the polyline lives in LOCAL coords inside it
        static Control _gfxBack;       // gridlines + area wash (drawn UNDER the series)
        static Control _gfxFront;      // milestone markers + the now dot (drawn OVER the series)
        static Line2D  _series;

        static Button  _button;
        static readonly List<Button> _legend = new List<Button>();

        static readonly Color CCharcoal  = new Color(0.07f, 0.075f, 0.09f, 0.97f);
        static readonly Color CPlotBg    = new Color(0.045f, 0.05f, 0.062f, 1f);
        static readonly Color CEdge      = new Color(0.25f, 0.27f, 0.31f, 1f);
        static readonly Color CCrimson   = new Color(0.78f, 0.15f, 0.19f, 1f);
        static readonly Color CInk       = new Color(0.9f, 0.92f, 0.96f, 1f);
        static readonly Color CInkDim    = new Color(0.66f, 0.7f, 0.76f, 1f);
        static readonly Color CGrid      = new Color(0.22f, 0.24f, 0.3f, 1f);
        static readonly Color CMilestone = new Color(0.88f, 0.74f, 0.36f, 0.8f);

        /// <summary>Scales a base font size by the panel's zoom.</summary>
        static int F(float baseSize) { return PanelLayout.Font(baseSize, S); }

        /// <summary>Which series the graph plots. Null = NET WORTH (default).</summary>
        static WealthCat? _selected;
        static bool _selDirty = true;   // header + legend need a redraw
        /// <summary>
        /// Refresh can compare this with the current sample count to skip redraws. Open resets it
        /// to -1 so the first draw always happens.
        /// </summary>
        static int  _renderedCount = -1; // last rendered sample count; -1 forces a first draw

        /// <summary>
        /// The canvas is released with QueueFree, so a stale reference may outlive it.
        /// IsInstanceValid guards against that.
        /// </summary>
        public static bool IsOpen { get { return _canvas != null && GodotObject.IsInstanceValid(_canvas); } }

        /// <summary>
        /// Remember the toolbar button so <see cref="Toggle"/> and <see cref="Tick"/> route through
        /// its <c>ButtonPressed</c> — one authoritative open/close path.
        /// </summary>
        public static void RegisterButton(Button b) { _button = b; }

        /// <summary>Poll the hotkey. Suppressed while typing in a text field.</summary>
        public static void Tick() {
            try {
                // An edge latch: a held key toggles once, and the key has to be released before it
                // toggles again.
                bool pressed = !TypingInTextField() && Input.IsPhysicalKeyPressed(ToggleKey);
                if (pressed && !_latch) { _latch = true; Toggle(); }
                else if (!pressed) _latch = false;
                // Keep the open panel live.
                if (IsOpen) Refresh();
            } catch (Exception ex) { WealthMod.Log("panel tick error: " + ex.Message); }
        }

        static bool _latch;

        public static bool TypingInTextField() {
            try {
                var vp = GameRoot.MainNode?.GetViewport();
                var owner = vp?.GuiGetFocusOwner();
                // Only LineEdit or TextEdit focus counts as typing. Any failure to read the focus
                // owner returns false, which lets the hotkey through.
                return owner is LineEdit || owner is TextEdit;
            } catch { return false; }
        }

        /// <summary>
        /// The toolbar button's toggled callback. Needs an ACTIVE MAP (Compute reads the map's
        /// entities), so a game with no colony loaded can't open an empty panel.
        /// </summary>
        public static void OnToggle(bool on) {
            // With no map no panel opens, so the button is released again.
            if (on) { if (WealthModel.HasActiveMap()) { WealthHistory.PrimeNow(); Open(); } else if (_button != null && GodotObject.IsInstanceValid(_button)) _button.ButtonPressed = false; }
            else Close();
        }

        public static void Toggle() {
            // Prefer the physical button so its toggled signal is the single source of truth.
            if (_button != null && GodotObject.IsInstanceValid(_button)) {
                // Flipping ButtonPressed raises the toggled signal, and the registered callback
                // opens or closes the panel. Calling Open here as well would create a second
                // canvas.
                _button.ButtonPressed = !_button.ButtonPressed;   // fires OnToggle → Open/Close
                return;
            }
            if (IsOpen) { Close(); return; }    // fallback only when no button is registered
            if (WealthModel.HasActiveMap()) { WealthHistory.PrimeNow(); Open(); } // same gate as OnToggle
        }

        static void Open() {
            try {
                var host = GameUI.Instance != null && GodotObject.IsInstanceValid(GameUI.Instance)
                    ? GameUI.Instance : GameRoot.MainNode;
                if (host == null) return;

                // Size to the viewport so it scales with monitor resolution + UI scaling.
                var vis = GameRoot.MainNode.GetViewport().GetVisibleRect().Size;
                // The panel takes half the width and 60% of the height, within fixed bounds. For
                // example, a 1920×1080 view gives W = 960 and H = 648 before PanelLayout adjusts
                // them.
                W = Mathf.Clamp(vis.X * 0.50f, 820f, 1500f);
                H = Mathf.Clamp(vis.Y * 0.60f, 520f, 940f);
                // The zoom follows the width against a 620 px base, held to 1.3–2.3. For example,
                // W = 960 gives 960/620 ≈ 1.55.
                S = PanelLayout.Layout(Mathf.Clamp(W / 620f, 1.3f, 2.3f));
                W = PanelLayout.Grow(W, vis.X);
                H = PanelLayout.Grow(H, vis.Y);
                PadL = 70f * S; PadR = 30f * S; PlotTop = 122f * S; PlotBottomPad = 132f * S;
                // The plot gets what is left after the padding. Small sizes with a large S could
                // make PlotH small or negative.
                PlotW = W - PadL - PadR;
                PlotH = H - PlotTop - PlotBottomPad;

                // Layer 92 draws this over lower canvas layers of the host.
                _canvas = new CanvasLayer { Layer = 92, Name = "AshWealthPanel" };
                host.AddChild(_canvas);

                var panel = new Panel { Position = new Vector2((vis.X - W) / 2f, (vis.Y - H) / 2f), Size = new Vector2(W, H) };
                var style = new StyleBoxFlat { BgColor = CCharcoal };
                style.BorderColor     = CCrimson;
                style.SetBorderWidthAll(1);
                style.BorderWidthLeft = Mathf.RoundToInt(5f * S);   // the accent rail
                style.SetCornerRadiusAll(Mathf.RoundToInt(10f * S));
                style.SetContentMarginAll(0);
                panel.AddThemeStyleboxOverride("panel", style);
                _canvas.AddChild(panel);

                // --- header (static) ---
                MakeLabel(panel, WealthI18n.L("COLONY WEALTH"), new Vector2(26f * S, 16f * S), F(14f), CInkDim);   // eyebrow

                _headline = MakeLabel(panel, "", new Vector2(24f * S, 40f * S), F(40f), CInk);            // live net worth (top-left)
                // Placed 360·S from the right edge, and sized 334·S wide, which leaves a margin of
                // 26·S.
                _caravanStatus = MakeLabel(panel, "", new Vector2(W - 360f * S, 18f * S), F(13f), new Color(0.96f, 0.82f, 0.40f, 1f)); // traders at the gate
                // Right-aligned with a bounded width so a long status line stays inside the panel.
                _caravanStatus.Size = new Vector2(334f * S, 22f * S);
                _caravanStatus.HorizontalAlignment = HorizontalAlignment.Right;
                // Names the series shown in the graph below: the total by default, or the category
                // picked from the legend.
                _seriesLabel = MakeLabel(panel, WealthI18n.L("TOTAL WEALTH"), new Vector2(W - 230f * S, 52f * S), F(22f), SeriesColor(null));
                _seriesLabel.Size = new Vector2(204f * S, 34f * S);
                _seriesLabel.HorizontalAlignment = HorizontalAlignment.Right;
                _seriesLabel.MouseFilter = Control.MouseFilterEnum.Ignore;

                var convoyBtn = new Button { Text = WealthI18n.L("⇢  Send Convoy"), Position = new Vector2(W - 420f * S, 54f * S), Size = new Vector2(176f * S, 34f * S) };
                convoyBtn.AddThemeFontSizeOverride("font_size", F(14f));
                convoyBtn.AddThemeColorOverride("font_color", new Color(0.56f, 0.87f, 0.52f, 1f));
                convoyBtn.Pressed += ConvoyPanel.Toggle;
                panel.AddChild(convoyBtn);

                _sub = MakeLabel(panel, "", new Vector2(26f * S, 96f * S), F(15f), CInkDim);

                // --- plot chrome: clipping well + border, gridlines + area wash under a live
                //     polyline, milestone markers + now-dot over it (see RebuildGraph) ---
                _plot = new Control { Position = new Vector2(PadL, PlotTop), Size = new Vector2(PlotW, PlotH) };
                panel.AddChild(_plot);
                var well = new Panel { Size = new Vector2(PlotW, PlotH) };
                var wellStyle = new StyleBoxFlat { BgColor = CPlotBg };
                wellStyle.SetCornerRadiusAll(Mathf.RoundToInt(4f * S));
                wellStyle.BorderColor = CEdge;
                wellStyle.SetBorderWidthAll(1);
                well.AddThemeStyleboxOverride("panel", wellStyle);
                _plot.AddChild(well);

                _gfxBack = new Control { Size = new Vector2(PlotW, PlotH) };
                _plot.AddChild(_gfxBack);
                // These axes are added directly to _plot after _gfxBack. Only the children of
                // _gfxBack and _gfxFront are cleared on rebuild, so the axes persist.
                AddLine(_plot, new[] { new Vector2(0, 0), new Vector2(0, PlotH) }, CEdge, 1f);           // left axis
                AddLine(_plot, new[] { new Vector2(0, PlotH), new Vector2(PlotW, PlotH) }, CEdge, 1f);   // bottom axis

                // Child order sets the draw order: well, back graphics, axes, series, then front
                // graphics.
                _series = new Line2D { Width = 3f * S, Antialiased = true, DefaultColor = SeriesColor(_selected), JointMode = Line2D.LineJointMode.Round };
                _plot.AddChild(_series);

                _gfxFront = new Control { Size = new Vector2(PlotW, PlotH) };
                _plot.AddChild(_gfxFront);

                _yMax   = MakeLabel(panel, "", new Vector2(8f * S, PlotTop - 8f * S), F(13f), CInkDim);
                _yMin   = MakeLabel(panel, "", new Vector2(8f * S, PlotTop + PlotH - 18f * S), F(13f), CInkDim);
                _xLeft  = MakeLabel(panel, "", new Vector2(PadL, PlotTop + PlotH + 6f * S), F(13f), CInkDim);
                _xRight = MakeLabel(panel, "", new Vector2(W - PadR - 110f * S, PlotTop + PlotH + 6f * S), F(13f), CInkDim);
                _xRight.Size = new Vector2(110f * S, 20f * S); _xRight.HorizontalAlignment = HorizontalAlignment.Right;

                // Centered "now net worth" readout below the x-axis.
                _stat = MakeLabel(panel, "", new Vector2(PadL, PlotTop + PlotH + 6f * S), F(13f), CInk);
                _stat.Size = new Vector2(PlotW, 20f * S); _stat.HorizontalAlignment = HorizontalAlignment.Center;

                _empty = MakeLabel(panel, WealthI18n.L("gathering wealth data…"), new Vector2(PadL + 16f * S, PlotTop + PlotH / 2f - 10f * S), F(15f), CInkDim);

                // --- legend: total + the $ categories (selects the graphed series) ---
                BuildLegend(panel);

                // --- footer: calls every visiting caravan home on demand ---
                var sendHomeBtn = new Button { Text = WealthI18n.L("⇠  Send Caravans Home"), Position = new Vector2(W - 256f * S, H - 44f * S), Size = new Vector2(230f * S, 32f * S) };
                sendHomeBtn.AddThemeFontSizeOverride("font_size", F(13f));
                sendHomeBtn.AddThemeColorOverride("font_color", new Color(0.96f, 0.82f, 0.40f, 1f));
                sendHomeBtn.TooltipText = WealthI18n.L("Send every visiting caravan on its way.\n\n" +
                    "Use this if traders are stuck in your colony and won't leave — they'll walk off the map under their " +
                    "own orders. Nothing is deleted.");
                // Every exception from the notice or from the send-home call is swallowed, so a
                // failing press does nothing visible.
                sendHomeBtn.Pressed += () => { try { WealthEvents.ShowNotice("Caravans sent home", TradeState.SendAllCaravansHome()); } catch { } };
                panel.AddChild(sendHomeBtn);

                // Open resets both flags so the new widgets get filled in right away, whatever
                // state the last session left.
                _selDirty = true; _renderedCount = -1;
                Refresh();       // force an initial plot draw
                WealthMod.Log("panel opened");
            } catch (Exception ex) {
                WealthMod.Log("panel open error: " + ex);
                // Close frees whatever part of the canvas was built, so a failed Open leaves no
                // half-built panel.
                Close();
            }
        }

        /// <summary>
        /// The legend, a four-column grid: the total first, then each $ category. Each entry is a
        /// colour swatch plus a flat button that selects the graphed series.
        /// </summary>
        static void BuildLegend(Panel panel) {
            _legend.Clear();
            // One more entry than there are categories, because entry 0 is the total.
            int entries = WealthCategories.Order.Length + 1;      // TOTAL + the $ categories
            float pad = 26f * S;
            float y   = PlotTop + PlotH + 30f * S;               // its own line, under the net-worth readout
            const int cols = 4;
            float pitchX = (W - 2f * pad) / cols, pitchY = 30f * S;
            for (int i = 0; i < entries; i++) {
                WealthCat? item = i == 0 ? (WealthCat?)null : WealthCategories.Order[i - 1];
                // Rows fill left to right. For example, i = 5 lands at x slot 1, y slot 1.
                int row = i / cols, col = i % cols;
                var p = new Vector2(pad + col * pitchX, y + row * pitchY);
                var sw = new ColorRect { Color = SeriesColor(item), Position = p + new Vector2(0, 5f * S), Size = new Vector2(14 * S, 14 * S) };
                panel.AddChild(sw);

                var btn = new Button { Position = p + new Vector2(22 * S, 0), Size = new Vector2(pitchX - 24f * S, pitchY - 6f * S), Flat = true };
                btn.AddThemeFontSizeOverride("font_size", F(14f));
                btn.AddThemeColorOverride("font_color", CInk);
                btn.Alignment = HorizontalAlignment.Left;
                // Only marks the selection dirty. The graph changes on the next Refresh, which
                // Tick calls while the panel is open. A null item selects TOTAL WEALTH.
                btn.Pressed += () => { _selected = item; _selDirty = true; };  // swap the graphed series
                panel.AddChild(btn);
                _legend.Add(btn);
            }
        }

        /// <summary>
        /// Redraw ONLY the plot region from WealthHistory points. Positions are in the plot
        /// Control's LOCAL coordinates, so this is correct under any ancestor scaling.
        /// </summary>
        static void RebuildGraph() {
            if (_series == null || !GodotObject.IsInstanceValid(_series)) return;
            _series.DefaultColor = SeriesColor(_selected);
            // The old markers, gridlines and wash go first. Without that, every redraw would stack
            // new ones on top.
            FreeChildren(_gfxBack); FreeChildren(_gfxFront);

            var samples = WealthHistory.Samples;
            int n = samples.Count;
            if (n < 1) {
                _series.ClearPoints();
                if (_empty != null) _empty.Visible = true;
                // Clears every axis readout so that no stale values from an earlier series remain
                // next to the empty message.
                _xRight.Text = _stat.Text = _xLeft.Text = _yMin.Text = _yMax.Text = "";
                return;
            }
            if (_empty != null) _empty.Visible = false;

            // Y range padded around the data; flat series get a synthetic ±1 margin so the divide is safe.
            float mn = float.MaxValue, mx = float.MinValue;
            for (int i = 0; i < n; i++) {
                float v = SeriesValue(samples[i]);
                if (v < mn) mn = v;
                if (v > mx) mx = v;
            }
            float span = mx - mn;
            // A spread within 0.2% of the peak, or at most 0.001, counts as flat. For example,
            // peak 5000 and span 8 is flat (limit 10), and the range becomes 4991–5001.
            bool flat = span <= Mathf.Max(0.001f, Math.Abs(mx) * 0.002f);
            // Otherwise 8% headroom goes on each side. For example, 100–200 plots over 92–208.
            float lo = flat ? mn - 1f : mn - span * 0.08f;
            float hi = flat ? mx + 1f : mx + span * 0.08f;
            float range = Math.Max(0.001f, hi - lo);

            double dayA = samples[0].Day;
            double dayB = samples[n - 1].Day;
            // Keeps the divide finite when all samples share one day. With n ≥ 2 on one day, every
            // x is 0.
            double daySpan = Math.Max(1e-6, dayB - dayA);
            Vector2 Pt(double day, float val) {
                float x = (float)((day - dayA) / daySpan) * PlotW;
                float y = PlotH - ((val - lo) / range) * PlotH;
                return new Vector2(x, y);
            }

            Vector2[] pts;
            // A single sample has no time span, so it is drawn as a level line across the whole
            // plot.
            if (n == 1) {
                float y = PlotH - ((SeriesValue(samples[0]) - lo) / range) * PlotH;
                pts = new[] { new Vector2(0f, y), new Vector2(PlotW, y) };
            } else {
                pts = new Vector2[n];
                for (int i = 0; i < n; i++) pts[i] = Pt(samples[i].Day, SeriesValue(samples[i]));
            }

            // Area wash: the line + its baseline closed into a polygon (rendered first = behind
            // the series via child order).
            if (pts.Length >= 2) {
                // Drops the line ends to the bottom edge, closing the area under the line into a
                // polygon.
                var poly = new Vector2[pts.Length + 2];
                poly[0] = new Vector2(pts[0].X, PlotH);
                Array.Copy(pts, 0, poly, 1, pts.Length);
                poly[poly.Length - 1] = new Vector2(pts[pts.Length - 1].X, PlotH);
                var wash = SeriesColor(_selected); wash.A = 0.14f;
                _gfxBack.AddChild(new Polygon2D { Polygon = poly, Color = wash });
            }

            for (int g = 1; g < 4; g++) {   // horizontal gridlines at 25/50/75 % + value labels
                float gy = g / 4f * PlotH;
                // Gridline values run top-down. With lo = 92 and range 116, the 25% line reads
                // 179, 50% reads 150, and 75% reads 121.
                float val = lo + (1f - g / 4f) * range;
                AddLine(_gfxBack, new[] { new Vector2(0f, gy), new Vector2(PlotW, gy) }, CGrid, 1f);
                MakeLabel(_gfxBack, $"{val:n0}", new Vector2(4f * S, gy - 17f * S), F(12f), CInkDim);
            }
            _series.Points = pts;

            // Milestone markers (total series only): a thin vertical + its label, in range.
            if (!_selected.HasValue)
            foreach (var m in WealthHistory.Milestones) {
                if (m.Day < dayA || m.Day > dayB) continue;
                float markerX = (float)((m.Day - dayA) / daySpan) * PlotW;
                AddLine(_gfxFront, new[] { new Vector2(markerX, 0f), new Vector2(markerX, PlotH) }, CMilestone, 1f);
                // The label is pulled left near the right edge so it stays within the plot.
                MakeLabel(_gfxFront, m.Name, new Vector2(Math.Min(markerX + 4f * S, PlotW - 96f * S), 4f * S), F(12f), CMilestone);
            }

            // "Now" dot at the latest point.
            var cur = pts[pts.Length - 1];
            float d = 5f * S;
            _gfxFront.AddChild(new ColorRect { Color = SeriesColor(_selected), Position = cur - new Vector2(d, d), Size = new Vector2(d * 2, d * 2) });

            // The y labels show the raw data min and max, not the padded lo and hi where they sit.
            _yMax.Text = $"{mx:n0}"; _yMin.Text = $"{mn:n0}";
            _xLeft.Text  = WealthI18n.F("day {0:0.0}", dayA);
            _xRight.Text = WealthI18n.F("day {0:0.0}", dayB);
            float now = SeriesValue(samples[n - 1]), delta = now - SeriesValue(samples[0]);
            // Compares the latest sample with the first one, not with the peak.
            string word = delta > 0f ? "▲" : (delta < 0f ? "▼" : "•");
            _stat.Text = WealthI18n.F("now {0:n0}    ·    peak {1:n0}    ·    {2} {3:n0} over {4:0.0}d",
                now, mx, word, Math.Abs(delta), dayB - dayA);
        }

        /// <summary>
        /// Keeps the open panel live: the header every call, the legend text when the selection
        /// changed, and the graph when a sample arrived or the selection changed.
        /// </summary>
        static void Refresh() {
            if (!IsOpen || _headline == null) return;
            var b = WealthHistory.HasLatest ? WealthHistory.Latest : WealthModel.Compute();
            _headline.Text = WealthI18n.F("{0:n0} cr", b.NetWorth);
            _sub.Text = WealthEvents.HasTier
                ? WealthI18n.F("Tier: {0} — {1}", WealthI18n.L(WealthEvents.CurrentTier.Name), WealthI18n.L(WealthEvents.CurrentTier.Flavor)) : "";
            _caravanStatus.Text = CaravanStatusText();
            bool selChanged = _selDirty;
            if (_selDirty) {
                _selDirty = false;
                _seriesLabel.Text = _selected.HasValue ? WealthCategories.Label(_selected.Value).ToUpperInvariant() : WealthI18n.L("TOTAL WEALTH");
                _seriesLabel.AddThemeColorOverride("font_color", SeriesColor(_selected));
                // Legend entry 0 is the total, then WealthCategories.Order, as BuildLegend laid them out.
                for (int i = 0; i < _legend.Count; i++) {
                    WealthCat? item = i == 0 ? (WealthCat?)null : WealthCategories.Order[i - 1];
                    string name = item.HasValue ? WealthCategories.Label(item.Value) : WealthI18n.L("Total");
                    float v = item.HasValue ? b.CategoryValue(item.Value) : b.NetWorth;
                    _legend[i].Text = (item == _selected ? "▸ " : "") + $"{name}  {v:n0}";
                }
            }
            int n = WealthHistory.Samples.Count;
            if (n != _renderedCount || selChanged) { _renderedCount = n; RebuildGraph(); }
        }

        /// <summary>Header status for the caravans the faction can trade with right now.</summary>
        static string CaravanStatusText() {
            if (TradeState.AnyCaravanPresent) {
                int trading = TradeState.Caravans.Count(TradeState.CanTradeWith);
                return trading <= 1 ? "⚑ Caravan visiting — click its marker to trade"
                                    : $"⚑ {trading} caravans visiting — click a marker to trade";
            }
            if (!TradeState.HasRoutes) return "No trade routes — discover a faction (M)";
            int inDays = TradeState.NextArrivalDay < 0
                ? -1 : Math.Max(0, (int)Math.Ceiling(TradeState.NextArrivalDay - TradeState.Now()));
            return inDays >= 0
                ? $"Next caravan in ~{inDays}d · {TradeState.Routes.Count} route(s)"
                : $"{TradeState.Routes.Count} route(s) known";
        }

        /// <summary>Y value of a sample for the current plot: net worth, or a wealth category when one is selected.</summary>
        static float SeriesValue(WealthHistory.Sample s) {
            if (_selected.HasValue) {
                var a = s.ByCat;
                // The category enum's int value indexes ByCat. A missing array, or one too short
                // for the category, reads as 0.
                return (a == null || (int)_selected.Value >= a.Length) ? 0f : a[(int)_selected.Value];
            }
            return s.NetWorth;   // TOTAL WEALTH
        }

        /// <summary>Colour per selected series (the total has its own; each $ category its legend hue).</summary>
        static Color SeriesColor(WealthCat? c) {
            // The Colonists and Food hues are reused for the caravan and convoy text in Open.
            if (!c.HasValue) return new Color(0.95f, 0.45f, 0.48f, 1f);   // TOTAL WEALTH (default)
            switch (c.Value) {
                case WealthCat.Colonists: return new Color(0.96f, 0.82f, 0.40f, 1f);
                case WealthCat.Credits:   return new Color(0.45f, 0.90f, 0.70f, 1f);
                case WealthCat.Weapons:   return new Color(0.94f, 0.58f, 0.36f, 1f);
                case WealthCat.Apparel:   return new Color(0.60f, 0.72f, 0.97f, 1f);
                case WealthCat.Food:      return new Color(0.56f, 0.87f, 0.52f, 1f);
                case WealthCat.Materials: return new Color(0.80f, 0.76f, 0.56f, 1f);
                case WealthCat.Furniture: return new Color(0.82f, 0.62f, 0.88f, 1f);
                case WealthCat.Buildings: return new Color(0.55f, 0.80f, 0.88f, 1f);
                default:                  return new Color(0.72f, 0.74f, 0.78f, 1f);
            }
        }

        // ---------------- small builders ---------------------------------------

        static Label MakeLabel(Node parent, string text, Vector2 pos, int size, Color col) {
            var l = new Label { Text = text, Position = pos };
            l.AddThemeFontSizeOverride("font_size", size);
            l.AddThemeColorOverride("font_color", col);
            parent.AddChild(l);
            return l;
        }
        static void AddLine(Node parent, Vector2[] pts, Color col, float width) {
            var l = new Line2D { Width = width, DefaultColor = col };
            l.Points = pts;
            parent.AddChild(l);
        }
        /// <summary>QueueFree IS deferred, but leftover children must not flash this frame or keep
        /// mouse-filtering the panel. Hide, then free.</summary>
        static void FreeChildren(Node n) {
            if (n == null || !GodotObject.IsInstanceValid(n)) return;
            foreach (var c in n.GetChildren()) {
                // QueueFree takes effect at the end of the frame, so hiding stops the old nodes
                // from showing or taking input until then.
                if (c is CanvasItem ci) ci.Visible = false;
                c.QueueFree();
            }
        }

        public static void Close() {
            try { if (_canvas != null && GodotObject.IsInstanceValid(_canvas)) _canvas.QueueFree(); } catch { }
            // Every reference is cleared even if QueueFree threw. Open then builds fresh widgets,
            // and the draw code checks for null or stale nodes.
            _canvas = null; _headline = null; _seriesLabel = null; _series = null;
            _plot = null; _gfxBack = null; _gfxFront = null; _stat = null; _empty = null;
            _legend.Clear();
        }
    }
}
