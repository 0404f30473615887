using System;
using System.Runtime.CompilerServices;
using RenriMex.NativeKit;

namespace AshWealth.Native
{
    // Entry point: the game loads this Dec and calls PostLoad once the database is ready.
    public class Bootstrap : Dec.Dec
    {
        /// <summary>
        /// Start runs only when Ensure succeeds. Any failure is written to the log rather than
        /// thrown into the game's loader.
        /// </summary>
        public override void PostLoad(Action<string> reporter)
        {
            try
            {
                if (HarmonyHome.Ensure("Wealth & Trade", "ashwealth.log"))
                    Start();
            }
            catch (Exception e)
            {
                HarmonyHome.Report("Wealth & Trade", "ashwealth.log", "could not start: " + e);
            }
        }

        /// <summary>
        /// Keeping Start separate means the JIT resolves what it references only when it is called,
        /// so a load failure lands in PostLoad's catch.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Start()
        {
            WealthMod.ApplyAll("game mod loader");
        }
    }
}
