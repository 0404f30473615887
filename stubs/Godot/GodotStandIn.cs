// Stand-in for the Godot engine's C# bindings (GodotSharp). The served GodotSharp package only binds
// into the native engine, which can't run here, so this plain replacement keeps what the mod and the
// game stand-in call: a node tree with deferred frees, a viewport, the scene tree's frame event,
// buttons and toggle groups, labels, control geometry and theme overrides kept as plain values, key
// state, the engine clock, a top-down camera projection and the value types. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public class GodotObject
    {
        internal bool Freed;
        public static bool IsInstanceValid(GodotObject obj) => obj != null && !obj.Freed;
    }

    public class Node : GodotObject
    {
        private readonly List<Node> _children = new List<Node>();
        internal static readonly List<Node> FreeQueue = new List<Node>();
        internal static Viewport Root;
        public string Name { get; set; } = "";
        internal Node Parent { get; private set; }
        internal IReadOnlyList<Node> Children => _children;

        public void AddChild(Node node)
        {
            // Unlike Godot, which reports an error and leaves the node where it is when it already
            // has a parent, this stub quietly moves the node to the new parent.
            node.Parent?._children.Remove(node);
            node.Parent = this;
            _children.Add(node);
        }

        public List<Node> GetChildren(bool includeInternal = false) => _children.ToList();

        /// <summary>Follows a slash-separated path of child names.</summary>
        public Node GetNodeOrNull(string path)
        {
            // Only plain child names separated by slashes are matched. Godot resolves "..",
            // absolute paths and unique names; this stub does not.
            Node at = this;
            foreach (string part in path.Split('/'))
            {
                at = at._children.FirstOrDefault(c => c.Name == part);
                if (at == null) return null;
            }
            return at;
        }

        /// <summary>
        /// Every node gets the one static Root, even a node outside the tree. In Godot, a node
        /// outside the tree gets null.
        /// </summary>
        public Viewport GetViewport() => Root;
        public SceneTree GetTree() => Root?.Tree;

        /// <summary>Taken out of the tree at the end of the frame, with its children.</summary>
        public void QueueFree() { if (!FreeQueue.Contains(this)) FreeQueue.Add(this); }

        /// <summary>The end of a frame: queued nodes leave the tree and stop being valid.</summary>
        internal static void FlushFrees()
        {
            foreach (Node n in FreeQueue.ToList())
            {
                n.Parent?._children.Remove(n);
                n.Parent = null;
                MarkFreed(n);
            }
            FreeQueue.Clear();
        }

        private static void MarkFreed(Node n) { n.Freed = true; foreach (Node c in n._children) MarkFreed(c); }
    }

    public class SceneTree
    {
        public event Action ProcessFrame;
        internal void RaiseProcessFrame() => ProcessFrame?.Invoke();
    }

    public class Viewport : Node
    {
        internal SceneTree Tree = new SceneTree();
        internal Vector2 VisibleSize = new Vector2(1920, 1080);
        internal Control FocusOwner;
        public Rect2 GetVisibleRect() => new Rect2 { Size = VisibleSize };
        public Control GuiGetFocusOwner() => FocusOwner;
    }

    public struct Rect2 { public Vector2 Size; }

    public class CanvasLayer : Node
    {
        public int Layer { get; set; }
        public bool Visible { get; set; } = true;
    }

    public class CanvasItem : Node { public bool Visible { get; set; } = true; }
    public class Node2D : CanvasItem { }

    public class Control : CanvasItem
    {
        public enum MouseFilterEnum { Stop, Pass, Ignore }
        [Flags] public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3 }
        public enum LayoutPreset { FullRect = 15 }
        public enum LayoutPresetMode { Minsize = 0 }

        internal readonly Dictionary<string, object> Overrides = new Dictionary<string, object>();
        public Vector2 Position { get; set; }
        public Vector2 Size { get; set; }
        public Vector2 CustomMinimumSize { get; set; }
        public MouseFilterEnum MouseFilter { get; set; }
        public SizeFlags SizeFlagsHorizontal { get; set; }
        public bool ClipContents { get; set; }
        public string TooltipText { get; set; }

        public void AddThemeColorOverride(string name, Color color) => Overrides[name] = color;
        public void AddThemeFontSizeOverride(string name, int size) => Overrides[name] = size;
        public void AddThemeStyleboxOverride(string name, StyleBox box) => Overrides[name] = box;

        /// <summary>FullRect fills the parent control.</summary>
        public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode mode, int margin)
        {
            // The size is copied from the parent once. In Godot the anchors keep following later
            // resizes of the parent. A parent that is not a Control leaves Position and Size
            // unchanged here, while Godot would use the viewport's rectangle.
            if (preset == LayoutPreset.FullRect && Parent is Control p) { Position = new Vector2(margin, margin); Size = p.Size - new Vector2(2 * margin, 2 * margin); }
        }
    }

    public enum HorizontalAlignment { Left, Center, Right, Fill }
    public enum VerticalAlignment { Top, Center, Bottom, Fill }

    public static class TextServer { public enum AutowrapMode { Off, Arbitrary, Word, WordSmart } }

    public class Label : Control
    {
        public string Text { get; set; } = "";
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public bool ClipText { get; set; }
        public TextServer.AutowrapMode AutowrapMode { get; set; }
    }

    public class ButtonGroup { public bool AllowUnpress { get; set; } internal readonly List<Button> Buttons = new List<Button>(); }

    public class Button : Control
    {
        private bool _pressed;
        private ButtonGroup _group;
        public event Action Pressed;
        public event Action<bool> Toggled;
        public string Text { get; set; } = "";
        public bool Disabled { get; set; }
        public bool Flat { get; set; }
        public bool ToggleMode { get; set; }
        public HorizontalAlignment Alignment { get; set; }

        public ButtonGroup ButtonGroup
        {
            get => _group;
            set { _group?.Buttons.Remove(this); _group = value; value?.Buttons.Add(this); }
        }

        /// <summary>Setting it raises Toggled; pressing one button of a group releases the others.</summary>
        public bool ButtonPressed
        {
            get => _pressed;
            set
            {
                // Unlike Godot, where setting this on a button with ToggleMode off does nothing,
                // this setter presses any button and raises Toggled.
                if (_pressed == value) return;
                if (!value && _group != null && !_group.AllowUnpress) return;
                _pressed = value;
                if (value && _group != null)
                    foreach (Button other in _group.Buttons.Where(b => b != this && b._pressed).ToList()) { other._pressed = false; other.Toggled?.Invoke(false); }
                Toggled?.Invoke(value);
            }
        }

        /// <summary>A click as the engine delivers it: toggles a toggle button, then raises Pressed.</summary>
        internal void Click()
        {
            if (Disabled) return;
            if (ToggleMode) ButtonPressed = !ButtonPressed;
            Pressed?.Invoke();
        }
    }

    public class Panel : Control { }
    public class ColorRect : Control { public Color Color { get; set; } }
    public class VBoxContainer : Control { }
    public class LineEdit : Control { }
    public class TextEdit : Control { }

    public class ScrollContainer : Control
    {
        public enum ScrollMode { Disabled, Auto, ShowAlways, ShowNever }
        public ScrollMode HorizontalScrollMode { get; set; }
    }

    public class TextureRect : Control
    {
        public enum StretchModeEnum { Scale, Tile, Keep, KeepCentered, KeepAspect, KeepAspectCentered, KeepAspectCovered }
        public enum ExpandModeEnum { KeepSize, IgnoreSize }
        public Texture2D Texture { get; set; }
        public StretchModeEnum StretchMode { get; set; }
        public ExpandModeEnum ExpandMode { get; set; }
    }

    public class Line2D : Node2D
    {
        public enum LineJointMode { Sharp, Bevel, Round }
        public float Width { get; set; }
        public bool Antialiased { get; set; }
        public Color DefaultColor { get; set; }
        public LineJointMode JointMode { get; set; }
        public Vector2[] Points { get; set; } = new Vector2[0];
        public void ClearPoints() => Points = new Vector2[0];
    }

    public class Polygon2D : Node2D
    {
        public Vector2[] Polygon { get; set; }
        public Color Color { get; set; }
    }

    public class StyleBox { }

    public class StyleBoxFlat : StyleBox
    {
        internal int BorderWidth, CornerRadius;
        internal float ContentMargin;
        public Color BgColor { get; set; }
        public Color BorderColor { get; set; }
        public int BorderWidthLeft { get; set; }
        public void SetBorderWidthAll(int width) => BorderWidth = BorderWidthLeft = width;
        public void SetCornerRadiusAll(int radius) => CornerRadius = radius;
        public void SetContentMarginAll(float margin) => ContentMargin = margin;
    }

    public class Texture2D { }

    public class ImageTexture : Texture2D
    {
        internal Image Image;
        public static ImageTexture CreateFromImage(Image image) => new ImageTexture { Image = image };
    }

    public class Image
    {
        public enum Format { Rgba8 = 5 }
        private Color[] _pixels;
        private int _width;
        public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format)
            => new Image { _width = width, _pixels = new Color[width * height] };
        public void Fill(Color color) => Array.Fill(_pixels, color);
        /// <summary>
        /// There is no bounds check. An x past the width lands in the next row, and only an index
        /// past the array throws. Godot reports an error and writes nothing.
        /// </summary>
        public void SetPixel(int x, int y, Color color) => _pixels[y * _width + x] = color;
    }

    public enum Key { P = 80 }

    public static class Input
    {
        internal static readonly HashSet<Key> Held = new HashSet<Key>();
        public static bool IsPhysicalKeyPressed(Key key) => Held.Contains(key);
    }

    public static class Time
    {
        /// <summary>
        /// The clock changes only when it is set. Godot's tick count runs on its own from engine
        /// start.
        /// </summary>
        internal static ulong Msec;
        public static ulong GetTicksMsec() => Msec;
    }

    /// <summary>A camera looking straight down from Position; one world unit is PixelsPerUnit on screen.</summary>
    public class Camera3D : Node
    {
        internal const float PixelsPerUnit = 16f;
        public Vector3 Position { get; set; }

        public bool IsPositionBehind(Vector3 world) => world.Y >= Position.Y;

        public Vector2 UnprojectPosition(Vector3 world)
        {
            Vector2 centre = GetViewport().VisibleSize / 2f;
            return centre + new Vector2(world.X - Position.X, world.Z - Position.Z) * PixelsPerUnit;
        }
    }

    public struct Color
    {
        public float R, G, B, A;
        public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
        public Color Lerp(Color to, float weight)
            => new Color(R + (to.R - R) * weight, G + (to.G - G) * weight, B + (to.B - B) * weight, A + (to.A - A) * weight);
    }

    public static class Colors { public static Color White => new Color(1f, 1f, 1f); }

    public struct Vector2
    {
        public float X, Y;
        public Vector2(float x, float y) { X = x; Y = y; }
        public float DistanceTo(Vector2 to) => MathF.Sqrt((X - to.X) * (X - to.X) + (Y - to.Y) * (Y - to.Y));
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.X + b.X, a.Y + b.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.X - b.X, a.Y - b.Y);
        public static Vector2 operator *(Vector2 a, Vector2 b) => new Vector2(a.X * b.X, a.Y * b.Y);
        public static Vector2 operator *(Vector2 a, float s) => new Vector2(a.X * s, a.Y * s);
        public static Vector2 operator /(Vector2 a, float s) => new Vector2(a.X / s, a.Y / s);
    }

    public struct Vector3
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static Vector3 Zero => new Vector3(0, 0, 0);
        public static Vector3 Up => new Vector3(0, 1, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator *(Vector3 a, float s) => new Vector3(a.X * s, a.Y * s, a.Z * s);
        public override string ToString() => $"({X:0.#}, {Y:0.#}, {Z:0.#})";
    }

    public struct Vector3I : IEquatable<Vector3I>
    {
        public int X, Y, Z;
        public Vector3I(int x, int y, int z) { X = x; Y = y; Z = z; }
        public static Vector3I Zero => new Vector3I(0, 0, 0);
        public bool Equals(Vector3I o) => X == o.X && Y == o.Y && Z == o.Z;
        public override bool Equals(object obj) => obj is Vector3I o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public static bool operator ==(Vector3I a, Vector3I b) => a.Equals(b);
        public static bool operator !=(Vector3I a, Vector3I b) => !a.Equals(b);
    }

    public static class Mathf
    {
        public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Abs(float v) => Math.Abs(v);
        public static float Round(float v) => MathF.Round(v);
        public static int RoundToInt(float v) => (int)MathF.Round(v);
    }
}
