using System;
using Ascent.Engine;
using Ascent.UI;
using RenriMex.NativeKit;
using Godot;

namespace AshWealth
{
    /// <summary>
    /// Injects the Wealth toggle button into the main game menu bar after the game UI opens,
    /// building it with the game's own widget and grouping it with the other panel toggles so
    /// only one panel is open at a time.
    /// All access is defensive: if the layout changes, nothing is added and we log why.
    /// </summary>
    [GamePatch(typeof(GameUI), "Open")]
    public static class GameUIOpenPatch
    {
        private const string ButtonName = "AshWealthButton";
        private const string MenuContainerPath = "Side Elements/Menu Panel/Container";
        private static Texture2D _icon;

        public static void Postfix()
        {
            try
            {
                Node gameUi = GameUI.Instance;
                // The postfix runs on every Open, and the singleton may be null or already freed.
                if (gameUi == null || !GodotObject.IsInstanceValid(gameUi)) return;

                Node container = gameUi.GetNodeOrNull(MenuContainerPath);
                if (container == null) { WealthMod.Log("[button] menu container '" + MenuContainerPath + "' not found (game UI layout changed?)"); return; }
                // The name check makes injection idempotent when Open runs again on the same UI
                // instance.
                if (container.GetNodeOrNull(ButtonName) != null) return;   // already injected this UI instance

                // Group the Wealth toggle with the game's own panel toggles so enabling it
                // deselects the others, which closes their open panels via their own callbacks.
                ButtonGroup group = null;
                // Takes the group of the first grouped Button, on the assumption that all the
                // game's panel toggles share one group.
                foreach (Node sibling in container.GetChildren())
                {
                    Button existingButton = sibling as Button;
                    if (existingButton != null && existingButton.ButtonGroup != null)
                    {
                        group = existingButton.ButtonGroup;
                        break;
                    }
                }
                // Lets a click on the pressed toggle release it and close its panel. This also
                // applies to the game's own toggles in the group.
                if (group != null) group.AllowUnpress = true;

                Button btn = WidgetMaker.MakeToggleIconButton(
                    ButtonName, Icon(), container, WealthPanel.OnToggle, group,
                    WidgetMaker.ButtonSize.Button30);

                // The widget maker may return null. In that case the tooltip and panel
                // registration are skipped.
                btn?.AddThemeColorOverride("icon_normal_color", Colors.White);
                if (btn != null)
                {
                    btn.TooltipText = "Colony Wealth";
                    WealthPanel.RegisterButton(btn);
                }
                WealthMod.Log("[button] wealth toggle injected into menu bar (grouped=" + (group != null) + ")");
            }
            catch (Exception ex)
            {
                WealthMod.Log("[button] inject failed: " + ex.Message);
            }
        }

        /// <summary>A simple "vault" icon: a gold ring around a dark core, vertical stroke on the core.</summary>
        private static Texture2D Icon()
        {
            // The icon is built once and shared. If the build failed, _icon stays null, so the
            // next call retries and null is handed to the widget maker.
            if (_icon != null) return _icon;
            try
            {
                const int S = 32;
                Image img = Image.CreateEmpty(S, S, false, Image.Format.Rgba8);
                img.Fill(new Color(0, 0, 0, 0));
                Vector2 c = new Vector2(S / 2f, S / 2f);
                // For a 32 px icon, outer is 14.08 px and inner is 9.6 px.
                float outer = S * 0.44f, inner = S * 0.30f;
                Color gold = new Color(0.92f, 0.76f, 0.30f, 1f);
                Color core = new Color(0.60f, 0.45f, 0.12f, 1f);
                Color stroke = new Color(0.40f, 0.30f, 0.08f, 1f);
                for (int y = 0; y < S; y++)
                {
                    for (int x = 0; x < S; x++)
                    {
                        // Measuring from pixel centres (+0.5) keeps the ring symmetric around the
                        // image centre (16,16).
                        float d = new Vector2(x + 0.5f, y + 0.5f).DistanceTo(c);
                        if (d > outer) continue;                       // transparent corners
                        // The outer 1.5 px band is the dark rim. Inside it, colour blends from
                        // gold toward core, up to 70% at the edge. Example: d = 7 gives
                        // 7/14.08*0.7 ≈ 0.35.
                        Color px = d > outer - 1.5f ? stroke : gold.Lerp(core, Mathf.Clamp(d / outer, 0f, 1f) * 0.7f);
                        if (d < inner && Mathf.Abs(x - c.X) < 1.6f) px = core; // vertical slot
                        img.SetPixel(x, y, px);
                    }
                }
                _icon = ImageTexture.CreateFromImage(img);
            }
            catch (Exception ex) { WealthMod.Log("[button] icon build failed: " + ex.Message); }
            return _icon;
        }
    }
}
