/*
 * Drives the trading features through the shared game's console and UI. It covers discovered
 * locations becoming routes, caravans arriving, staying and leaving, the marker dialogue, staged
 * deals with their price and balance checks, the trade alert, game dialogs turned into letters,
 * standing bands and the dev helpers. Each test begins with Fresh, so there are no caravans,
 * letters or windows and time is running. The tests then mix console lines, clicks on buttons
 * found by their text in the ui dump, and direct calls to TradeState, FactionRep and the other
 * static classes, whose state persists between tests.
 */
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Ascent.UI;
using Ascent.Worlds;
using Dec;
using Xunit;
using static AshWealth.Tests.GameFixture;

namespace AshWealth.Tests
{
    [Collection("game")]
    public sealed class TradeTests
    {
        private readonly GameFixture _game;
        public TradeTests(GameFixture game) { _game = game; _game.Fresh(); }

        /// <summary>
        /// Hides the fixture's Item of the same name; both look the item up in the database by
        /// name.
        /// </summary>
        private static ItemDec Item(string name) => Database<ItemDec>.Get(name);
        /// <summary>
        /// Counts spawned humans of the player faction on the active map; the letters test compares
        /// this count before and after the recruits.
        /// </summary>
        private static int Colonists() => World.Active.ActiveMap.GetSpawnedEntities<Human>().Count(h => h.Faction == FactionDecOf.Player);

        [Fact]
        public void J7_an_accepted_discovery_adds_a_route_with_the_faction_its_text_names()
        {
            // The words "bandits and outlaws" in the description lead to the raider faction.
            _game.Run("discover Ash Hollow | a camp of bandits and outlaws", "tick 1");
            // The discovery arrives as a letter; the click matches its button by the start of its
            // text.
            _game.Click("Discovered a new lo");
            Assert.Contains("route added: Ash Hollow (raider)", _game.Click("Accept"));
            // Accepting the letter schedules the next caravan arrival for a later day.
            Assert.True(TradeState.NextArrivalDay > TradeState.Now());
            _game.Cmd("Add a test trade route");
            // Routes keep the order they were added: the discovered raider route, then the test
            // route's settler.
            Assert.Equal(new[] { "raider", "settler" }, TradeState.Routes.Select(r => r.Faction));
        }

        [Fact]
        public void Discovery_takes_the_first_keyword_group_ignores_a_known_name_and_names_a_blank_one()
        {
            // Each pair is a label and a description; the expected list shows that the repeated
            // Old Fort is skipped, a blank label becomes Unknown Location, and entries with an
            // empty description still get a faction.
            foreach (var (label, desc) in new[] { ("Old Fort", "bandit garrison"), ("Spire", "a shrine of the augmented"), ("Scrapyard", ""),
                                                  ("Checkpoint 9", ""), ("Hive", "drone factory"), ("Greenhollow", "farmers"), ("Old Fort", "a cult"), (" ", null) })
                TradeState.OnDestinationDiscovered(new { Label = label, Description = desc });
            Assert.Equal(new[] { "Old Fort/raider", "Spire/cultist", "Scrapyard/scavenger", "Checkpoint 9/remnant", "Hive/mechanoid", "Greenhollow/settler", "Unknown Location/settler" },
                TradeState.Routes.Select(r => r.Name + "/" + r.Faction));
        }

        [Fact]
        public void J8_caravans_arrive_on_schedule_stay_depart_and_go_home_on_command()
        {
            _game.Cmd("Add a test trade route");
            // Sixty frames are enough for the first scheduled arrival on the new route.
            string arrived = _game.Run("tick 60");
            Assert.Contains("caravan arrived from Test Settler Outpost 1", arrived);
            var car = TradeState.Caravans.Single();
            // After an arrival, the next one is scheduled more than two days ahead.
            Assert.True(TradeState.NextArrivalDay > TradeState.Now() + 2);
            // A caravan group of four spawns on the map.
            Assert.Equal(4, car.Group.Agents.Count(a => a.IsSpawned));
            // Setting the depart day to now makes the next frame end the visit.
            car.DepartDay = TradeState.Now();
            Assert.Contains("departed (visit over)", _game.Run("tick 1"));
            // After 25 more frames, no pawn is listed as visiting, so the departed group has left
            // the map.
            Assert.DoesNotContain("visiting", _game.Run("tick 25", "pawns"));
            // The send commands skip the schedule; caravans appear one per faction, in the order
            // sent.
            foreach (string f in new[] { "Settler", "Scavenger", "Raider", "Remnant", "Mechanoid", "Cultist" }) _game.Cmd("Send " + f + " caravan");
            Assert.Equal(new[] { "settler", "scavenger", "raider", "remnant", "mechanoid", "cultist" }, TradeState.Caravans.Select(c => c.Faction));
            // All six are sent home at once, and the list empties at once.
            Assert.Contains("[player] Sent 6 visiting group(s) on their way", _game.Cmd("Send all caravans home"));
            Assert.Empty(TradeState.Caravans);
            Assert.DoesNotContain("visiting", _game.Run("tick 25", "pawns"));
        }

        [Fact]
        public void J8_a_lost_leader_is_succeeded_and_a_caravan_with_no_one_left_is_gone()
        {
            var car = _game.SendCaravan();
            string first = car.LeaderName;
            // Killing the leader makes the next frame pick a successor from the same group.
            Assert.Contains("leader lost, ", _game.Run("kill " + first, "tick 1"));
            Assert.NotEqual(first, car.LeaderName);
            // ToList takes a copy of the spawned agents before each is killed by full name.
            foreach (var a in car.Group.Agents.Where(a => a.IsSpawned).ToList()) _game.Run("kill " + ((Human)a).Name.FullName);
            Assert.Contains("departed (no one left)", _game.Run("tick 1"));
        }

        [Fact]
        public void J9_a_marker_opens_the_dialogue_which_pauses_time_answers_and_dismisses()
        {
            var car = _game.SendCaravan("Mechanoid");
            // Clicking the first marker opens the caravan dialogue.
            _game.Click("⚑ ");
            string ui = _game.Run("ui");
            Assert.Contains("== AshCaravanDialogue", ui);
            Assert.Contains("Mechanoid Caravan", ui);
            Assert.True(World.Active.Time.IsPaused);
            _game.Click("Any news from the road?");
            // A mechanoid's news line begins with one of these two prefixes.
            Assert.Matches("\"(AUTO-FACTORY OUTPUT|OBSERVATION: UNITS)", _game.Run("ui"));
            // Closing without dismissing starts time again and leaves the caravan tradable, so its
            // marker can open the dialogue a second time.
            _game.Click("Close   —   keep them here");
            Assert.False(World.Active.Time.IsPaused);
            _game.Click("⚑ ");
            // Dismissing ends trade with the caravan and leaves time running.
            Assert.Contains("dismissed by the player", _game.Click("Safe travels."));
            Assert.False(TradeState.CanTradeWith(car));
            Assert.False(World.Active.Time.IsPaused);
        }

        [Fact]
        public void J10_a_staged_deal_is_previewed_confirmed_and_reset()
        {
            TradeState.Credits = 3000;
            var car = _game.SendCaravan();
            // One unit is bought of the first stocked ware that is not steel, so steel is only
            // ever sold here.
            var (ware, stock) = car.StockItems().First(s => s.dec.DecName != "Steel");
            int wareBefore = TradeState.ColonyCountOf(ware), steelBefore = TradeState.ColonyCountOf(Item("Steel")), carBefore = car.Credits;
            _game.Click("⚑ ");
            _game.Click("What are you selling?");
            // On the ware's row, ‹ stages one unit to buy, and on the steel row below, ›› stages
            // ten to sell; exact matching keeps ‹ from also matching ››.
            _game.Click("‹", after: "\n   " + ware.Label + "\n", exact: true);
            _game.Click("››", after: "\n   Steel\n", exact: true);
            // The preview shows 3000 − buy + sell, with thousands separators from n0.
            int buy = TradeState.BuyPrice("settler", ware), sell = 10 * TradeState.SellPrice("settler", Item("Steel"));
            string ui = _game.Run("ui");
            Assert.Contains($"You: 3,000  →  {3000 - buy + sell:n0} cr", ui);
            Assert.Contains("Deal ready.", ui);
            _game.Click("Confirm Deal");
            Assert.Equal((3000 - buy + sell, carBefore + buy - sell), (TradeState.Credits, car.Credits));
            Assert.Equal((wareBefore + 1, steelBefore - 10, stock - 1), (TradeState.ColonyCountOf(ware), TradeState.ColonyCountOf(Item("Steel")), car.Stock[ware.DecName]));
            // Settler standing stands at 56 after the completed deal.
            Assert.Equal(56, FactionRep.Get("settler"));
            // With no caravan credits left, staging another ten steel for sale cannot be paid for,
            // so the deal is blocked.
            car.Credits = 0;
            _game.Click("››", after: "\n   Steel\n", exact: true);
            Assert.Contains("Caravan can't afford that.", _game.Run("ui"));
            Assert.Contains("Confirm Deal (disabled)", _game.Run("ui"));
            // Only a Reset button after the Confirm Deal line is clicked, and it clears the staged
            // deal.
            _game.Click("Reset", after: "Confirm Deal");
            Assert.Contains("Adjust quantities to stage a deal.", _game.Run("ui"));
        }

        [Fact]
        public void Prices_follow_value_standing_demand_and_supply()
        {
            // Restore replaces all standings, fixing the two values that the expected prices
            // depend on.
            FactionRep.Restore(new Dictionary<string, int> { ["scavenger"] = 50, ["settler"] = 100 });
            // Scavengers at neutral standing: a surplus of materials makes steel cheaper; they want medicine.
            Assert.Equal((4, 1, 7, 137), (TradeState.BuyPrice("scavenger", Item("Steel")), TradeState.SellPrice("scavenger", Item("Steel")),
                                          TradeState.SellPrice("scavenger", Item("Medicine")), TradeState.BuyPrice("scavenger", Item("Knife"))));
            // Full standing with settlers: 18% off buying and 18% more selling; they pay 1.25× for medicine.
            Assert.Equal((4, 10, 13), (TradeState.BuyPrice("settler", Item("Steel")), TradeState.SellPrice("settler", Item("Medicine")), TradeState.BuyPrice("settler", Item("Medicine"))));
        }

        [Fact]
        public void A_deal_is_refused_past_stock_holdings_or_either_balance_or_once_the_caravan_is_gone()
        {
            TradeState.Credits = 100;
            var car = _game.SendCaravan();
            var (ware, stock) = car.StockItems().First();
            var steel = Item("Steel");
            // Previews a one-line deal: a positive count buys from the caravan, and a negative one
            // sells from the colony.
            bool Ok(ItemDec d, int n) => TradeState.Preview(car, new Dictionary<ItemDec, int> { [d] = n }).ok;
            Assert.True(Ok(steel, -5));
            // Buying one more than the caravan stocks is refused.
            Assert.False(Ok(ware, stock + 1));
            Assert.False(Ok(steel, -(TradeState.ColonyCountOf(steel) + 1)));
            // No one holds Unheld, so even one unit cannot be sold.
            Assert.False(Ok(Unheld, -1));
            car.Credits = 2;
            // A caravan with 2 credits cannot pay for five steel.
            Assert.False(Ok(steel, -5));
            car.Credits = 5000;
            // Buying a knife is refused even while the caravan has plenty of credits, and
            // ExecuteDeal refuses the same deal outright.
            Assert.False(Ok(Item("Knife"), 1));
            Assert.False(TradeState.ExecuteDeal(car, new Dictionary<ItemDec, int> { [Item("Knife")] = 1 }));
            TradeState.Dismiss(car);
            // After the dismissal, even the sale accepted above is refused.
            Assert.False(Ok(steel, -5));
        }

        [Fact]
        public void J14_the_caravan_alert_shows_while_one_can_trade_and_cycles_the_camera_through_leaders()
        {
            Assert.Contains("no alerts", _game.Run("alerts"));
            var a = _game.SendCaravan();
            var b = _game.SendCaravan("Raider");
            Assert.Contains("[1] Trade caravan (Neutral)", _game.Run("alerts"));
            // Each "alert 1" selects the next caravan leader and moves the camera over it; the
            // third call returns to the first.
            Assert.Contains("selected: " + a.LeaderName + "; camera over (" + a.LeaderPawn.PositionWorld.X, _game.Run("alert 1"));
            Assert.Contains("selected: " + b.LeaderName + "; camera over (" + b.LeaderPawn.PositionWorld.X, _game.Run("alert 1"));
            Assert.Contains("selected: " + a.LeaderName, _game.Run("alert 1"));
            // Downing both leaders clears the alert, so it counts only caravans that can still
            // trade.
            _game.Run("down " + a.LeaderName, "down " + b.LeaderName);
            Assert.Contains("no alerts", _game.Run("alerts"));
        }

        [Fact]
        public void J15_game_dialogs_become_letters_accept_runs_the_game_handler_and_decline_drops_it()
        {
            int before = Colonists();
            // Two recruit dialogs become letters; the tick lets them appear.
            _game.Run("recruit Dana Voss", "recruit Eli Park", "tick 1");
            string ui = _game.Run("ui");
            Assert.Contains("== AshEventLetters", ui);
            Assert.DoesNotContain("(accepted)", ui);
            _game.Click("✉ New Recruit");
            Assert.Contains("Dana Voss asks to join", _game.Run("ui"));
            // Accepting runs the game's own join handler.
            Assert.Contains("Dana Voss joined the colony", _game.Click("Accept"));
            _game.Run("tick 1");
            // The second recruit's letter is declined, so only one colonist is added.
            _game.Click("✉ New Recruit");
            _game.Click("Decline");
            Assert.Equal(before + 1, Colonists());
            // The letters window goes away once no letter is left.
            Assert.DoesNotContain("AshEventLetters", _game.Run("tick 1", "ui"));
        }

        [Fact]
        public void J16_standing_has_bands_with_a_notice_on_a_change_and_a_boost_for_all()
        {
            // The band edges: 20 and 39 are both Wary, and 40 starts Neutral.
            Assert.Equal(new[] { "Hostile", "Wary", "Wary", "Neutral", "Friendly", "Trusted" }, new[] { 0, 20, 39, 40, 60, 80 }.Select(FactionRep.TierName));
            // The boost adds to every faction; settler goes from 55 to 70.
            Assert.Contains("[rep] settler 55→70 (+15)", _game.Cmd("Boost reputation (+15 all)"));
            // The last band crossed shows; a change within a band adds no notice.
            Assert.Contains("Mechanoid standing: Friendly", _game.Run("ui"));
            // Settler moves from 70 to 74 and stays Friendly, so the Mechanoid notice still shows.
            FactionRep.Add("settler", 4);
            Assert.Contains("Mechanoid standing: Friendly", _game.Run("ui"));
            // Cultist standing drops thirty into Wary, and that notice replaces the earlier one.
            FactionRep.Add("cultist", -30);
            Assert.Contains("Tech Cultist standing: Wary\n   You've soured relations.", _game.Run("ui"));
            FactionRep.Add("raider", -90);
            // Standing stops at 0 however far it is pushed down.
            Assert.Equal(0, FactionRep.Get("raider"));
            FactionRep.Add("settler", 90);
            // Standing stops at 100 however far it is pushed up.
            Assert.Equal(100, FactionRep.Get("settler"));
            // Better standing brings contracts sooner, within ±30%; raiders' standing climbs at a quarter.
            Assert.Equal((0.7f, 1.06f, 0.25f), (FactionRep.FrequencyMul(new[] { "settler" }), FactionRep.FrequencyMul(new string[0]), FactionRep.GainMul("raider")));
        }

        [Fact]
        public void J20_dev_helpers_give_credits_spawn_goods_and_reset()
        {
            int steel = TradeState.ColonyCountOf(Item("Steel"));
            Assert.Contains("+5000 cr → 5000", _game.Cmd("Give +5000 credits"));
            // Fourteen trade goods at a hundred each, so steel rises by exactly 100.
            Assert.Contains("spawned 100× each of 14 trade goods", _game.Cmd("Spawn bundle of trade goods"));
            Assert.Equal(steel + 100, TradeState.ColonyCountOf(Item("Steel")));
            _game.Cmd("Add a test trade route");
            _game.Cmd("Reset trade state");
            // After the reset, credits and routes are zero and the next arrival day is −1.
            Assert.Equal((0, 0, -1.0), (TradeState.Credits, TradeState.Routes.Count, TradeState.NextArrivalDay));
        }
    }
}
