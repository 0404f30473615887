// Stand-in for the colony game (the host program, not to be had): its engine root, localization,
// command console, save system and UI pieces that mods hook or call. Dialogs, alerts and the camera
// are plain state the console prints.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.Entities;
using Ascent.Worlds;
using Godot;

namespace Ascent.Engine
{
    public static class GameRoot
    {
        public static Node MainNode { get; internal set; }
    }

    public static class Localization
    {
        internal static string Current = "English";

        /// <summary>Loads the game's own text for a language; mods patch this to follow along.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadLocals(string currentId)
        {
            Current = currentId;
            Game.Print("[game] language set to " + currentId);
        }
    }

    /// <summary>The game's command console: developer and player commands, each under a category.</summary>
    public static class DevConsole
    {
        internal sealed class Command { public string Category, Label; public Action Action; public bool Player; }
        internal static readonly List<Command> Commands = new List<Command>();

        public static void AddCommand(string category, string label, Action action, bool playerCommand)
            => Commands.Add(new Command { Category = category, Label = label, Action = action, Player = playerCommand });
    }

    /// <summary>The game's saves: each mod's data is written with the save under its key and version.</summary>
    public static class SaveSystem
    {
        internal sealed class Entry { public int Version; public Func<string> Save; public Action<bool, int, string> Load; }
        internal static readonly Dictionary<string, Entry> Mods = new Dictionary<string, Entry>();

        /// <summary>On load, <paramref name="load"/> gets whether the save held this key, its version and data.</summary>
        public static void RegisterModData(string key, int version, Func<string> save, Action<bool, int, string> load)
            => Mods[key] = new Entry { Version = version, Save = save, Load = load };
    }
}

namespace Ascent.UI
{
    public class GameUI : Control
    {
        public static GameUI Instance { get; private set; }

        /// <summary>Builds the HUD with its menu bar of grouped panel toggles.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Open()
        {
            Instance = new GameUI { Name = "GameUI", Size = new Vector2(1920, 1080) };
            Ascent.Engine.GameRoot.MainNode.AddChild(Instance);
            Node side = Add(Instance, new Control { Name = "Side Elements" });
            Node menu = Add(side, new Panel { Name = "Menu Panel" });
            Node container = Add(menu, new Control { Name = "Container" });
            var group = new ButtonGroup();
            foreach (string panel in new[] { "Colonists", "Research", "World Map" })
            {
                var b = new Button { Name = panel + "Button", Text = panel, ToggleMode = true, ButtonGroup = group };
                b.Toggled += on => Game.Print("[game] " + panel + " panel " + (on ? "opened" : "closed"));
                container.AddChild(b);
            }
        }

        private static Node Add(Node parent, Node child) { parent.AddChild(child); return child; }
    }

    public static class WidgetMaker
    {
        public enum ButtonSize { Button30 }

        public static Button MakeToggleIconButton(string name, Texture2D icon, Node parent, Action<bool> onToggled, ButtonGroup group, ButtonSize size)
        {
            var b = new Button { Name = name, ToggleMode = true, ButtonGroup = group, Size = new Vector2(30, 30) };
            b.Toggled += onToggled;
            parent.AddChild(b);
            return b;
        }
    }

    public static class DialogMaker
    {
        /// <summary>The game's modal text box; here it is printed and accepted at once.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void MakeTextBoxWithConfirm(string header, string text, Action onAccept)
        {
            Game.Print("[dialog] " + header + ": " + text + " (accepted)");
            onAccept?.Invoke();
        }
    }

    public class AlertWorker
    {
        public virtual bool ShouldDisplay() => false;
        public virtual void OnClick() { }
    }

    public class AlertDec : Dec.Dec
    {
        public string Label { get; set; }
        public string Description { get; set; }
        public AlertWorker Worker { get; set; }
        public EventSeverityDec Severity { get; set; }
    }

    public static class Selection
    {
        internal static readonly List<Entity> Selected = new List<Entity>();
        public static bool IsSelected(Entity e) => Selected.Contains(e);
        public static void Clear() => Selected.Clear();
        public static void Select(Entity e) { if (!Selected.Contains(e)) Selected.Add(e); }
    }

    public static class CameraManager
    {
        public static Camera3D Main { get; internal set; }

        /// <summary>Moves the camera over the point, keeping its height.</summary>
        public static void OverridePositionAndRotation(Vector3 position, Vector3? rotation, float? zoom, bool instant)
            => Main.Position = new Vector3(position.X, Main.Position.Y, position.Z);
    }
}
