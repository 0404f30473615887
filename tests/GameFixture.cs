using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Ascent.Worlds;
using Xunit;

namespace AshWealth.Tests
{
    /// <summary>
    /// Starts the game stand-in once per test process, with the mod installed under out/Mods: the
    /// start guard is process-wide and the mod's state is static, so every test shares this game.
    /// </summary>
    public sealed class GameFixture
    {
        public static readonly string Root = FindRoot();
        public static readonly string Mods = Path.Combine(Root, "out", "Mods");
        public readonly string BootOutput;

        public GameFixture()
        {
            // The mod and Harmony are loaded from the test folder; the game's loader reuses them by name.
            _ = typeof(WealthMod).Assembly;
            _ = typeof(HarmonyLib.Harmony).Assembly;
            BootOutput = Ascent.Game.Boot(Mods, false);
        }

        /// <summary>Runs console lines in order; returns everything they printed.</summary>
        public string Run(params string[] lines) => string.Concat(lines.Select(Ascent.Game.Run));

        /// <summary>Runs the console command with this label, as `cmds` lists it.</summary>
        public string Cmd(string label)
            => Run("cmd " + Regex.Match(Run("cmds"), @"\[(\d+)\] [^\n]*" + Regex.Escape(label)).Groups[1].Value);

        /// <summary>Clicks the nth button (by `ui`) whose text contains <paramref name="text"/>, after the line holding <paramref name="after"/>.</summary>
        public string Click(string text, string after = null, int nth = 0, bool exact = false)
        {
            string ui = Run("ui");
            if (after != null) ui = ui.Substring(ui.IndexOf(after, StringComparison.Ordinal));
            Match m = Regex.Matches(ui, @"^\s*\[(\d+)\] (.*)$", RegexOptions.Multiline)
                .Where(x => exact ? x.Groups[2].Value == text : x.Groups[2].Value.Contains(text)).Skip(nth).FirstOrDefault() ?? throw new Exception("no button '" + text + "' in:\n" + ui);
            return Run("click " + m.Groups[1].Value);
        }

        /// <summary>No windows, letters, caravans, raid or trade state left from another test; time running.</summary>
        public void Fresh()
        {
            ClosePanel(); ConvoyPanel.Close(); TradePanel.Close(); CaravanDialogue.CloseDialogue(); EventLetters.Clear();
            CaravanRaid.ResetForWorld();
            Cmd("Reset trade state");
            World.Active.Time.SetPaused(false);
            // Markers show only for caravans on screen: the camera goes back over the colony.
            Ascent.UI.CameraManager.Main.Position = new Godot.Vector3(32, 40, 32);
            Run("tick 1");
        }

        public static Ascent.Entities.ItemDec Item(string name) => Dec.Database<Ascent.Entities.ItemDec>.Get(name);

        /// <summary>An item nobody holds or stocks (names with "test" are never traded).</summary>
        public static Ascent.Entities.ItemDec Unheld
            => Dec.Database<Ascent.Entities.ItemDec>.Get("TestUnheld") ?? Dec.Database.Create<Ascent.Entities.ItemDec>("TestUnheld");

        /// <summary>Closes the wealth panel as the player does, through its menu-bar toggle.</summary>
        public void ClosePanel()
            => ((Godot.Button)Ascent.UI.GameUI.Instance.GetNodeOrNull("Side Elements/Menu Panel/Container/AshWealthButton")).ButtonPressed = false;

        /// <summary>A caravan of the faction sent now and settled in for a frame.</summary>
        public TradeCaravan SendCaravan(string faction = "Settler")
        {
            Cmd("Send " + faction + " caravan");
            Run("tick 1");
            return TradeState.Caravans.Last();
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "src", "RenriMex.Wealth.csproj"))) dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>
        /// The game stand-in as its own process, started as the README does, with the given mod
        /// folders copied in and its own temp folder (so its own log); returns console output and log.
        /// </summary>
        public static (string Console, string Log) RunGame(string args, string stdin, Action<string> layMods)
        {
            string tmp = Directory.CreateTempSubdirectory("ashwealth-test").FullName;
            string mods = Path.Combine(tmp, "Mods");
            layMods(mods);
            string game = Directory.GetFiles(Path.Combine(Root, "stubs", "Game", "bin"), "Ascent.dll", SearchOption.AllDirectories).First();
            var psi = new ProcessStartInfo("dotnet", "\"" + game + "\" --mods \"" + mods + "\" " + args)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            psi.Environment["TMPDIR"] = tmp;
            using var p = Process.Start(psi);
            p.StandardInput.Write(stdin + "\nquit\n");
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit(60000);
            string log = Path.Combine(tmp, "ashwealth.log");
            return (output, File.Exists(log) ? File.ReadAllText(log) : "");
        }

        /// <summary>Copies the installed mod folder, less the named files.</summary>
        public static void CopyMod(string mods, params string[] leaveOut)
        {
            string from = Path.Combine(Mods, "AshWealth");
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                if (leaveOut.Contains(Path.GetFileName(f))) continue;
                string to = Path.Combine(mods, "AshWealth", Path.GetRelativePath(from, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }
}
