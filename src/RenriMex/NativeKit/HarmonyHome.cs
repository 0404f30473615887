using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// Makes the mod's own 0Harmony.dll, shipped beside its assembly, resolvable before any code that
    /// uses Harmony is compiled. Failures go to the mod's log file, never into the game's loader.
    /// </summary>
    internal static class HarmonyHome
    {
        private const string HarmonyName = "0Harmony";

        public static bool Ensure(string modName, string logFile)
        {
            try
            {
                if (AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == HarmonyName)) return true;
                string dir = Path.GetDirectoryName(typeof(HarmonyHome).Assembly.Location);
                string path = Path.Combine(dir, HarmonyName + ".dll");
                if (!File.Exists(path))
                {
                    Report(modName, logFile, HarmonyName + ".dll is missing from " + dir + ", so " + modName
                        + " does not start. Reinstall the mod with its Assemblies folder complete.");
                    return false;
                }
                AppDomain.CurrentDomain.AssemblyResolve += (s, e) => new AssemblyName(e.Name).Name == HarmonyName ? Assembly.LoadFrom(path) : null;
                Assembly.LoadFrom(path);
                return true;
            }
            catch (Exception e)
            {
                Report(modName, logFile, "Harmony could not be loaded: " + e.Message);
                return false;
            }
        }

        /// <summary>One line in <paramref name="logFile"/> in the temp folder; a failed write is ignored.</summary>
        public static void Report(string modName, string logFile, string message)
        {
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), logFile), DateTime.Now.ToString("HH:mm:ss") + "  " + modName + ": " + message + Environment.NewLine); }
            catch { /* log write can fail; ignore */ }
        }
    }
}
