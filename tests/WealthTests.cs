/*
 * Each test drives one shared running game through the fixture: it starts from a fresh game, sends
 * console commands with Cmd or Run, clicks UI text, and checks the returned logs and UI dumps or
 * the values the wealth classes compute. Together the tests cover derived item values, categories,
 * tiers, history milestones, the wealth panel, published capabilities and the Russian locale.
 * Several tests change shared state such as credits, UI scale or language, so they restore it or
 * reset the game before the next test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascent.Entities;
using Ascent.UI;
using Ascent.Worlds;
using Dec;
using Godot;
using Xunit;
using static AshWealth.Tests.GameFixture;

namespace AshWealth.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection share one GameFixture instance and never run in parallel,
    /// so each game command here acts on a single live game.
    /// </summary>
    [Collection("game")]
    public sealed class WealthTests
    {
        private readonly GameFixture _game;
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so Fresh runs before each test.
        /// </summary>
        public WealthTests(GameFixture game) { _game = game; _game.Fresh(); }

        [Fact]
        public void J4_the_breakdown_and_the_value_table_are_dumped_to_the_log()
        {
            string dump = _game.Cmd("Dump colony wealth breakdown");
            // The regex fixes the colonist count at 3 and the stored item figure at 55; every
            // other number may vary.
            Assert.Matches(@"net worth \d+  \|  colonists 3 \(value \d+\) \+ items \d+ \(loose \d+ / stored 55", dump);
            Assert.Contains("by category:  Colonists", dump);
            string table = _game.Cmd("Dump derived value table");
            // Each tag shows how a value was derived: an override, a recipe, a guess, or the
            // default.
            foreach (string how in new[] { "[override]  Steel", "[crafted ]  Knife", "[guess   ]  Gold", "[default ]  Rubber" }) Assert.Contains(how, table);
        }

        [Fact]
        public void Values_come_from_overrides_recipes_category_and_nutrition_slots_and_survive_cycles()
        {
            // Knife: (8 Steel at 3 + 15 work) × 1.35.
            Assert.Equal(52.65f, WealthValue.ValueOf(Item("Knife")), 2);
            // Bandage: the cheaper textile (2 Cloth at 2) + 4 work, × 1.35, over a yield of 2. Textiles,
            // like RawFood, has no child categories: that list is null.
            Assert.Equal(5.4f, WealthValue.ValueOf(Item("Bandage")), 2);
            // SimpleMeal: 0.5 nutrition takes 10 raw food at 0.05; the cheapest is worth 1, + 5 work.
            Assert.Equal(20.25f, WealthValue.ValueOf(Item("SimpleMeal")), 2);
            // Each of these two items needs the other as an ingredient, so pricing either one
            // walks into a cycle and must still end.
            var a = Database.Create<ItemDec>("TestCycleA");
            var b = Database.Create<ItemDec>("TestCycleB");
            a.Recipe = new Recipe { WorkAmount = 1, Ingredients = new Dictionary<ItemDec, int> { [b] = 1 } };
            b.Recipe = new Recipe { WorkAmount = 1, Ingredients = new Dictionary<ItemDec, int> { [a] = 1 } };
            // B meets A again mid-pricing and takes its guess (1): B = 2 × 1.35, A = (B + 1) × 1.35.
            Assert.Equal((2.7f + 1f) * 1.35f, WealthValue.ValueOf(a), 2);
        }

        [Fact]
        public void Categories_structures_and_colonists_are_valued_by_their_rules()
        {
            // Classify results are compared in order, item by item, so Knife must give Weapons and
            // Bandage must give Other.
            Assert.Equal(new[] { WealthCat.Weapons, WealthCat.Apparel, WealthCat.Food, WealthCat.Materials, WealthCat.Other },
                new[] { "Knife", "BasicClothes", "SimpleMeal", "Steel", "Bandage" }.Select(n => WealthCategories.Classify(Item(n))));
            var bed = Database<EntityDec>.Get("Bed");
            var wall = Database<EntityDec>.Get("Wall");
            Assert.Equal((WealthCat.Furniture, WealthCat.Buildings), (WealthCategories.ClassifyStructure(bed), WealthCategories.ClassifyStructure(wall)));
            // 5 StoneBlocks at 1 + 10 work, × 1.35; a dec that isn't buildable is worth nothing.
            Assert.Equal(20.25f, WealthCategories.StructureValue(wall), 2);
            // Steel is an item, not a buildable structure, so by the rule above its structure
            // value is zero.
            Assert.False(WealthCategories.IsBuildable(Item("Steel")));
            var cleo = World.Active.ActiveMap.GetSpawnedEntities<Human>().Single(h => h.Name.First == "Cleo");
            // Shooting 9, Construction 4: 200 + 2 × (81 + 16).
            Assert.Equal(394f, WealthPawn.Value(cleo));
            var b = WealthModel.Compute();
            // The four parts must add up to net worth within 0.5, which leaves room for float
            // rounding.
            Assert.Equal(b.ItemValue + b.StructValue + b.PawnValue + b.CreditValue, b.NetWorth, 0.5);
            // The category values, leaving out Credits, must add up to net worth minus credits, so
            // every non-credit value falls into exactly one category.
            Assert.Equal(b.NetWorth - b.CreditValue, WealthCategories.Order.Where(c => c != WealthCat.Credits).Sum(b.CategoryValue), 0.5);
        }

        [Fact]
        public void Tiers_take_the_last_minimum_reached()
        {
            // The values sit on each side of a tier boundary: 11999 stays Struggling and 12000
            // reaches Getting By. A value of -5, below every minimum, still gives the first tier.
            Assert.Equal(new[] { "Struggling", "Struggling", "Getting By", "Established", "Prosperous", "Opulent" },
                new[] { -5f, 11999f, 12000f, 49999f, 50000f, 1e6f }.Select(v => WealthTiers.Of(v).Name));
        }

        /// <summary>A new world from a save of the present one: history and tiers start over.</summary>
        private void NewColony()
        {
            // GetTempFileName creates an empty file, and the save then writes into it. After the
            // load, 100 ticks run before the caller reads the history.
            string save = Path.GetTempFileName();
            _game.Run("save " + save, "load " + save, "tick 100");
        }

        [Fact]
        public void J5_history_marks_a_milestone_and_a_banner_when_the_colony_reaches_a_higher_tier()
        {
            NewColony();
            float worth = WealthHistory.Latest.NetWorth;
            // The first tier whose minimum is above current worth. For a worth of 10000 that is
            // Getting By at 12000, and the credits added come to 2000 + 100, which lifts worth 100
            // past that minimum.
            var next = WealthTiers.All.First(t => t.Min > worth);
            TradeState.Credits += (int)(next.Min - worth) + 100;
            string log = _game.Run("tick 100");
            Assert.Contains("THRESHOLD reached tier " + next.Index, log);
            Assert.Contains("Your colony is now " + next.Name, _game.Run("ui"));
            Assert.Equal(next.Name, WealthHistory.Milestones.Last().Name);
            // At least two samples must exist: one from before the jump in credits and one from
            // after it.
            Assert.True(WealthHistory.Samples.Count >= 2);
        }

        [Fact]
        public void J6_the_panel_opens_from_the_key_and_the_button_and_its_legend_and_buttons_work()
        {
            _game.Run("key P", "tick 60");
            string ui = _game.Run("ui");
            Assert.Contains("(AshWealthButton: Colony Wealth) (on)", ui);
            // The panel dump must begin with the title, a credit total that may have thousands
            // separators, and the no-routes line, in that order.
            Assert.Matches(@"== AshWealthPanel\n   COLONY WEALTH\n   [\d,]+ cr\n   No trade routes", ui);
            Assert.Contains("Tier: ", ui);
            Assert.Contains("▸ Total  ", ui);
            // The chart must report at least 3 points.
            Assert.Matches(@"~ line, ([3-9]|\d\d+) points", ui);
            _game.Click("Weapons  ");
            ui = _game.Run("tick 1", "ui");
            Assert.Contains("WEAPONS", ui);
            Assert.Contains("▸ Weapons  ", ui);
            _game.Click("Send Convoy");
            Assert.Contains("== AshConvoyPanel", _game.Run("ui"));
            ConvoyPanel.Close();
            // A caravan is sent first so that Send Caravans Home has something to recall and the
            // list ends up empty.
            _game.SendCaravan();
            _game.Click("Send Caravans Home");
            Assert.Contains("Caravans sent home", _game.Run("ui"));
            Assert.Empty(TradeState.Caravans);
            _game.Click("AshWealthButton");
            Assert.DoesNotContain("AshWealthPanel", _game.Run("ui"));
            // Key P toggles the panel: the first press opens it and the next press closes it.
            _game.Run("key P");
            Assert.True(WealthPanel.IsOpen);
            _game.Run("tick 1", "key P");
            Assert.False(WealthPanel.IsOpen);
            // Grouped with the game's toggles: opening another of its panels closes this one.
            _game.Run("tick 1", "key P");
            Assert.Contains("Colonists panel opened", _game.Click("Colonists"));
            Assert.False(WealthPanel.IsOpen);
            // A second click closes the Colonists panel again.
            _game.Click("Colonists");
            // A large series whose spread is under 0.2% of its peak stays inside the plot.
            TradeState.Credits = 100000;
            NewColony();
            TradeState.Credits -= 100;
            _game.Run("tick 20", "key P");
            _game.Click("Total  ");
            _game.Run("tick 1");
            // Yields a node and then all of its descendants, with each parent ahead of its
            // children.
            static IEnumerable<Node> All(Node n) => n.GetChildren().SelectMany(All).Prepend(n);
            var wash = All(GameUI.Instance.GetNodeOrNull("AshWealthPanel")).OfType<Polygon2D>().Single().Polygon;
            // Every vertex of the single polygon must lie between 0 and the Y of its first vertex,
            // so the filled area stays inside the plot.
            Assert.All(wash, p => Assert.InRange(p.Y, 0f, wash[0].Y));
        }

        [Fact]
        public void J17_capabilities_are_published_and_the_text_scale_grows_the_panels()
        {
            Assert.Matches(@"colony\.net_worth\.total 1 = \d+", _game.Run("query renrimex.wealth colony.net_worth.total 1"));
            // The tier is a single digit from 0 to 5, one for each of the six tiers.
            Assert.Matches(@"colony\.net_worth\.tier 1 = [0-5]\n", _game.Run("query renrimex.wealth colony.net_worth.tier 1"));
            Assert.Contains("settler=70", _game.Run("tick 300", "cmd 12", "tick 300", "query renrimex.wealth faction.standing 1"));
            // The panel is closed and reopened so it is rebuilt at the current scale, and then the
            // width of its first child is read.
            float Width() { _game.ClosePanel(); _game.Run("key P"); return ((Control)GameUI.Instance.GetNodeOrNull("AshWealthPanel").GetChildren()[0]).Size.X; }
            float before = Width();
            // The finally block puts the scale back to 1 and closes the panel, so later tests
            // sharing the fixture see the default size.
            try
            {
                Assert.Contains("UI scale is now 1.50x", _game.Run("publish renrimex.optics ui.text_scale 1 1.5", "tick 120"));
                // At scale 1.5 the width must be 1.5 times the width measured before, to one
                // decimal place.
                Assert.Equal(before * 1.5f, Width(), 1);
                // Out of range is clamped; a value that isn't a number is a failed read and gives 1.
                Assert.Contains("UI scale is now 3.00x", _game.Run("publish renrimex.optics ui.text_scale 1 9", "tick 120"));
                Assert.Contains("UI scale is now 1.00x", _game.Run("publish renrimex.optics ui.text_scale 1 big", "tick 120"));
            }
            finally { _game.Run("publish renrimex.optics ui.text_scale 1 1", "tick 120"); _game.ClosePanel(); }
        }

        [Fact]
        public void Published_values_fall_back_on_a_throw_or_a_refusal_and_are_kept_for_their_window()
        {
            // The host is built with test strings and a callback that does nothing.
            var host = new RenriMex.NativeKit.NativeHost("test", "test", _ => { }, "test");
            int calls = 0;
            // The getter returns -1, which validate rejects, so the query gives the fallback 7.0.
            // That result stays cached for 50 ticks.
            host.PublishCapability("test", "refused", 1, () => { calls++; return -1.0; }, 7.0, validate: v => v >= 0, freshForTicks: 50);
            host.PublishCapability<double>("test", "throws", 1, () => throw new System.Exception("no"), 3.0);
            Assert.True(host.TryQuery("test", "refused", 1, out double refused));
            // The value is published as a double but read as a float. The getter throws, so the
            // fallback 3.0 comes back as 3f.
            Assert.True(host.TryQuery("test", "throws", 1, out float thrown));
            Assert.Equal((7.0, 3f), (refused, thrown));
            host.TryQuery("test", "refused", 1, out refused);
            // The second query falls inside the fresh window, so it is served without calling the
            // getter again.
            Assert.Equal(1, calls);
            // A name that was never published makes the query return false.
            Assert.False(host.TryQuery("test", "missing", 1, out double _));
        }

        [Fact]
        public void J19_Russian_loads_the_locale_file_and_without_it_the_text_stays_English()
        {
            // The outer finally sets the language back to English and closes the panel, whatever
            // fails inside.
            try
            {
                _game.Run("lang Russian", "key P");
                string ui = _game.Run("ui");
                Assert.Contains("БОГАТСТВО КОЛОНИИ", ui);
                Assert.Contains("⇢  Отправить обоз", ui);
                Assert.Equal("Доверие", FactionRep.TierName(90));
                _game.ClosePanel();
                // The locale file sits in a locale folder two directory levels above the mod
                // assembly.
                string file = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(typeof(WealthMod).Assembly.Location)), "locale", "ru.tsv");
                // The file is moved away only for the next call, and the inner finally moves it
                // back before anything else runs.
                File.Move(file, file + ".away");
                try { Assert.Contains("Russian text stays English", _game.Run("lang Russian")); }
                finally { File.Move(file + ".away", file); }
                _game.Run("tick 1", "key P");
                // Because the Russian load failed, the panel title stays English.
                Assert.Contains("COLONY WEALTH", _game.Run("ui"));
            }
            finally { _game.Run("lang English"); _game.ClosePanel(); }
        }
    }
}
