// A pawn is worth a flat base for having the body, plus a bonus for what they know:
//
//     pawn value = PawnBaseValue + SkillValueFactor * sum(level² over every skill)
//
// The sum runs over `Database<SkillDec>.List` so a new skill in a later patch
// changes the number instead of being silently ignored.

using RenriMex.NativeKit;
using Ascent.Entities;
using Dec;

namespace AshWealth
{
    public static class WealthPawn
    {
        public static float PawnBaseValue = 200f;
        public static float SkillValueFactor = 2f;

        /// <summary>
        /// A null human is worth nothing. Example: skills at 5 and 10 give 200 + 2 × (25 + 100) =
        /// 450.
        /// </summary>
        public static float Value(Human h)
        {
            if (h == null) return 0f;
            try
            {
                float sum = 0f;
                var tracker = h.Skills;
                // Without a skill tracker the sum stays 0, so the pawn is worth the flat base.
                if (tracker != null)
                    foreach (var sk in Database<SkillDec>.List)
                    {
                        int lvl = tracker.GetLevel(sk);
                        sum += lvl * lvl;
                    }
                return PawnBaseValue + SkillValueFactor * sum;
            }
            catch (System.Exception e)
            {
                WealthMod.Log("[pawn] value failed: " + e.Message);
                // A failure partway through drops any partial skill sum and falls back to the flat
                // base.
                return PawnBaseValue;
            }
        }
    }
}
