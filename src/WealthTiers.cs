/*
 * Maps a wealth total to a named tier with flavour text, using thresholds that rise with each
 * tier.
 */
namespace AshWealth
{
    public static class WealthTiers
    {
        public struct Tier
        {
            public int Index;
            public string Name;
            public float Min;      // inclusive lower bound
            public string Flavor;
        }

        public static readonly Tier[] All = new[]
        {
            new Tier { Index = 0, Name = "Struggling",  Min =      0f, Flavor = "Just scraping by." },
            new Tier { Index = 1, Name = "Getting By",  Min =  12000f, Flavor = "The colony has its feet under it." },
            new Tier { Index = 2, Name = "Established", Min =  25000f, Flavor = "Word of your settlement is spreading." },
            new Tier { Index = 3, Name = "Prosperous",  Min =  50000f, Flavor = "A prize worth the notice of others." },
            new Tier { Index = 4, Name = "Wealthy",     Min = 100000f, Flavor = "Wealth like this does not go unwatched." },
            new Tier { Index = 5, Name = "Opulent",     Min = 200000f, Flavor = "A jewel of the wastes — and a target." },
        };

        /// <summary>
        /// Keeps the last tier whose Min is at or below total, so the thresholds must stay in
        /// ascending order. For example, 30000 clears 0, 12000 and 25000 but not 50000, which gives
        /// Established. A negative or NaN total passes no check and falls back to All[0].
        /// </summary>
        public static Tier Of(float total)
        {
            var t = All[0];
            for (int i = 0; i < All.Length; i++)
                if (total >= All[i].Min) t = All[i];
            return t;
        }
    }
}
