using Godot;

namespace AshWealth;

/// <summary>
/// Sizing helpers for panels whose W/H/scale are sized from the viewport: they apply
/// the UI scale setting (WealthTunables.UiScale) to panel size, layout scale and font size,
/// keeping a grown panel inside the viewport.
/// </summary>
internal static class PanelLayout
{
    /// <summary>Largest fraction of the viewport a grown panel may fill.</summary>
    private const float ViewportHeadroom = 0.96f;

    /// <summary>The panel's W/H: the <paramref name="design"/> size times the UI scale,
    /// capped to the viewport.</summary>
    internal static float Grow(float design, float viewportExtent)
        => Mathf.Min(design * WealthTunables.UiScale, viewportExtent * ViewportHeadroom);

    /// <summary>The panel's layout scale: base (the panel's own viewport-derived factor)
    /// times the UI scale.</summary>
    internal static float Layout(float baseScale) => baseScale * WealthTunables.UiScale;

    /// <summary>A font-size pixel value: <paramref name="design"/> px times the panel's
    /// layout scale, divided by the UI scale already in it.</summary>
    internal static int Font(float design, float s)
    {
        // The layout scale already includes the UI scale, so it is divided out to keep fonts from
        // scaling twice.
        float ratio = WealthTunables.UiScale;
        // A zero or near-zero UI scale is treated as 1 to avoid dividing by it.
        if (ratio <= 0.001f) ratio = 1f;
        // Never below 1px; e.g. design 14 with s = 3.0 and UI scale 2 gives 21.
        return Mathf.Max(1, Mathf.RoundToInt(design * s / ratio));
    }
}
