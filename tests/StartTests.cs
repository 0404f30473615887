/*
 * Checks how the mod starts. It covers the game's loader in the shared game, and separate game
 * processes that RunGame starts over a prepared mod folder: under the hub, without Harmony, or
 * beside another AshWealth assembly. It also checks patch-application errors, the hub host's
 * fallbacks when the hub lacks an entry, and how settings from a file or from the hub reach
 * WealthTunables. The constructor does not call Fresh. Most tests read only the boot output or run
 * their own process, and the settings-file test ticks the shared game.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using RenriMex.NativeKit;
using Xunit;

namespace AshWealth.Tests
{
    [Collection("game")]
    public sealed class StartTests
    {
        private readonly GameFixture _game;
        public StartTests(GameFixture game) { _game = game; }

        [Fact]
        public void J1_the_game_loader_starts_the_mod_with_its_patches_and_commands()
        {
            Assert.Contains("Wealth & Trade ready", _game.BootOutput);
            Assert.Contains("[button] wealth toggle injected into menu bar (grouped=True)", _game.BootOutput);
            Assert.Contains("Trade: Send a caravan NOW (dev)", _game.Run("cmds"));
        }

        [Fact]
        public void J1_without_harmony_in_the_mod_folder_the_log_says_why_and_the_game_goes_on()
        {
            // The mod folder is copied without 0Harmony.dll: the game must still run its three
            // frames, and the log must explain the missing file rather than report the mod ready.
            var (console, log) = GameFixture.RunGame("", "tick 3", mods => GameFixture.CopyMod(mods, "0Harmony.dll"));
            Assert.Contains("0Harmony.dll is missing", log);
            Assert.DoesNotContain("Wealth & Trade ready", log);
            Assert.Contains("3 frame(s)", console);
        }

        [Fact]
        public void J2_the_hub_starts_the_mod_first_and_the_game_loader_copy_stands_down()
        {
            // With --hub, the log must show the hub start and the loader's copy standing down, and
            // the console must still list the mod's commands.
            var (console, log) = GameFixture.RunGame("--hub", "cmds", mods => GameFixture.CopyMod(mods));
            Assert.Contains("initialising through the RenriMex Hub", log);
            Assert.Contains("already started through the RenriMex Hub; the copy loaded through the game mod loader stands down.", log);
            Assert.Contains("Trade: Send a caravan NOW (dev)", console);
        }

        [Fact]
        public void J2_an_older_AshWealth_assembly_already_loaded_makes_this_copy_stand_down()
        {
            var (_, log) = GameFixture.RunGame("", "", mods =>
            {
                GameFixture.CopyMod(mods);
                // Another mod's Assemblies folder gets an assembly named AshWealth with only an
                // empty module; the log must call it an older copy, and the real mod must not
                // report ready.
                string old = Path.Combine(mods, "AAOld", "Assemblies");
                Directory.CreateDirectory(old);
                var asm = new PersistedAssemblyBuilder(new AssemblyName("AshWealth"), typeof(object).Assembly);
                asm.DefineDynamicModule("AshWealth");
                asm.Save(Path.Combine(old, "AshWealth.dll"));
            });
            Assert.Contains("an older copy of Wealth & Trade (AshWealth", log);
            Assert.DoesNotContain("Wealth & Trade ready", log);
        }

        [Fact]
        public void A_patch_with_unset_fields_fails_with_an_exception_naming_it()
        {
            // UnsetPatch carries the GamePatch attribute but names no type or member, so applying
            // the test assembly's patches must throw an exception whose message starts with that
            // class name.
            var e = Assert.Throws<GamePatchException>(() => GamePatches.Apply(new HarmonyLib.Harmony("test"), typeof(UnsetPatch).Assembly));
            Assert.StartsWith("UnsetPatch: Method (no type).(no member) not found", e.Message);
        }

        [Fact]
        public void A_hub_spec_missing_an_entry_logs_it_and_a_setting_keeps_its_default()
        {
            var logged = new List<string>();
            // An empty dictionary gives the host no hub entries, and every message it logs lands
            // in the list.
            var host = new DelegateHost(new Dictionary<string, object>(), logged.Add);
            // Each Add call must hand back the default it was given: true for the toggle, 3 on the
            // 1-to-7 slider, and index 2 of x, y, z.
            Assert.Equal(("RenriMex Hub", true, 3.0, 2), (host.Route, host.AddToggle("a", "A", true).Bool, host.AddSlider("b", "B", 1, 7, 3).Number, host.AddChoice("c", "C", new[] { "x", "y", "z" }, 2).Index));
            host.OnGameTick(() => { });
            // A query the hub cannot answer returns false instead of throwing.
            Assert.False(host.TryQuery("o", "n", 1, out double _));
            Assert.Contains("[host] the Hub offers no OnGameTick; skipped", logged);
        }

        [Fact]
        public void J3_the_settings_file_feeds_the_tunables_and_a_change_reapplies_them()
        {
            // settings.cfg lies in the folder above the one that holds the mod assembly.
            string cfg = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(typeof(WealthMod).Assembly.Location)), "settings.cfg");
            try
            {
                File.WriteAllText(cfg, "caravan_frequency=Rare\ncaravan_max=2\ncaravan_stay=5.5\ncaravan_ambushes=false\nconvoys=0\n");
                // Sixty frames give the game time to notice the rewritten file; each changed key
                // is logged by name.
                Assert.Contains("[settings] caravan_max changed to 2", _game.Run("tick 60"));
                // Rare frequency turns into an arrival-gap multiplier of 1.8, and convoys=0 reads
                // as false.
                Assert.Equal((2, 5.5, 1.8, false, false), (WealthTunables.MaxConcurrent, WealthTunables.StayDays, WealthTunables.ArrivalGapMul, WealthTunables.Ambushes, WealthTunables.Convoys));
                // A frequency given as the number 2 yields a gap multiplier of 0.55, as the
                // assertion below expects.
                File.WriteAllText(cfg, "caravan_frequency=2\ncaravan_max=oops\n");
                _game.Run("tick 60");
                // An unreadable value keeps the default; unlisted keys return to theirs.
                Assert.Equal((4, 3.0, 0.55, true, true), (WealthTunables.MaxConcurrent, WealthTunables.StayDays, WealthTunables.ArrivalGapMul, WealthTunables.Ambushes, WealthTunables.Convoys));
            }
            finally { File.Delete(cfg); }
        }

        [Fact]
        public void J3_hub_settings_change_the_tunables_at_once()
        {
            // The console script sets the stay to 6 days, turns ambushes off, runs two dev
            // commands by their list number, and ends with a value the stay setting rejects.
            var (console, log) = GameFixture.RunGame("--hub",
                "set caravan_stay 6\nset caravan_ambushes false\ncmd 4\ntick 40\ncmd 15\ntick 2\nset caravan_stay nonsense",
                mods => GameFixture.CopyMod(mods));
            // The stay in the log may read 5.x or 6.x days.
            Assert.Matches(@"stays [56]\.\dd", log);
            // A raid is forced, but with ambushes off none may spawn.
            Assert.Contains("[raid][dev] forcing raid", log);
            Assert.DoesNotContain("[raid] spawned", log);
            Assert.Contains("caravan_stay does not take nonsense", console);
        }
    }

    /// <summary>A patch that names no target.</summary>
    [GamePatch]
    internal static class UnsetPatch { }
}
