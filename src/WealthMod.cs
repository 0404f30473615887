using RenriMex.NativeKit;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace AshWealth
{
    /// <summary>
    /// Wealth & Trade — entry point. Loads once, through whichever route wins: ApplyAll or
    /// StartFromLoader.
    /// </summary>
    public static class WealthMod
    {
        private const string ModId = "renrimex.wealth";
        private const string AppliedKey = "renrimex.wealth.applied";
        private static readonly object Gate = new object();
        // Older assembly names. An older install can still place an AshWealth assembly, which
        // loads alongside this copy and registers duplicate panels/commands — so Start stands
        // down if any of these is already present.
        private static readonly string[] OlderAssemblies = { "AshWealth" };

        public static void ApplyAll(string route)
        {
            Start(new NativeHost(ModId, route, Log, "Wealth & Trade"));
        }

        public static void StartFromLoader(Dictionary<string, object> spec)
        {
            Start(new DelegateHost(spec, Log));
        }

        public static void Start(IModHost2 host)
        {
            lock (Gate)
            {
                // AppDomain data is shared by every assembly in the process, so copies loaded from
                // different files see the same key.
                string already = AppDomain.CurrentDomain.GetData(AppliedKey) as string;
                if (already != null)
                {
                    // Two copies of this mod is never right: both would register panels,
                    // commands and hooks. The first copy wins.
                    if (already != host.Route)
                        Log("already started through the " + already + "; the copy loaded through the "
                            + host.Route + " stands down.");
                    return;
                }
                // An older copy of this mod is already loaded: stand down so game methods are not
                // patched twice, leaving the previously-loaded copy in charge.
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (Array.IndexOf(OlderAssemblies, a.GetName().Name) >= 0)
                    {
                        Log("an older copy of Wealth & Trade (" + a.GetName().Name + ", " + a.GetName().Version
                            + ") is already running, most likely installed through the RenriMex Hub; this copy stands down. "
                            + "Update Wealth & Trade in the Hub, or remove one copy.");
                        // Records the stand-down so later Start calls return at the first check
                        // without rescanning assemblies.
                        AppDomain.CurrentDomain.SetData(AppliedKey, "older copy");
                        return;
                    }
                }
                // Claimed inside the lock before initialising, so a concurrent second Start stands
                // down even if this initialisation later fails.
                AppDomain.CurrentDomain.SetData(AppliedKey, host.Route);
            }
            // Initialisation runs outside the lock, so an exception here is logged and never
            // blocks other callers.
            try
            {
                Log("Wealth & Trade initialising through the " + host.Route + "…");
                // The patches live as [GamePatch] attributes in the patch files and are applied in one line.
                GamePatches.Apply(new Harmony(ModId), Assembly.GetExecutingAssembly());
                // Settings surface (its own guard: a host refusal must not cancel the rest of startup).
                try { WealthSettings.Declare(host); }
                catch (Exception se) { Log("[settings] skipped: " + se.GetType().Name + " — " + se.Message); }
                // Save key and blob version; the stored format must stay loadable under this version.
                host.RegisterSaveData("renrimex.wealth", TradeState.BlobVersion, TradeState.Save, TradeState.Load);
                host.Subscribe("DestinationDiscovered", TradeState.OnDestinationDiscovered);   // lazy route discovery, event-driven
                // Publish net worth / tier / standing; consume ui.text_scale for panel layout.
                try { WealthBroker.Install(host); }
                catch (Exception be) { Log("[broker] integration skipped: " + be.GetType().Name + " — " + be.Message); }
                // History updates Latest before WealthEvents reads it through Metric on the same
                // tick.
                host.OnGameTick(delegate
                {
                    CaravanAlert.EnsureRegistered();
                    WealthHistory.Tick();
                    WealthEvents.Tick();
                    WealthPanel.Tick();
                    // The raid is scored before TradeState retires a caravan whose people all fell,
                    // so an overrun caravan counts as lost.
                    CaravanRaid.Tick();
                    TradeState.Tick();
                    TradeRequests.Tick();
                    TradeConvoys.Tick();
                    TradePanel.Tick();
                    CaravanDialogue.Tick();
                    EventLetters.Tick();
                });
                // Developer-command-console commands. All outputs go to the log.
                host.AddDevCommand("Wealth", "Dump colony wealth breakdown", delegate { DumpWealth(); });
                host.AddDevCommand("Wealth", "Dump derived value table", delegate { WealthValue.DumpTable(true); });

                // ---------- TEST COMMAND-CONSOLE SHORTCUTS ----------
                host.AddDevCommand("Trade", "Add a test trade route (fake faction)", delegate { TradeState.DevAddTestRoute(); });
                host.AddDevCommand("Trade", "Send a caravan NOW", delegate { TradeState.DevSendCaravanNow(); });
                host.AddDevCommand("Trade", "Send Settler caravan", delegate { TradeState.DevSendFaction("settler"); });
                host.AddDevCommand("Trade", "Send Scavenger caravan", delegate { TradeState.DevSendFaction("scavenger"); });
                host.AddDevCommand("Trade", "Send Raider caravan", delegate { TradeState.DevSendFaction("raider"); });
                host.AddDevCommand("Trade", "Send Remnant caravan", delegate { TradeState.DevSendFaction("remnant"); });
                host.AddDevCommand("Trade", "Send Mechanoid caravan", delegate { TradeState.DevSendFaction("mechanoid"); });
                host.AddDevCommand("Trade", "Send Cultist caravan", delegate { TradeState.DevSendFaction("cultist"); });
                host.AddDevCommand("Trade", "Give +5000 credits", delegate { TradeState.DevGiveCredits(); });
                host.AddDevCommand("Trade", "Boost reputation (+15 all)", delegate { TradeState.DevBoostRep(); });
                host.AddDevCommand("Trade", "Spawn bundle of trade goods", delegate { TradeState.DevSpawnGoods(); });
                host.AddDevCommand("Trade", "Spawn goods for active contracts", delegate { TradeState.DevSpawnContractGoods(); });
                host.AddDevCommand("Trade", "Force ambush on a caravan", delegate { CaravanRaid.DevForceRaid(); });
                host.AddPlayerCommand("Trade", "Send all caravans home (unstick stranded traders)",
                    delegate { Log("[player] " + TradeState.SendAllCaravansHome()); });

                host.AddDevCommand("Trade", "Reset trade state", delegate { TradeState.DevReset(); });
                Log("Wealth & Trade ready. Taskbar button + trend panel ready (or press P); dev dump commands registered.");
            }
            catch (Exception e) { Log("Init failed: " + e); }
        }

        private static void DumpWealth()
        {
            Log(WealthModel.Compute().Describe());
        }

        // Diagnostic log writes: ignore failures (never let logging throw)
        internal static void Log(string m)
        {
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "ashwealth.log"), DateTime.Now.ToString("HH:mm:ss") + "  " + m + Environment.NewLine); }
            catch { /* log write can fail; ignore */ }
        }

    }
}
