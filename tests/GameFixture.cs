using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
