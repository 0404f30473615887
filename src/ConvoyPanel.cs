/*
 * Builds a centered window for sending a trade convoy along a known route. Open sizes the panel
 * from the viewport and the UI scale, then Rebuild fills its body with a route picker, a
 * scrollable row for each sellable item, and a footer. Player choices live in two static fields:
 * the route index and the staged item counts. Stage and StageAll change the counts, then call
 * UpdateRows and UpdateEstimate to refresh labels and the Dispatch button in place. Route changes
 * and a successful dispatch rerun Rebuild. Close drops every reference, so a later Open starts
 * fresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.UI;
using Godot;

namespace AshWealth;

/// <summary>The "send a convoy" window: a destination picker (routes you know),
/// a sell-list with stage controls, an estimate of the credits you'd get back through the convoy,
/// and a Dispatch button.</summary>
public static class ConvoyPanel
{
    /// <summary>
    /// W and H are first clamped to a share of the viewport, then grown by PanelLayout.Grow. For a
    /// 1920-wide viewport, W starts at 960, half the width, which falls inside 760..1300.
    /// </summary>
    static float W, H;   // panel size, from the viewport and grown by the UI scale setting
    /// <summary>
    /// Set from the width before it grows: 960 / 640 gives 1.5, which is inside 1.2..2.1, and that
    /// is then multiplied by the UI scale. Every position and size below is a design value times S.
    /// </summary>
    static float S;      // layout scale

    /// <summary>Design font pixels → scaled.</summary>
    static int F(float b) => PanelLayout.Font(b, S);
    static CanvasLayer? _canvas;
    static Control? _body;
    static Label? _routeLabel, _estimate;
    static Button? _dispatch;

    static readonly Color CCharcoal = new Color(0.070f, 0.075f, 0.09f);
    static readonly Color CPanel = new Color(0.050f, 0.055f, 0.068f);
    static readonly Color CEdge = new Color(0.25f, 0.27f, 0.31f);
    static readonly Color CGold = new Color(0.96f, 0.82f, 0.40f);
    static readonly Color CInk = new Color(0.90f, 0.92f, 0.96f);
    static readonly Color CInkDim = new Color(0.66f, 0.70f, 0.76f);
    static readonly Color CSend = new Color(0.56f, 0.87f, 0.52f);

    /// <summary>
    /// Maps each item to the count the player has staged. An item is present only while its count
    /// is above zero, so Count == 0 means nothing is selected.
    /// </summary>
    static readonly Dictionary<ItemDec, int> _staged = new Dictionary<ItemDec, int>();
    /// <summary>
    /// Holds one entry per row built by AddRow, keeping its count label so UpdateRows can refresh
    /// the text without a rebuild.
    /// </summary>
    static readonly List<(ItemDec dec, int have, Label countLbl)> _rows = new List<(ItemDec, int, Label)>();
    /// <summary>
    /// Index into TradeState.Routes. CurRoute clamps it, so a shorter route list still yields a
    /// route that exists.
    /// </summary>
    static int _routeIdx;

    /// <summary>
    /// The static reference can outlive the node, so the node's validity is checked, not just
    /// whether the field is non-null.
    /// </summary>
    public static bool IsOpen => _canvas != null && GodotObject.IsInstanceValid(_canvas);

    static List<TradeState.Route> Routes => TradeState.Routes;
    static TradeState.Route? CurRoute => Routes.Count == 0 ? null : Routes[Math.Clamp(_routeIdx, 0, Routes.Count - 1)];

    public static void Toggle() { if (IsOpen) Close(); else Open(); }

    public static void Open()
    {
        // Any failure while building is logged, and Close tears down whatever was already added.
        try
        {
            // Nothing opens without an active map. A panel that is already open is closed first,
            // so only one canvas exists.
            if (!WealthModel.HasActiveMap()) return;
            if (IsOpen) Close();
            // Prefers the game UI node as parent and falls back to the main node when the UI node
            // is missing or freed.
            Node? root = GameUI.Instance != null && GodotObject.IsInstanceValid(GameUI.Instance) ? GameUI.Instance : GameRoot.MainNode;
            if (root == null) return;
            Vector2 vp = GameRoot.MainNode!.GetViewport().GetVisibleRect().Size;
            W = Mathf.Clamp(vp.X * 0.50f, 760f, 1300f);
            H = Mathf.Clamp(vp.Y * 0.68f, 540f, 980f);
            S = PanelLayout.Layout(Mathf.Clamp(W / 640f, 1.2f, 2.1f));
            // Let the text size setting (WealthTunables.UiScale) actually grow
            // the panel rather than only growing its letters inside a fixed box.
            W = PanelLayout.Grow(W, vp.X);
            H = PanelLayout.Grow(H, vp.Y);

            // Layer 94 sits above the letter stack (90) and below an open letter (97).
            _canvas = new CanvasLayer { Layer = 94, Name = "AshConvoyPanel" };
            root.AddChild(_canvas);

            Panel panel = new Panel { Position = new Vector2((vp.X - W) / 2f, (vp.Y - H) / 2f), Size = new Vector2(W, H) };
            StyleBoxFlat sb = new StyleBoxFlat  { BgColor = CCharcoal };
            sb.BorderColor = CGold; sb.SetBorderWidthAll(1); sb.BorderWidthLeft = Mathf.RoundToInt(5f * S); sb.SetCornerRadiusAll(Mathf.RoundToInt(10f * S));
            panel.AddThemeStyleboxOverride("panel", sb);
            _canvas.AddChild(panel);

            Button close = new Button { Text = "✕", Position = new Vector2(W - 52f * S, 16f * S), Size = new Vector2(34f * S, 34f * S), Flat = true };
            close.AddThemeFontSizeOverride("font_size", F(20f)); close.AddThemeColorOverride("font_color", CInkDim);
            close.Pressed += Close;
            panel.AddChild(close);

            // The body itself takes no mouse input, though its children still do. Rebuild empties
            // and refills only this node, leaving the panel frame and close button in place.
            _body = new Control { Size = new Vector2(W, H), MouseFilter = Control.MouseFilterEnum.Ignore };
            panel.AddChild(_body);

            // Reopening always starts with nothing staged and the first route selected.
            _staged.Clear();
            _routeIdx = 0;
            Rebuild();
        }
        catch (Exception e) { WealthMod.Log("convoy open error: " + e); Close(); }
    }

    static void Rebuild()
    {
        if (_body == null || !GodotObject.IsInstanceValid(_body)) return;
        // QueueFree frees only at the end of the frame, so children are hidden first to stop old
        // and new widgets overlapping for one frame.
        foreach (Node child in _body.GetChildren(false)) { if (child is CanvasItem ci) ci.Visible = false; child.QueueFree(); }
        // The footer references are nulled, so with no routes UpdateEstimate returns early on a
        // null _estimate.
        _rows.Clear(); _estimate = null; _routeLabel = null; _dispatch = null;

        MakeLabel(_body, WealthI18n.L("SEND A CONVOY"), new Vector2(26f * S, 14f * S), F(14f), CInkDim);

        // With no routes the panel shows only a message: no picker, list or Dispatch button is
        // built.
        if (!TradeState.HasRoutes)
        {
            CaravanDialogue.MakeWrapLabel(_body, WealthI18n.L("No trade routes known yet. Discover a faction on the world map (M) — or send convoys once you have a route — to open distant markets."), new Vector2(W * 0.12f, H * 0.40f), W * 0.76f, 120f * S, F(16f), CInkDim).HorizontalAlignment = HorizontalAlignment.Center;
            return;
        }

        // ---- destination picker ----
        MakeLabel(_body, WealthI18n.L("Destination:"), new Vector2(26f * S, 46f * S), F(15f), CInkDim);
        // The arrows wrap: with 3 routes, ‹ from index 0 gives (0 − 1 + 3) % 3 = 2, and › from 2
        // gives 0. A full Rebuild follows because each row's unit price depends on the route.
        // Staged counts carry over.
        AbsBtn(_body, "‹", 150f * S, 44f * S, 30f * S, 28f * S, () => { _routeIdx = (_routeIdx - 1 + Routes.Count) % Routes.Count; Rebuild(); });
        // The text is filled in later by UpdateEstimate.
        _routeLabel = MakeLabel(_body, "", new Vector2(186f * S, 46f * S), F(15f), CGold); _routeLabel.Size = new Vector2(W - 320f * S, 24f * S);
        AbsBtn(_body, "›", W - 120f * S, 44f * S, 30f * S, 28f * S, () => { _routeIdx = (_routeIdx + 1) % Routes.Count; Rebuild(); });

        // ---- sale list ----
        float top = 84f * S, bottom = H - top - 150f * S, pad = 24f * S;
        float listW = W - pad * 2f;
        // Despite its name, bottom is the list height: H minus the 84·S top and the 150·S kept for
        // the footer.
        ScrollContainer scroll = new ScrollContainer { Position = new Vector2(pad, top), Size = new Vector2(listW, bottom) };
        scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        // Added before the scroll container, so the frame draws behind the list.
        Panel cardFrame = new Panel { Position = scroll.Position, Size = scroll.Size };
        StyleBoxFlat cardSb = new StyleBoxFlat { BgColor = CPanel }; cardSb.SetCornerRadiusAll(Mathf.RoundToInt(4f * S)); cardSb.BorderColor = CEdge; cardSb.SetBorderWidthAll(1);
        cardFrame.AddThemeStyleboxOverride("panel", cardSb);
        _body.AddChild(cardFrame); _body.AddChild(scroll);
        List<(ItemDec dec, int have)> sale = TradeState.SellInventory();
        float rowH = 40f * S, innerW = listW - 18f * S;
        // The inner area is at least as tall as the list and grows to rows × rowH, so scrolling
        // starts once the rows overflow. For example, 20 rows at rowH 60 need 1200.
        Control inner = new Control { CustomMinimumSize = new Vector2(innerW, Math.Max(bottom, sale.Count * rowH)) };
        scroll.AddChild(inner);
        // Each row sits at y = i × rowH.
        for (int i = 0; i < sale.Count; i++) AddRow(inner, sale[i].dec, sale[i].have, i * rowH, innerW, rowH);

        // ---- footer: estimate + dispatch ----
        float fy = H - 130f * S;
        // The footer sits 130·S above the bottom edge, inside the 150·S the list left free.
        _estimate = MakeLabel(_body, "", new Vector2(26f * S, fy), F(16f), CInk);
        // The convoy status line is computed once per Rebuild. It refreshes after a route change
        // or a dispatch, but not while staging.
        Label outLbl = MakeLabel(_body, ConvoysOutText(), new Vector2(26f * S, fy + 28f * S), F(13f), CInkDim); outLbl.Size = new Vector2(W - 320f * S, 22f * S); outLbl.ClipText = true;
        _dispatch = new Button { Text = WealthI18n.L("Dispatch Convoy"), Position = new Vector2(W - 300f * S, fy + 6f * S), Size = new Vector2(260f * S, 48f * S) };
        _dispatch.AddThemeFontSizeOverride("font_size", F(16f)); _dispatch.AddThemeColorOverride("font_color", CGold);
        _dispatch.Pressed += DoDispatch;
        _body.AddChild(_dispatch);
        // Counts and the estimate are filled after all rows exist, so staged amounts kept across a
        // route change show up again.
        UpdateRows(); UpdateEstimate();
    }

    /// <summary>
    /// Builds one row at height y: name, owned amount, −1/−10, staged count, +10/+1/all, and the
    /// unit value for the current route. The lambdas capture dec and have, so each button changes
    /// only its own item.
    /// </summary>
    static void AddRow(Control inner, ItemDec dec, int have, float y, float w, float rowH)
    {
        ColorRect strip = new ColorRect { Position = new Vector2(0f, y), Size = new Vector2(w, rowH - 3f * S), Color = new Color(1f, 1f, 1f, 0.03f), MouseFilter = Control.MouseFilterEnum.Ignore };
        inner.AddChild(strip);
        AbsLabel(inner, dec.Label ?? dec.DecName, 10f * S, y, w * 0.32f, rowH, F(13f), CInk, HorizontalAlignment.Left, clip: true);
        AbsLabel(inner, $"have {have:n0}", w * 0.34f, y, w * 0.14f, rowH, F(12f), CInkDim, HorizontalAlignment.Center);
        Label countLbl = AbsLabel(inner, "0", w * 0.62f, y, w * 0.12f, rowH, F(14f), CInk, HorizontalAlignment.Center);
        _rows.Add((dec, have, countLbl));

        float btn = 26f * S, by = y + 6f * S;
        float bx = w * 0.48f;
        AbsBtn(inner, "‹", bx, by, btn, rowH - 13f * S, () => Stage(dec, have, -1)); bx += btn + 2f * S;
        AbsBtn(inner, "‹‹", bx, by, btn + 6f * S, rowH - 13f * S, () => Stage(dec, have, -10)); bx = w * 0.74f;
        AbsBtn(inner, "››", bx, by, btn + 6f * S, rowH - 13f * S, () => Stage(dec, have, +10)); bx += btn + 8f * S;
        AbsBtn(inner, "›", bx, by, btn, rowH - 13f * S, () => Stage(dec, have, +1)); bx += btn + 2f * S;
        AbsBtn(inner, "all", bx, by, btn + 8f * S, rowH - 13f * S, () => StageAll(dec, have));

        // unit price aside (not clickable, just info)
        AbsLabel(inner, $"@{TradeConvoys.UnitValue(CurRoute?.Faction, dec):n0}", w * 0.86f, y, w * 0.12f, rowH, F(11f), CSend, HorizontalAlignment.Center);
    }

    /// <summary>
    /// Adds delta to the staged count and clamps it to 0..have. With have 7 and 5 staged, ›› gives
    /// 7 rather than 15. A count that drops to 0 removes the entry.
    /// </summary>
    static void Stage(ItemDec dec, int have, int delta)
    {
        _staged.TryGetValue(dec, out int cur);
        int next = Math.Clamp(cur + delta, 0, have);
        if (next == 0) _staged.Remove(dec); else _staged[dec] = next;
        UpdateRows(); UpdateEstimate();
    }

    static void StageAll(ItemDec dec, int have)
    {
        // An item with nothing owned is removed rather than staged at zero, which keeps the rule
        // that no entry holds zero.
        if (have <= 0) _staged.Remove(dec); else _staged[dec] = have;
        UpdateRows(); UpdateEstimate();
    }

    static void UpdateRows()
    {
        foreach (var (dec, _, lbl) in _rows)
        {
            // Labels from a freed row are skipped.
            if (lbl == null || !GodotObject.IsInstanceValid(lbl)) continue;
            _staged.TryGetValue(dec, out int n);
            lbl.Text = n > 0 ? n.ToString() : "0";
            lbl.AddThemeColorOverride("font_color", n > 0 ? CSend : CInk);
        }
    }

    static void UpdateEstimate()
    {
        // Returns while no footer exists, which also covers the screen that shows only the
        // no-route message.
        if (_estimate == null) return;
        TradeState.Route? route = CurRoute;
        int est = TradeConvoys.EstimateProceeds(route?.Faction, _staged);
        // _routeLabel always exists once _estimate does, because Rebuild builds the picker before
        // the footer.
        _routeLabel!.Text = route != null ? route.Name + "  (" + TradeCaravan.FactionLabel(route.Faction) + ")" : "—";
        _estimate.Text = _staged.Count == 0 ? "Select goods to send." : $"Estimated proceeds: ~{est:n0} cr  (better than trading here · minus any ambush losses)";
        // Dispatch needs both something staged and TradeConvoys.CanDispatch. The button colour
        // follows the same flag.
        bool can = TradeConvoys.CanDispatch && _staged.Count > 0;
        _dispatch!.Disabled = !can; _dispatch.AddThemeColorOverride("font_color", can ? CGold : CInkDim);
    }

    static void DoDispatch()
    {
        // Passes a copy, so clearing _staged below doesn't alter the dictionary Dispatch received.
        // If the call returns false, the staged counts stay as they were.
        if (TradeConvoys.Dispatch(CurRoute, new Dictionary<ItemDec, int>(_staged)))
        {
            _staged.Clear();
            Rebuild();   // back to zero staged, count updates
        }
    }

    static string ConvoysOutText()
    {
        var act = TradeConvoys.Active;
        // Checked first because Min throws on an empty sequence.
        if (act.Count == 0) return "No convoys out.";
        double now = TradeState.Now();
        // Uses the smallest days-left value among the active convoys.
        int soon = act.Min(c => c.DaysLeft(now));
        return $"Convoys out: {act.Count}/{TradeConvoys.MaxOut}  ·  next back in {soon}d";
    }

    // ---- UI helpers (same pattern as the other wealth panels) ----

    static Label MakeLabel(Node parent, string text, Vector2 pos, int size, Color col)
    {
        Label l = new Label { Text = text, Position = pos };
        l.AddThemeFontSizeOverride("font_size", size); l.AddThemeColorOverride("font_color", col);
        parent.AddChild(l);
        return l;
    }

    static Label AbsLabel(Control parent, string text, float x, float y, float w, float h, int size, Color col, HorizontalAlignment a, bool clip = false)
    {
        Label l = new Label { Text = text, Position = new Vector2(x, y), Size = new Vector2(w, h), HorizontalAlignment = a, VerticalAlignment = VerticalAlignment.Center, ClipText = clip, MouseFilter = Control.MouseFilterEnum.Ignore };
        l.AddThemeFontSizeOverride("font_size", size); l.AddThemeColorOverride("font_color", col);
        parent.AddChild(l);
        return l;
    }

    static void AbsBtn(Control parent, string text, float x, float y, float w, float h, Action onClick)
    {
        Button b = new Button { Text = text, Position = new Vector2(x, y), Size = new Vector2(w, h), Flat = true };
        b.AddThemeFontSizeOverride("font_size", F(14f)); b.AddThemeColorOverride("font_color", CInkDim);
        b.Pressed += onClick;
        parent.AddChild(b);
    }

    /// <summary>
    /// Frees the canvas, which QueueFree defers, and resets the static fields. Errors while freeing
    /// are swallowed, so the reset always runs.
    /// </summary>
    public static void Close()
    {
        try { if (_canvas != null && GodotObject.IsInstanceValid(_canvas)) _canvas.QueueFree(); }
        catch { }
        _canvas = null; _body = null; _dispatch = null; _rows.Clear(); _staged.Clear();
    }
}
