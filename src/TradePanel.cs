/*
 * Runs a single, static trade window for the caravan at camp. Open sizes a card from the viewport
 * and puts it on its own canvas layer. BuildBody then fills it with one row per item that either
 * side holds. Each row's stepper writes a signed quantity into the shared _staged dictionary:
 * positive buys from the caravan, negative sells to it. Every change reruns UpdateRow and
 * UpdateTotals, which ask TradeState.Preview for the resulting balances and enable Confirm only
 * when something is staged and Preview reports it valid. Tick and OnCaravanLeft close the window
 * when trading is no longer possible, and Close resets all static state.
 */
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.UI;
using Godot;

namespace AshWealth;

/// <summary>Trade with the caravan currently standing at your camp. Staged quantities are
/// clamped to what each side holds, and a deal can only be confirmed when both sides can
/// pay for it.</summary>
public static class TradePanel
{
    /// <summary>
    /// Counterpart for every price lookup, Preview and ExecuteDeal call. Close nulls it, and the
    /// body-building code dereferences it with !, so those paths rely on Open having set it.
    /// </summary>
    private static TradeCaravan? _caravan;
    /// <summary>
    /// One Row per visible line, so Reset can refresh every row. It is cleared whenever the body is
    /// rebuilt, so it never points at labels from a freed tree.
    /// </summary>
    private static readonly List<Row> _rows = new();

    // characterful warm scheme
    private static readonly Color CCharcoal = new(0.070f, 0.075f, 0.090f);
    private static readonly Color CPanel    = new(0.050f, 0.055f, 0.068f);
    private static readonly Color CRow      = new(0.085f, 0.092f, 0.108f);
    private static readonly Color CEdge     = new(0.25f, 0.27f, 0.31f);
    private static readonly Color CGold     = new(0.96f, 0.82f, 0.40f);
    private static readonly Color CInk      = new(0.90f, 0.92f, 0.96f);
    private static readonly Color CInkDim   = new(0.66f, 0.70f, 0.76f);
    private static readonly Color CSell     = new(0.56f, 0.87f, 0.52f); // value you're owed
    private static readonly Color CBuy      = new(0.62f, 0.74f, 0.98f); // value you owe
    private static readonly Color CBad      = new(0.92f, 0.42f, 0.45f);

    // Proportional geometry, set from the active screen size in Open(). Each clamped to
    // its own floor so a squashed screen still yields a usable panel.
    private static float W, H, S, HeaderH, FooterH;
    /// <summary>
    /// Scales a base font size by the current S, so sizes are only right after Open has set S.
    /// </summary>
    private static int F(float b) => PanelLayout.Font(b, S);
    private static CanvasLayer? _canvas;
    private static Control? _body;
    /// <summary>
    /// These labels are recreated on every rebuild. UpdateTotals treats a null _yourCr as "no
    /// totals to show", which is the state of the no-caravan view.
    /// </summary>
    private static Label? _sub, _yourCr, _carCr, _yourAfter, _carAfter, _dealNote;
    private static Button? _confirm;
    /// <summary>
    /// Signed staged quantity per item: 5 means buy five from the caravan, -3 means sell three to
    /// it. Zero entries are always removed, so a non-zero Count means a deal is staged.
    /// </summary>
    private static readonly Dictionary<ItemDec, int> _staged = new();
    // Value-column fraction windows for the row's absolute layout.
    private const float AName = 0.020f, AYou = 0.30f, AStep = 0.38f, AThem = 0.76f, APrice = 0.83f, ALine = 0.905f;

    /// <summary>
    /// Buy and sell prices depend on the caravan's faction; a null caravan passes a null faction
    /// through.
    /// </summary>
    private static int BP(ItemDec dec) => TradeState.BuyPrice(_caravan?.Faction, dec);
    private static int SP(ItemDec dec) => TradeState.SellPrice(_caravan?.Faction, dec);

    /// <summary>
    /// Checks both the reference and Godot's validity, because a freed node can still be referenced
    /// here.
    /// </summary>
    public static bool IsOpen => _canvas != null && GodotObject.IsInstanceValid(_canvas);

    /// <summary>Per-frame watcher: close once the caravan can no longer be traded with.</summary>
    public static void Tick()
    {
        // Runs every frame; any exception is logged and swallowed so it does not propagate to the
        // per-frame caller.
        try
        {
            if (!IsOpen) return;
            if (!TradeState.CanTradeWith(_caravan)) { Close(); return; }
        }
        catch (System.Exception ex) { WealthMod.Log("trade tick error: " + ex.Message); }
    }

    public static void Open(TradeCaravan car)
    {
        try
        {
            // Refuses a null or untradeable caravan, and closes any open window first so only one
            // canvas exists at a time.
            if (car == null || !TradeState.CanTradeWith(car)) return;
            if (IsOpen) Close();
            _caravan = car;
            // Without an active map nothing is built, so the window stays closed.
            if (!WealthModel.HasActiveMap()) return;
            // Parents the canvas under the game UI when that node is valid, otherwise under the
            // main node.
            Node? root = (GameUI.Instance != null && GodotObject.IsInstanceValid(GameUI.Instance))
                ? GameUI.Instance : GameRoot.MainNode;
            if (root is null) return;
            var vp = GameRoot.MainNode.GetViewport().GetVisibleRect().Size;
            // Card sized from the active screen (no hardcoded design size): a share of the
            // viewport clamped to floors that keep a small screen usable.
            W = Mathf.Clamp(vp.X * 0.62f, 900f, 1700f);
            // Example for a 1920×1080 viewport: W = clamp(1190.4, 900, 1700) = 1190.4 and H =
            // clamp(777.6, 560, 1000) = 777.6. The scale ratio 1190.4/720 ≈ 1.65 lies inside
            // 1.2–2.2 and goes to PanelLayout.Layout unchanged.
            H = Mathf.Clamp(vp.Y * 0.72f, 560f, 1000f);
            S = PanelLayout.Layout(Mathf.Clamp(W / 720f, 1.2f, 2.2f));
            // Grow runs after S is computed, so S reflects the width before growing.
            W = PanelLayout.Grow(W, vp.X); H = PanelLayout.Grow(H, vp.Y);
            // Header and footer heights scale with S and bound the scrolling list that BuildBody
            // places between them.
            HeaderH = 128f * S; FooterH = 92f * S;

            _canvas = new CanvasLayer { Layer = 94, Name = "AshTradePanel" };
            root.AddChild(_canvas);
            // Centres the card in the viewport.
            var panel = new Panel { Position = new Vector2((vp.X - W) / 2f, (vp.Y - H) / 2f), Size = new Vector2(W, H) };
            var style = new StyleBoxFlat { BgColor = CCharcoal };
            // Thin gold border all round, with a thicker left edge that scales with S.
            style.BorderColor = CGold; style.SetBorderWidthAll(1); style.BorderWidthLeft = Mathf.RoundToInt(5 * S);
            style.SetCornerRadiusAll(Mathf.RoundToInt(10 * S));
            panel.AddThemeStyleboxOverride("panel", style);
            _canvas.AddChild(panel);

            var close = new Button { Text = "✕", Position = new Vector2(W - 52f * S, 16f * S), Size = new Vector2(34f * S, 34f * S), Flat = true };
            close.AddThemeFontSizeOverride("font_size", F(20)); close.AddThemeColorOverride("font_color", CInkDim);
            close.Pressed += Close;
            panel.AddChild(close);

            // A separate full-size Control that ignores the mouse, so BuildBody can wipe and
            // rebuild content without touching the frame or the close button.
            _body = new Control { Size = new Vector2(W, H), MouseFilter = Control.MouseFilterEnum.Ignore };
            panel.AddChild(_body);
            BuildBody();
            WealthMod.Log("trade panel opened");
        }
        catch (System.Exception ex) { WealthMod.Log("trade open error: " + ex); Close(); }
    }

    private static void BuildBody()
    {
        if (_body == null || !GodotObject.IsInstanceValid(_body)) return;
        // Staged quantities are dropped on every rebuild, including after a confirmed deal.
        _staged.Clear();
        _rows.Clear();
        // QueueFree only deletes at the end of the frame, so old children are hidden first to keep
        // them from drawing over the new content in the meantime.
        foreach (var ch in _body.GetChildren()) { if (ch is CanvasItem ci) ci.Visible = false; ch.QueueFree(); }
        _dealNote = _carAfter = _yourAfter = _carCr = _yourCr = _sub = null;
        _confirm = null;

        MakeLabel(_body, WealthI18n.L("TRADE"), new Vector2(26 * S, 14 * S), F(14), CInkDim);
        // For an untradeable caravan this shows the explanation instead of rows. No footer or
        // totals are built, so _yourCr stays null and UpdateTotals does nothing.
        if (!TradeState.CanTradeWith(_caravan)) { BuildNoCaravan(); return; }
        var car = _caravan!;
        string wants = CaravanCatalog.WantsLabel(car.Faction);
        // The wants suffix is omitted entirely when the faction has no wants label.
        string wantsPart = string.IsNullOrEmpty(wants) ? "" : WealthI18n.F(" · wants {0}", wants);
        _sub = MakeLabel(_body, WealthI18n.F("{0} · {1} · standing: {2} ({3}){4}",
                TradeCaravan.FactionLabel(car.Faction), TradeCaravan.SpecialtyLabel(car.Specialty),
                FactionRep.TierName(FactionRep.Get(car.Faction)), FactionRep.Get(car.Faction), wantsPart),
            new Vector2(26 * S, 40 * S), F(17), CGold);
        // Fixed width and clipping keep a long subtitle inside the card.
        _sub.CustomMinimumSize = new Vector2(W - 52f * S, 0); _sub.Size = new Vector2(W - 52f * S, 26f * S); _sub.ClipText = true;
        _yourCr = MakeLabel(_body, "", new Vector2(26 * S, 74 * S), F(15), CInk);
        _carCr = MakeLabel(_body, "", new Vector2(W * 0.5f, 74 * S), F(15), CInk);

        // Absolute value columns measured against the LIST width, so a row matches the
        // headers at any window size. Buy-side lives left of the stepper, sell-side right.
        float lx = 24 * S, listW = W - 48 * S;
        MakeColHeaders(lx, listW);

        // ToDictionary needs each item to appear at most once in the sell inventory.
        var yours = TradeState.SellInventory().ToDictionary(t => t.Dec, t => t.Qty);
        // One row per commodity either side carries, largest caravan stock first, then by value.
        var stock = car.StockItems().ToDictionary(t => t.dec, t => t.units);
        // Example: the caravan carries 20 grain and 5 ore, and you alone hold 3 tools. The order
        // is grain, ore, then tools (caravan stock 0). Items with equal stock are ordered by
        // value, highest first.
        var rows = yours.Keys.Union(stock.Keys).OrderByDescending(d => stock.GetValueOrDefault(d)).ThenByDescending(d => WealthValue.ValueOf(d)).ToList();

        float listY = HeaderH, listBottom = H - FooterH;
        var scroll = new ScrollContainer { Position = new Vector2(lx, listY), Size = new Vector2(listW, listBottom - listY) };
        scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        // Background panel covering the same rectangle as the scroll area. It is added first so
        // the scroll container draws on top of it.
        var rowsPanel = new Panel
        {
            Position = scroll.Position,
            Size = scroll.Size,
        };
        var rowPanelStyle = new StyleBoxFlat { BgColor = CPanel };
        rowPanelStyle.SetCornerRadiusAll(Mathf.RoundToInt(4 * S));
        rowPanelStyle.BorderColor = CEdge;
        rowPanelStyle.SetBorderWidthAll(1);
        rowsPanel.AddThemeStyleboxOverride("panel", rowPanelStyle);
        _body.AddChild(rowsPanel);
        _body.AddChild(scroll);
        float rowH = 42f * S;
        // Rows are narrower than the list by 18·S so the vertical scrollbar does not cover the
        // deal column.
        float rowW = listW - 18f * S; // leave scrollbar room
        // Inner height is the larger of the visible list height and rows × rowH, so scrolling only
        // appears when rows overflow.
        var inner = new Control { CustomMinimumSize = new Vector2(rowW, System.Math.Max(listBottom - listY, rows.Count * rowH)) };
        scroll.AddChild(inner);
        for (int i = 0; i < rows.Count; i++)
            AddRow(inner, rows[i], yours.GetValueOrDefault(rows[i]), stock.GetValueOrDefault(rows[i]), i * rowH, rowW, rowH, i);

        // The footer must exist before UpdateTotals, which writes into its labels.
        BuildFooter();
        UpdateTotals();
    }

    /// <summary>Shown only when no caravan is here — explains when one will come, instead
    /// of an empty, silent panel.</summary>
    private static void BuildNoCaravan()
    {
        // The heading distinguishes having no routes from having routes but no caravan present.
        string head = TradeState.HasRoutes ? WealthI18n.L("No caravan visiting") : WealthI18n.L("No trade routes yet");
        string sub = !TradeState.HasRoutes
            ? WealthI18n.L("Discover a faction on the world map (press M) to open a trade route.\nThat faction will then send caravans you can trade with.")
            : WealthI18n.F("{0} trade route(s) known.\nNext caravan expected in about {1} day(s).",
                TradeState.Routes.Count, NextInDays());
        var h = MakeLabel(_body!, head, new Vector2(0, H * 0.34f), F(24), CGold);
        h.Size = new Vector2(W, 40f * S); h.HorizontalAlignment = HorizontalAlignment.Center;
        var sl = CaravanDialogue.MakeWrapLabel(_body, sub, new Vector2(W * 0.15f, H * 0.34f + 52f * S), W * 0.7f, 140f * S, F(16), CInkDim);
        sl.HorizontalAlignment = HorizontalAlignment.Center;
    }

    private static int NextInDays()
    {
        // A negative arrival day is treated as nothing scheduled and shown as 0.
        if (TradeState.NextArrivalDay < 0) return 0;
        // Rounds up to whole days: arrival 12.3 with now 10.0 gives ceil(2.3) = 3. A past arrival
        // clamps to 0.
        return System.Math.Max(0, (int)System.Math.Ceiling(TradeState.NextArrivalDay - TradeState.Now()));
    }

    /// <summary>Column headers aligned to the row value-window fractions (buy left of the
    /// stepper, sell right), measured against the LIST width.</summary>
    private static void MakeColHeaders(float lx, float listW)
    {
        // Places each header at the same column fraction the rows use, measured across the list
        // width.
        void Hdr(string t, float ax, float w, HorizontalAlignment a)
        {
            var l = new Label { Text = t, Position = new Vector2(lx + ax * listW, HeaderH - 26 * S), Size = new Vector2(w * listW, 18 * S), HorizontalAlignment = a, VerticalAlignment = VerticalAlignment.Center };
            l.AddThemeFontSizeOverride("font_size", F(12)); l.AddThemeColorOverride("font_color", CInkDim);
            _body!.AddChild(l);
        }
        Hdr(WealthI18n.L("Item"), AName, 0.28f, HorizontalAlignment.Left);
        Hdr(WealthI18n.L("You"), AYou, 0.08f, HorizontalAlignment.Center);
        // Passing AStep as the width makes this header span from 0.38 to 0.76, ending where the
        // Caravan column starts.
        Hdr(WealthI18n.L("◄ buy   (1 · 10 · all)      sell ►"), AStep, AStep, HorizontalAlignment.Center);
        Hdr(WealthI18n.L("Caravan"), AThem, 0.07f, HorizontalAlignment.Center);
        Hdr("@ b/s", APrice, 0.075f, HorizontalAlignment.Center);
        Hdr(WealthI18n.L("Deal"), ALine, 0.095f, HorizontalAlignment.Center);
    }

    private static void AddRow(Control inner, ItemDec dec, int yours, int stock, float y, float w, float rowH, int rowIdx)
    {
        // Alternates band opacity between even and odd rows for readability.
        var band = new ColorRect { Position = new Vector2(0, y), Size = new Vector2(w, rowH - 3 * S), Color = new Color(1f, 1f, 1f, rowIdx % 2 == 0 ? 0.020f : 0.05f), MouseFilter = Control.MouseFilterEnum.Ignore };
        inner.AddChild(band);
        // Holdings are captured at build time; Stage clamps against these snapshots until the next
        // rebuild.
        var r = new Row { Dec = dec, Yours = yours, Stock = stock };
        // All columns are ABSOLUTE positions: the stepper and value columns are fractions
        // of the LIST width, so every row lines up with the headers.
        // Item icon at the far left.
        float left = 8 * S, icon = rowH - 16 * S;
        if (dec.Icon != null)
        {
            // Clips the icon to a square inset from the row height.
            var clip = new Control { Position = new Vector2(left, y + (rowH - icon) / 2f), Size = new Vector2(icon, icon), ClipContents = true, MouseFilter = Control.MouseFilterEnum.Ignore };
            inner.AddChild(clip);
            var tex = new TextureRect { Texture = dec.Icon, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, MouseFilter = Control.MouseFilterEnum.Ignore };
            clip.AddChild(tex);
            tex.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect, Control.LayoutPresetMode.Minsize, 0);
        }
        float name = left + icon + 8 * S;
        // The name fills the space up to the You column minus padding and is clipped.
        AbsLabel(inner, dec.Label ?? dec.DecName, name, y, AYou * w - name - 6 * S, rowH, F(13), CInk, HorizontalAlignment.Left, true);
        AbsLabel(inner, $"{yours:n0}", AYou * w, y, 0.08f * w, rowH, F(13), CInkDim, HorizontalAlignment.Center);
        // Stepper widths sum to 2m + 2hb + 2bw + cw + 6g = 238·S; at S ≈ 1.65 that is about 393
        // px.
        float bw = 22 * S, hb = 28 * S, m = 36 * S, cw = 54 * S, g = 2 * S;
        float bH = rowH - 13 * S, by = y + 6 * S, qx = AStep * w;
        // Left-hand buttons stage positive quantities (buy); the right-hand ones stage negative
        // (sell).
        AbsBtn(inner, "‹‹‹", qx, by, m, bH, () => StageMax(r, true)); qx += m + g;
        AbsBtn(inner, "‹‹", qx, by, hb, bH, () => Stage(r, 10)); qx += hb + g;
        AbsBtn(inner, "‹", qx, by, bw, bH, () => Stage(r, 1)); qx += bw + g;
        // The staged-quantity label sits between the buy and sell buttons, and UpdateRow rewrites
        // it.
        r.Staged = AbsLabel(inner, "—", qx, y, cw, rowH, F(13), CInkDim, HorizontalAlignment.Center); qx += cw + g;
        AbsBtn(inner, "›", qx, by, bw, bH, () => Stage(r, -1)); qx += bw + g;
        AbsBtn(inner, "››", qx, by, hb, bH, () => Stage(r, -10)); qx += hb + g;
        AbsBtn(inner, "›››", qx, by, m, bH, () => StageMax(r, false));
        AbsLabel(inner, $"{stock:n0}", AThem * w, y, 0.07f * w, rowH, F(13), CInkDim, HorizontalAlignment.Center);
        // Items the faction demands above its base rate get a star and the sell colour on their
        // price.
        bool hot = _caravan != null && CaravanCatalog.SellDemand(_caravan.Faction, dec) > 1f;
        AbsLabel(inner, (hot ? "★ " : "") + $"{BP(dec):n0}/{SP(dec):n0}", APrice * w, y, 0.075f * w, rowH, F(11), hot ? CSell : CInkDim, HorizontalAlignment.Center);
        // The per-row credit change is filled in by UpdateRow.
        r.Line = AbsLabel(inner, "", ALine * w, y, 0.09f * w, rowH, F(12), CInkDim, HorizontalAlignment.Center);
        _rows.Add(r);
    }

    /// <summary>Absolutely-placed label parented to the rows Control so it scrolls with
    /// the list.</summary>
    private static Label AbsLabel(Control parent, string text, float x, float y, float w, float h, int size, Color col, HorizontalAlignment align, bool clip = false)
    {
        // Ignores the mouse so labels never block the stepper buttons beneath or beside them.
        var l = new Label { Text = text, Position = new Vector2(x, y), Size = new Vector2(w, h), HorizontalAlignment = align, VerticalAlignment = VerticalAlignment.Center, ClipText = clip, MouseFilter = Control.MouseFilterEnum.Ignore };
        l.AddThemeFontSizeOverride("font_size", size); l.AddThemeColorOverride("font_color", col);
        parent.AddChild(l);
        return l;
    }

    private static void AbsBtn(Control parent, string text, float x, float y, float w, float h, System.Action onClick)
    {
        var b = new Button { Text = text, Position = new Vector2(x, y), Size = new Vector2(w, h), Flat = true };
        b.AddThemeFontSizeOverride("font_size", F(15)); b.AddThemeColorOverride("font_color", CInkDim);
        // The handler closes over its own Row, so each button acts on that row only.
        b.Pressed += onClick;
        parent.AddChild(b);
    }

    private static void Stage(Row r, int delta)
    {
        // A missing entry reads as 0.
        _staged.TryGetValue(r.Dec, out int cur);
        // Clamp: < 0 means the caravan buys from you (bounded by what you hold to sell),
        // > 0 is bounded by its stock. Clamping (not dropping) lets the stepper slide
        // through "all" on either side.
        int next = System.Math.Clamp(cur + delta, -r.Yours, r.Stock);
        // Example: Yours 4, Stock 12, current -2, delta -10 gives clamp(-12, -4, 12) = -4, i.e.
        // sell everything you hold.
        if (next == 0) _staged.Remove(r.Dec); else _staged[r.Dec] = next;
        UpdateRow(r);
        UpdateTotals();
    }

    /// <summary>Snap the row to the largest quantity the paying side can afford from its
    /// balance after the rest of the deal — your credits for a buy, the caravan's funds
    /// for a sell.</summary>
    private static void StageMax(Row r, bool buy)
    {
        // Removes this row before previewing, so the affordable amount is computed from the
        // balance after the rest of the deal.
        _staged.Remove(r.Dec);
        var (yourAfter, carAfter, _) = TradeState.Preview(_caravan!, _staged);
        int target;
        if (buy)
        {
            // A floor of 1 avoids dividing by zero for items priced at 0.
            int price = System.Math.Max(1, BP(r.Dec));
            // Example: 500 credits left after the rest of the deal, price 30, stock 12 gives
            // min(12, 16) = 12. With 200 credits left it gives 6. A negative balance counts as 0.
            target = System.Math.Min(r.Stock, System.Math.Max(0, yourAfter) / price);
        }
        else
        {
            int price = System.Math.Max(1, SP(r.Dec));
            // The sell amount is stored negative and bounded by what you hold and by the caravan's
            // remaining funds.
            target = -System.Math.Min(r.Yours, System.Math.Max(0, carAfter) / price);
        }
        // A zero target leaves the row unstaged, so pressing max when nothing is affordable clears
        // the row.
        if (target != 0) _staged[r.Dec] = target;
        UpdateRow(r);
        UpdateTotals();
    }

    private static void UpdateRow(Row r)
    {
        _staged.TryGetValue(r.Dec, out int cur);
        // Example: 5 at buy price 30 shows "Buy 5" and -150; -3 at sell price 20 shows "Sell 3"
        // and +60.
        r.Staged.Text = cur > 0 ? WealthI18n.F("Buy {0}", cur) : cur < 0 ? WealthI18n.F("Sell {0}", -cur) : "—";
        r.Staged.AddThemeColorOverride("font_color", cur > 0 ? CBuy : cur < 0 ? CSell : CInkDim);
        if (cur == 0) { r.Line.Text = ""; return; }
        if (cur > 0) { r.Line.Text = $"-{cur * BP(r.Dec):n0}"; r.Line.AddThemeColorOverride("font_color", CBuy); }
        else { r.Line.Text = $"+{-cur * SP(r.Dec):n0}"; r.Line.AddThemeColorOverride("font_color", CSell); }
    }

    private static void BuildFooter()
    {
        // The footer sits inside the band reserved by FooterH below the list.
        float fy = H - FooterH + 10 * S;
        _yourAfter = MakeLabel(_body!, "", new Vector2(26 * S, fy), F(15), CInk);
        _carAfter = MakeLabel(_body!, "", new Vector2(26 * S, fy + 25 * S), F(14), CInkDim);
        _dealNote = MakeLabel(_body!, "", new Vector2(26 * S, fy + 50 * S), F(14), CInkDim);
        _dealNote.Size = new Vector2(W * 0.5f, 24 * S);

        _confirm = new Button { Text = WealthI18n.L("Confirm Deal"), Position = new Vector2(W - 288 * S, fy + 8 * S), Size = new Vector2(150 * S, 42 * S) };
        _confirm.AddThemeFontSizeOverride("font_size", F(14)); _confirm.AddThemeColorOverride("font_color", CGold);
        _confirm.Pressed += DoConfirm;
        _body!.AddChild(_confirm);

        var reset = new Button { Text = WealthI18n.L("Reset"), Position = new Vector2(W - 126 * S, fy + 8 * S), Size = new Vector2(98 * S, 42 * S) };
        reset.AddThemeFontSizeOverride("font_size", F(13)); reset.AddThemeColorOverride("font_color", CInkDim);
        // Reset empties the staged deal and refreshes every row from _rows, without rebuilding the
        // UI.
        reset.Pressed += () => { _staged.Clear(); foreach (var q in _rows) UpdateRow(q); UpdateTotals(); };
        _body.AddChild(reset);
    }

    private static void UpdateTotals()
    {
        if (_yourCr == null) return;
        // Preview returns both balances after the staged deal plus a validity flag; the colours
        // and Confirm state follow from these.
        var (yA, cA, ok) = TradeState.Preview(_caravan!, _staged);
        int myCr = TradeState.Credits, theirCr = _caravan?.Credits ?? 0;
        _yourCr.Text = WealthI18n.F("Your credits: {0:n0}", myCr);
        _carCr!.Text = WealthI18n.F("Caravan funds: {0:n0}", theirCr);
        _yourAfter!.Text = WealthI18n.F("You: {0:n0}  →  {1:n0} cr", myCr, yA);
        _yourAfter.AddThemeColorOverride("font_color", yA >= 0 ? CInk : CBad);
        _carAfter!.Text = WealthI18n.F("Caravan: {0:n0}  →  {1:n0} cr", theirCr, cA);
        _carAfter.AddThemeColorOverride("font_color", cA >= 0 ? CInkDim : CBad);
        bool any = _staged.Count != 0;
        // Message priority: nothing staged, deal ready, caravan short of funds, you short of
        // credits, then a generic invalid note.
        _dealNote!.Text = !any ? WealthI18n.L("Adjust quantities to stage a deal.") : ok ? WealthI18n.L("Deal ready.") : cA < 0 ? WealthI18n.L("Caravan can't afford that.") : yA < 0 ? WealthI18n.L("You can't afford that.") : WealthI18n.L("Invalid quantities.");
        _dealNote.AddThemeColorOverride("font_color", !any ? CInkDim : ok ? CSell : CBad);
        // Confirm is usable only with a non-empty, valid deal.
        _confirm!.Disabled = !any || !ok;
        _confirm.AddThemeColorOverride("font_color", !any || !ok ? CInkDim : CGold);
    }

    private static void DoConfirm()
    {
        // On success the body is rebuilt from fresh inventories and staging is cleared. On failure
        // the staged deal is kept and only the totals are refreshed.
        if (TradeState.ExecuteDeal(_caravan!, _staged))
            BuildBody(); // refresh quantities + totals, panel stays open
        else
            UpdateTotals();
    }

    private static Label MakeLabel(Node parent, string text, Vector2 pos, int size, Color col)
    {
        // Size is left to the caller; the label otherwise sizes to its text.
        var l = new Label { Text = text, Position = pos };
        l.AddThemeFontSizeOverride("font_size", size); l.AddThemeColorOverride("font_color", col);
        parent.AddChild(l);
        return l;
    }

    /// <summary>
    /// Closes only when the departing caravan is the one being traded with.
    /// </summary>
    public static void OnCaravanLeft(TradeCaravan c) { if (c != null && _caravan == c) Close(); }

    public static void Close()
    {
        // Freeing errors are swallowed, so the static state below is reset regardless.
        try { if (_canvas != null && GodotObject.IsInstanceValid(_canvas)) _canvas.QueueFree(); } catch { }
        _canvas = null; _body = null; _confirm = null; _caravan = null;
        _rows.Clear(); _staged.Clear();
        // Notifies the dialogue side that trading ended, swallowing any error.
        try { CaravanDialogue.OnTradeClosed(); } catch { }
    }

    /// <summary>
    /// Per-row snapshot of holdings plus the two labels that change as the deal is staged.
    /// </summary>
    private sealed class Row
    {
        public ItemDec Dec = null!;
        public int Yours, Stock;
        public Label Staged = null!, Line = null!;
    }
}
