namespace AshWealth
{
    /// <summary>Wealth-model weights (defaults 50 credits per colonist; 1 per item unit).</summary>
    public static class WealthWeights
    {
        /// <summary>
        /// The colonist default is 50 credits each; item units default to 1.
        /// </summary>
        public static float PerColonist = 50f;
        public static float PerItemUnit = 1f;
    }
}
