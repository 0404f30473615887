using System.IO;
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
            var (console, log) = GameFixture.RunGame("", "tick 3", mods => GameFixture.CopyMod(mods, "0Harmony.dll"));
            Assert.Contains("0Harmony.dll is missing", log);
            Assert.DoesNotContain("Wealth & Trade ready", log);
            Assert.Contains("3 frame(s)", console);
        }
    }
}
