/*
 * Drives the shared game fixture the way a player would, through clicks on labelled buttons,
 * console commands, ticks and printed UI text. The tests check faction contracts, trade convoys
 * and caravan ambushes by their log lines, credits, standings and cooldowns. They write to static
 * state such as TradeState.Credits and WealthTunables, and every tunable they change is put back
 * in a finally block, so a failed assertion does not leak into later tests.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Ascent.Entities;
using Ascent.Worlds;
using Dec;
using Xunit;
using static AshWealth.Tests.GameFixture;

namespace AshWealth.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another. These tests need that because they
    /// all change the same static game state.
    /// </summary>
    [Collection("game")]
    public sealed class ContractConvoyRaidTests
    {
        private readonly GameFixture _game;
        /// <summary>
        /// xUnit builds a new instance for every test, so Fresh runs once before each test body.
        /// </summary>
        public ContractConvoyRaidTests(GameFixture game) { _game = game; _game.Fresh(); }

        /// <summary>
        /// Raiders are picked out by their faction's dec name. A human with no faction is dropped
        /// by the null check instead of throwing.
        /// </summary>
        private static List<Human> Raiders()
            => World.Active.ActiveMap.GetSpawnedEntities<Human>().Where(h => h.Faction?.DecName == "Raiders").ToList();

        [Fact]
        public void J11_a_contract_from_the_dialogue_is_delivered_once_the_goods_are_held_then_the_faction_cools_off()
        {
            // Credits start at zero so that the check after delivery can compare them exactly with
            // the contract's reward.
            TradeState.Credits = 0;
            _game.SendCaravan();
            _game.Click("⚑ ");
            _game.Click("Got work for us?");
            var c = TradeRequests.ActiveFor("settler");
            Assert.NotNull(c);
            _game.Click("Close   —   keep them here");
            // Without the goods the contract cannot be fulfilled, and it stays active for the
            // delivery below.
            Assert.False(TradeRequests.Fulfill(c));
            _game.Cmd("Spawn goods for active contracts");
            _game.Click("⚑ ");
            Assert.Contains($"[req] fulfilled settler: +{c.RewardCredits} cr, +10 rep", _game.Click("★ Deliver"));
            Assert.Equal((c.RewardCredits, 65), (TradeState.Credits, FactionRep.Get("settler")));
            // The cooldown after a delivery is expected to fall between 18 and 27 days.
            Assert.InRange(TradeRequests.CooldownDaysLeft("settler", TradeState.Now()), 18, 27);
            _game.Click("Close   —   keep them here");
            _game.Click("⚑ ");
            Assert.Contains("\"No work right now — check back in ~", _game.Run("ui"));
        }

        [Fact]
        public void An_overdue_contract_expires_with_a_standing_loss_a_notice_and_a_cooldown()
        {
            // The deadline is a twentieth of a day away, so the ticks below are expected to pass
            // it.
            var c = new TradeRequests.Contract { Faction = "remnant", DecName = "Steel", Quantity = 5, RewardCredits = 100, RewardRep = 10, DeadlineDay = TradeState.Now() + 0.05 };
            TradeRequests.Accept(c);
            // An accepted contract blocks a new offer, and it is not yet a cooldown, which reads
            // as -1.
            Assert.Null(TradeRequests.RollOffer("remnant", TradeState.Now()));
            Assert.Equal(-1, TradeRequests.CooldownDaysLeft("remnant", TradeState.Now()));
            Assert.Contains("[req] remnant contract expired", _game.Run("tick 10"));
            Assert.Contains("Remnant contract expired", _game.Run("ui"));
            Assert.Equal(42, FactionRep.Get("remnant"));
            Assert.InRange(TradeRequests.CooldownDaysLeft("remnant", TradeState.Now()), 18, 27);
            // After expiry the faction is on cooldown, so it still makes no offer.
            Assert.Null(TradeRequests.RollOffer("remnant", TradeState.Now()));
        }

        [Fact]
        public void J12_a_convoy_takes_the_staged_goods_and_returns_with_credits_standing_and_a_letter()
        {
            TradeState.Credits = 0;
            _game.Cmd("Add a test trade route");
            // The colony's stock is counted before the convoy takes it. The expected proceeds are
            // computed from this count.
            int have = TradeState.ColonyCountOf(Item("Medicine"));
            _game.Run("key P");
            _game.Click("Send Convoy");
            // Nothing is staged yet, so the dispatch button is expected to show as disabled.
            Assert.Contains("Dispatch Convoy (disabled)", _game.Run("ui"));
            // The "all" button is found by its exact label on the Medicine row, so buttons with
            // the same label on other rows are not clicked.
            _game.Click("all", after: "\n   Medicine\n", exact: true);
            // 12 × 0.85 × 1.25 (settlers want medicine) rounds to 13 a unit.
            Assert.Contains($"Estimated proceeds: ~{have * 13:n0} cr", _game.Run("ui"));
            // Stepping to another destination keeps the staged count on its row.
            _game.Click("›", after: "Destination:", exact: true);
            Assert.Contains($"\n   Medicine\n   have {have:n0}\n   {have}\n", _game.Run("ui"));
            _game.Click("Dispatch Convoy");
            _game.ClosePanel();
            ConvoyPanel.Close();
            // Exactly one convoy is expected to be out after a single dispatch.
            var convoy = TradeConvoys.Active.Single();
            Assert.InRange(convoy.ReturnDay - convoy.DepartDay, 5, 9);
            Assert.Equal(0, TradeState.ColonyCountOf(Item("Medicine")));
            string log = "";
            // Caravans come by the new route meanwhile; no ambush on them may move credits or standing.
            WealthTunables.Ambushes = false;
            // The loop runs at most 10 batches of ticks and stops once the convoy is back. The
            // finally block turns ambushes on again even if a tick throws.
            try { for (int i = 0; i < 10 && TradeConvoys.Active.Count > 0; i++) log += _game.Run("tick 100"); }
            finally { WealthTunables.Ambushes = true; }
            bool ambushed = log.Contains("ambushed=True");
            Assert.Contains($"[convoy] returned from Test Settler Outpost 1: gross {have * 13}", log);
            // If the convoy was ambushed, it keeps 40 to 65 percent of the gross. For example,
            // with 20 units the gross is 260 credits and the credits land between 104 and 169.
            Assert.InRange(TradeState.Credits, ambushed ? have * 13 * 0.4 : have * 13, ambushed ? have * 13 * 0.65 : have * 13);
            Assert.Equal(58, FactionRep.Get("settler"));
            // One more tick is run before the UI is read, and the letter's title depends on
            // whether the convoy was attacked.
            Assert.Contains(ambushed ? "✉ Convoy attacked" : "✉ Convoy returned", _game.Run("tick 1", "ui"));
        }

        [Fact]
        public void A_convoy_needs_a_route_goods_it_can_take_and_a_free_slot()
        {
            var steel = new Dictionary<ItemDec, int> { [Item("Steel")] = 1 };
            Assert.False(TradeConvoys.CanDispatch);
            _game.Cmd("Add a test trade route");
            var route = TradeState.Routes[0];
            // A missing route, an empty cargo and an item the colony does not hold are each
            // refused.
            Assert.False(TradeConvoys.Dispatch(null, steel));
            Assert.False(TradeConvoys.Dispatch(route, new Dictionary<ItemDec, int>()));
            Assert.False(TradeConvoys.Dispatch(route, new Dictionary<ItemDec, int> { [Unheld] = 3 }));
            // Every free slot accepts one dispatch. Once MaxOut convoys are out, CanDispatch turns
            // false and a further dispatch fails.
            for (int i = 0; i < TradeConvoys.MaxOut; i++) Assert.True(TradeConvoys.Dispatch(route, steel));
            Assert.False(TradeConvoys.CanDispatch);
            Assert.False(TradeConvoys.Dispatch(route, steel));
        }

        /// <summary>A caravan settled in long enough to be ambushed, with a raid forced on it and spawned.</summary>
        private TradeCaravan Ambushed(string faction)
        {
            var car = _game.SendCaravan(faction);
            _game.Run("tick 40");
            _game.Cmd("Force ambush on a caravan");
            // A forced raid is expected to spawn six raiders on the very next tick.
            Assert.Contains($"[raid] spawned 6 raiders on {car.Faction} caravan", _game.Run("tick 1"));
            Assert.Contains("Raiders are attacking the caravan!", _game.Run("ui"));
            return car;
        }

        [Fact]
        public void J13_an_ambush_repelled_pays_credits_and_standing()
        {
            TradeState.Credits = 0;
            Ambushed("Remnant");
            // Each raider is killed through the console by its full name.
            foreach (var r in Raiders()) _game.Run("kill " + r.Name.FullName);
            _game.Run("tick 1");
            Assert.Contains("Ambush repelled!", _game.Run("ui"));
            // The reward for repelling the raid is expected to be between 300 and 699 credits.
            Assert.InRange(TradeState.Credits, 300, 699);
            Assert.Equal(54, FactionRep.Get("remnant"));
            // A world loaded from a day before that raid rolls its own ambushes without waiting for it.
            string save = System.IO.Path.GetTempFileName();
            _game.Run("save " + save);
            // The raid below happens 30 days after the save, so loading the save takes the world
            // back to before it.
            World.Active.Time.CurrentTime.TotalDays += 30;
            Ambushed("Remnant");
            _game.Run("load " + save);
            double stay = WealthTunables.StayDays;
            try
            {
                // A 40-day stay keeps the caravan on the map long enough for the raid roll.
                WealthTunables.StayDays = 40;
                _game.SendCaravan("Settler");
                string log = "";
                // The loop runs at most 100 steps of a quarter day, which is 25 in-game days,
                // while it waits for the raid warning.
                for (int i = 0; i < 100 && !log.Contains("[raid] telegraphed"); i++)
                {
                    World.Active.Time.CurrentTime.TotalDays += 0.25;
                    log += _game.Run("tick 1");
                }
                Assert.Contains("[raid] telegraphed on ", log);
            }
            finally { WealthTunables.StayDays = stay; }
        }

        [Fact]
        public void An_ambush_loses_the_caravan_when_all_fall_and_times_out_on_a_living_one()
        {
            var car = Ambushed("Settler");
            // Every member of the caravan is killed, which should end the raid as an overrun.
            foreach (var a in car.Group.Agents.ToList()) _game.Run("kill " + ((Human)a).Name.FullName);
            Assert.Contains("departed (overrun)", _game.Run("tick 1"));
            Assert.Contains("Caravan lost", _game.Run("ui"));
            Assert.Equal(51, FactionRep.Get("settler"));
            Assert.Empty(Raiders());
            double stay = WealthTunables.StayDays;
            try
            {
                // A 7-day stay makes the caravan time out during the raid. The checks expect
                // raiders still on the map after 200 ticks, gone after 60 more, and the reward
                // paid anyway.
                WealthTunables.StayDays = 7;
                TradeState.Credits = 0;
                Ambushed("Scavenger");
                _game.Run("tick 200");
                Assert.NotEmpty(Raiders());
                _game.Run("tick 60");
                Assert.Empty(Raiders());
                Assert.InRange(TradeState.Credits, 300, 699);
            }
            finally { WealthTunables.StayDays = stay; }
        }
    }
}
