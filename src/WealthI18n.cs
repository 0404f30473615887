// Russian localization: each English display string is wrapped in L(), and a flat en→ru map
// is loaded from a TSV file, with English as the fallback for any missing entry. The map
// loads on every language change through the WealthI18nGate patch below.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Ascent.Engine;
using RenriMex.NativeKit;
using HarmonyLib;

namespace AshWealth
{
    /// <summary>
    /// Runs after the game's localization has loaded for a language (at startup and on every
    /// in-game language change).
    /// </summary>
    [GamePatch(typeof(Localization), "LoadLocals")]
    internal static class WealthI18nGate
    {
        private static void Postfix(string currentId) { WealthI18n.SetLanguage(currentId); }
    }

    public static class WealthI18n
    {
        private static Dictionary<string, string> _map;
        private static bool _loadedThisLang;

        /// <summary>English source text → the current-language text, or the source when untranslated.</summary>
        public static string L(string en)
        {
            string ru;
            // A null input returns null.
            return (_map != null && en != null && _map.TryGetValue(en, out ru)) ? ru : en;
        }

        /// <summary>Translate the TEMPLATE, then format, so Russian word order survives arguments.</summary>
        public static string F(string enTemplate, params object[] args)
        {
            // If the translated template has bad placeholders, this falls back to the English
            // template. A bad English template still throws.
            try { return string.Format(L(enTemplate), args); } catch { return string.Format(enTemplate, args); }
        }

        /// <summary>
        /// Called from the LoadLocals postfix. Drops the current map, and for Russian loads the
        /// map from the mod's locale file; if the file is missing or unreadable the text stays English.
        /// </summary>
        internal static void SetLanguage(string currentId)
        {
            // Cleared first, so a failed or skipped load leaves English text rather than the
            // previous language's map.
            _loadedThisLang = false;
            _map = null;
            if (!string.Equals(currentId, "Russian", StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                // Two directory levels up: the parent of the folder that holds the assembly.
                string dir = Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                string path = Path.Combine(dir, "locale", "ru.tsv");   // installed under Mods/AshWealth/locale/
                if (!File.Exists(path)) { Log("i18n: " + path + " not found — Russian text stays English."); return; }
                var m = new Dictionary<string, string>();
                foreach (string raw in File.ReadAllLines(path))
                {
                    if (raw.Length == 0 || raw[0] == '#') continue;
                    int tab = raw.IndexOf('\t');
                    // Lines with no tab or an empty key are skipped.
                    if (tab <= 0) continue;
                    // Literal \n and \t escapes in the file become real newline and tab
                    // characters.
                    string en = raw.Substring(0, tab).Replace("\\n", "\n").Replace("\\t", "\t");
                    string ru = raw.Substring(tab + 1).Replace("\\n", "\n").Replace("\\t", "\t");
                    // An empty translation is skipped so the English text shows. With duplicate
                    // keys, the later line wins.
                    if (ru.Length > 0) m[en] = ru;
                }
                _map = m;
                _loadedThisLang = true;
                Log("i18n: loaded " + m.Count + " Russian string(s).");
            }
            catch (Exception e) { Log("i18n load failed: " + e.Message); }
        }

        // Diagnostic log writes: ignore failures (never let logging throw)
        internal static void Log(string m)
        {
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "ashwealth.log"), DateTime.Now.ToString("HH:mm:ss") + "  " + m + Environment.NewLine); }
            catch { /* log write can fail; ignore */ }
        }
    }
}
