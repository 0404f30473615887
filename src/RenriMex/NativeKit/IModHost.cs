/*
 * Declares the contract a mod uses to talk to its host. Through it a mod adds player settings and
 * reads them back as ISetting handles, hooks game ticks and timed work, adds commands, and
 * publishes or queries values that other mods name by owner, name and version. IModHost2 adds
 * versioned save data and events named by string.
 */
using System;

namespace RenriMex.NativeKit
{
    internal enum GamePatchKind
    {
        Method = 0,
        Getter = 1,
        Setter = 2,
        Constructor = 3,
    }

    public interface IModHost
    {
        string ModId { get; }
        string Route { get; }

        ISetting AddToggle(string key, string label, bool defaultValue, string tooltip = null, Action onChanged = null);
        ISetting AddSlider(string key, string label, double min, double max, double defaultValue, bool integral = false, string tooltip = null, Action onChanged = null);
        ISetting AddChoice(string key, string label, string[] options, int defaultIndex, string tooltip = null, Action onChanged = null);

        void OnGameTick(Action handler);
        void ScheduleEvery(int intervalTicks, Action work);
        void AddDevCommand(string category, string label, Action action);
        void AddPlayerCommand(string category, string label, Action action);

        /// <summary>
        /// A published value is keyed by owner, name and version, the same three that TryQuery
        /// takes.
        /// </summary>
        void PublishCapability<T>(string owner, string name, int version, Func<T> provider, T defaultValue,
            Func<T, bool> validate = null, string unit = null, Func<T, double> rescale = null,
            double neutral = double.NaN, double naAbove = double.NaN, int freshForTicks = 0);
        bool TryQuery<T>(string owner, string name, int version, out T value);
    }

    public interface IModHost2 : IModHost
    {
        void RegisterSaveData(string key, int currentVersion, Func<string> save, Action<SaveLoad> load);
        void Subscribe(string eventName, Action<object> handler);
        void Emit(string eventName, object data = null);
    }

    /// <summary>
    /// The code that reads a setting uses Bool for toggles, Number or Int for sliders and Index for
    /// choices.
    /// </summary>
    public interface ISetting
    {
        bool Bool { get; }
        double Number { get; }
        int Int { get; }
        int Index { get; }
    }
}
