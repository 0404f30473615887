/*
 * Declare registers five player settings with the host, and each change callback reruns Apply.
 * Apply copies every current value into WealthTunables and turns the frequency choice into an
 * arrival-gap multiplier.
 */
using System;
using RenriMex.NativeKit;

namespace AshWealth
{
    // Player config, declared with the mod host. Keys are single tokens.
    internal static class WealthSettings
    {
        /// <summary>
        /// These stay null until Declare runs, so Apply falls back to the declared defaults when it
        /// is called before them.
        /// </summary>
        static ISetting _frequency, _maxConcurrent, _stayDays, _ambushes, _convoys;

        public static void Declare(IModHost host)
        {
            _frequency = host.AddChoice("caravan_frequency", "Caravan frequency",
                new[] { "Rare", "Normal", "Frequent" }, 1,
                "How often trade caravans come to visit.",
                () => Apply());
            _maxConcurrent = host.AddSlider("caravan_max", "Caravans visiting at once",
                1, 6, 4, integral: true,
                "The most caravans that may be in your colony at the same time.",
                () => Apply());
            _stayDays = host.AddSlider("caravan_stay", "How long they stay (days)",
                1, 7, 3, false,
                "How long a caravan lingers before heading home. Longer visits are easier to catch at high game speed.",
                () => Apply());
            _ambushes = host.AddToggle("caravan_ambushes", "Raiders can ambush caravans", true,
                "Raiders sometimes attack a visiting caravan. Turn this off for a quieter trade game.",
                () => Apply());
            _convoys = host.AddToggle("convoys", "Outgoing trade convoys", true,
                "Send your own goods out to trade with distant settlements.",
                () => Apply());
            // Runs once now so that WealthTunables hold the stored values before any setting
            // changes.
            Apply();
        }

        static void Apply()
        {
            WealthTunables.MaxConcurrent = _maxConcurrent?.Int ?? 4;
            WealthTunables.StayDays = _stayDays?.Number ?? 3;
            WealthTunables.Ambushes = _ambushes?.Bool ?? true;
            WealthTunables.Convoys = _convoys?.Bool ?? true;
            double gap = 1.0;
            // Any index other than 0 or 2, or null, keeps the Normal gap of 1.0.
            switch (_frequency?.Index)
            {
                case 0: gap = 1.8; break;    // Rare
                case 2: gap = 0.55; break;   // Frequent
            }
            WealthTunables.ArrivalGapMul = gap;
        }
    }
}
