/*
 * Replaces two engine confirm dialogs with queued letters. The patch's Prefix sends matching calls
 * to EventLetters.Add, which stores the header, text and accept callback and marks the list dirty.
 * Tick, called each frame, rebuilds a column of letter buttons at the right edge when the list has
 * changed. Pressing a letter opens a detail panel: Accept runs the stored callback, and Decline
 * drops it. Both remove the letter and close the panel, and the next Tick redraws the column.
 */
using System;
using System.Collections.Generic;
using Ascent.Engine;
using Ascent.UI;
using RenriMex.NativeKit;
using Godot;

namespace AshWealth;

/// <summary>Intercepts the engine's two blocking modal pickups — "New Recruit" and "Discovered a new
/// location" — and turns each into a small on-screen letter instead of a screen-freezing centered dialog.
/// Letters pile up at the screen's edge; opening one shows the actual event text (same result on
/// accept) and a Decline. Non-destructive: the discovery and recruit logic still run if you accept.</summary>
[GamePatch(typeof(DialogMaker), "MakeTextBoxWithConfirm")]
public static class EventLetterPatch
{
    /// <summary>
    /// Matches the header text exactly. Returning false hands these two dialogs to the letter
    /// queue. Any other header, or an error while queuing, returns true so the engine dialog goes
    /// ahead.
    /// </summary>
    public static bool Prefix(string header, string text, Action onAccept)
    {
        try
        {
            if (header == "New Recruit" || header == "Discovered a new location")
            {
                EventLetters.Add(header, text, onAccept);
                return false;
            }
        }
        catch (Exception e) { WealthMod.Log("[letter] patch error: " + e.Message); }
        return true;
    }
}

/// <summary>One letter = one pending event. The action is the engine's own accept handler (recruit /
/// set-discovery), captured at fire time, so accepting does exactly what the real dialog would have done.</summary>
public static class EventLetters
{
    /// <summary>
    /// Pending letters in arrival order, which sets their top-to-bottom position in the column.
    /// </summary>
    static readonly List<Letter> _letters = new List<Letter>();
    static CanvasLayer? _stack;
    static bool _dirty;
    /// <summary>
    /// At most one detail panel is open at a time.
    /// </summary>
    static CanvasLayer? _open;
    /// <summary>
    /// Together with _dirty, this decides when Tick rebuilds. Starting at -1 makes the first Tick
    /// always rebuild.
    /// </summary>
    static int _shownCount = -1;

    public sealed class Letter { public string Title; public string Body; public Action? OnAccept; public Color Accent; }

    public static void Add(string title, string body, Action? onAccept)
    {
        // A title containing Recruit gets the green accent. Any other title, null included, gets
        // the blue discovery accent.
        Color accent = title != null && title.Contains("Recruit") ? CRecruit : CDiscover;
        _letters.Add(new Letter { Title = title, Body = body, OnAccept = onAccept, Accent = accent });
        _dirty = true;
        WealthMod.Log($"[letter] queued: {title} ({_letters.Count} pending)");
    }

    /// <summary>Cheap per-frame poll: rebuild the on-screen stack only when something was added/removed.</summary>
    public static void Tick()
    {
        try
        {
            // Rebuilds when the dirty flag is set or the letter count has changed since the last
            // build.
            if (!_dirty && _letters.Count == _shownCount) return;
            _dirty = false;
            _shownCount = _letters.Count;
            Rebuild();
        }
        catch (Exception e) { WealthMod.Log("[letter] tick error: " + e.Message); }
    }

    static void Rebuild()
    {
        // The old column is freed before anything else, so an empty list simply leaves no column.
        try { if (_stack != null && GodotObject.IsInstanceValid(_stack)) _stack.QueueFree(); } catch { }
        _stack = null;
        if (_letters.Count == 0) return;
        Node? root = GameUI.Instance != null && GodotObject.IsInstanceValid(GameUI.Instance) ? GameUI.Instance : GameRoot.MainNode;
        if (root == null) return;
        Vector2 vp = GameRoot.MainNode!.GetViewport().GetVisibleRect().Size;
        _stack = new CanvasLayer { Layer = 90, Name = "AshEventLetters" };
        root.AddChild(_stack);

        float s = WealthTunables.UiScale;
        float w = 190f*s, h = 34f*s, gap = 6f*s;
        // Letters stack downward from 30% of the viewport height, 12 px from the right edge. At UI
        // scale 1 each step is 34 + 6 = 40, so the third letter sits 80 px below the first.
        float x = vp.X - w - 12f, startY = vp.Y * 0.30f;
        for (int i = 0; i < _letters.Count; i++)
        {
            Letter letter = _letters[i];
            Button b = new Button { Text = "✉ " + Short(letter.Title), Position = new Vector2(x, startY + i * (h + gap)), Size = new Vector2(w, h) };
            b.AddThemeFontSizeOverride("font_size", 14);
            StyleBoxFlat sb = new StyleBoxFlat { BgColor = new Color(0.10f, 0.11f, 0.13f, 0.96f) };
            sb.BorderColor = letter.Accent; sb.SetBorderWidthAll(1); sb.BorderWidthLeft = 4; sb.SetCornerRadiusAll(5); sb.SetContentMarginAll(5f);
            // Using the same style for normal, hover and pressed keeps the button's look fixed.
            b.AddThemeStyleboxOverride("normal", sb); b.AddThemeStyleboxOverride("hover", sb); b.AddThemeStyleboxOverride("pressed", sb);
            b.AddThemeColorOverride("font_color", letter.Accent);
            b.Alignment = HorizontalAlignment.Left;
            // The lambda captures this Letter instance, so the button opens that letter even after
            // others are added or removed.
            b.Pressed += () => OpenLetter(letter);
            _stack.AddChild(b);
        }
    }

    /// <summary>
    /// Titles over 20 characters are cut to 19 plus an ellipsis, so "Discovered a new location"
    /// reads "Discovered a new lo…". An empty or null title becomes "Event".
    /// </summary>
    static string Short(string t) => string.IsNullOrEmpty(t) ? "Event" : (t.Length <= 20 ? t : t.Substring(0, 19) + "…");

    static void OpenLetter(Letter letter)
    {
        try
        {
            // Closing any open detail first keeps a single detail canvas.
            CloseDetail();
            Node? root = GameUI.Instance != null && GodotObject.IsInstanceValid(GameUI.Instance) ? GameUI.Instance : GameRoot.MainNode;
            if (root == null) return;
            Vector2 vp = GameRoot.MainNode!.GetViewport().GetVisibleRect().Size;
            _open = new CanvasLayer { Layer = 97, Name = "AshEventLetterDetail" };
            root.AddChild(_open);
            float s = WealthTunables.UiScale;
            // Panel size follows the same clamp-then-grow rule as the other panels, while the font
            // sizes below stay fixed.
            float pw = PanelLayout.Grow(Godot.Mathf.Clamp(vp.X * 0.40f, 560f, 900f), vp.X), ph = PanelLayout.Grow(Godot.Mathf.Clamp(vp.Y * 0.36f, 320f, 520f), vp.Y);
            Panel panel = new Panel { Position = new Vector2((vp.X - pw) / 2f, (vp.Y - ph) / 2f), Size = new Vector2(pw, ph) };
            StyleBoxFlat sb = new StyleBoxFlat { BgColor = CCharcoal };
            sb.BorderColor = letter.Accent; sb.SetBorderWidthAll(1); sb.BorderWidthLeft = 5; sb.SetCornerRadiusAll(10);
            panel.AddThemeStyleboxOverride("panel", sb);
            _open.AddChild(panel);
            CaravanDialogue.MakeWrapLabel(panel, letter.Title, new Vector2(26f*s, 20f*s), pw - 52f*s, 34f*s, 22, letter.Accent);
            CaravanDialogue.MakeWrapLabel(panel, letter.Body, new Vector2(26f*s, 68f*s), pw - 52f*s, ph - 150f*s, 15, CInk);

            float btnY = ph - 64f * s, pad = 26f * s, gap = 16f * s, bw = ((pw - pad*2f) - gap) / 2f, bh = 46f * s;
            Button accept = new Button { Text = WealthI18n.L("Accept"), Position = new Vector2(pad, btnY), Size = new Vector2(bw, bh) };
            accept.AddThemeFontSizeOverride("font_size", 16); accept.AddThemeColorOverride("font_color", letter.Accent);
            accept.Pressed += () => {
                // If the accept handler throws, the error is logged, and the letter is still
                // removed and the panel closed.
                try { letter.OnAccept?.Invoke(); } catch (Exception e) { WealthMod.Log("[letter] accept error: " + e.Message); }
                Remove(letter); CloseDetail();
            };
            panel.AddChild(accept);
            Button decline = new Button { Text = WealthI18n.L("Decline"), Position = new Vector2(pad + bw + gap, btnY), Size = new Vector2(bw, bh) };
            decline.AddThemeFontSizeOverride("font_size", 16); decline.AddThemeColorOverride("font_color", CInkDim);
            // Decline never calls OnAccept, so the engine's recruit or discovery action does not
            // run.
            decline.Pressed += () => { Remove(letter); CloseDetail(); };
            panel.AddChild(decline);
        }
        catch (Exception e) { WealthMod.Log("[letter] open error: " + e.Message); CloseDetail(); }
    }

    static void CloseDetail()
    {
        try { if (_open != null && GodotObject.IsInstanceValid(_open)) _open.QueueFree(); } catch { }
        _open = null;
    }

    /// <summary>
    /// Removes this instance by reference. The column redraws on the next Tick.
    /// </summary>
    static void Remove(Letter letter) { _letters.Remove(letter); _dirty = true; }

    /// <summary>
    /// Also closes the detail panel. The button column goes away on the next Tick, since Rebuild
    /// frees it and builds nothing for an empty list.
    /// </summary>
    public static void Clear() { _letters.Clear(); _dirty = true; CloseDetail(); }

    static readonly Color CCharcoal = new Color(0.070f, 0.075f, 0.09f), CInk = new Color(0.90f,0.92f,0.96f), CInkDim = new Color(0.66f,0.70f,0.76f);
    static readonly Color CRecruit = new Color(0.56f, 0.87f, 0.52f), CDiscover = new Color(0.60f, 0.74f, 0.98f);
}
