/*
 * Checks that the mod's trade state survives a save and a load through the shared game's console,
 * and that a save with another version or unreadable data falls back to an empty state. Each test
 * builds the same colony with SaveColony, saves it to a temp file, then resets the trade state, so
 * the values asserted afterwards can only have come from the load. The constructor calls Fresh
 * first because every test in the collection shares one running game and its static mod state.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Ascent.Entities;
using Dec;
using Xunit;

namespace AshWealth.Tests
{
    [Collection("game")]
    public sealed class SaveTests
    {
        private readonly GameFixture _game;
        public SaveTests(GameFixture game) { _game = game; _game.Fresh(); }

        /// <summary>Saves a colony with credits, two routes, standing, a contract, a convoy and a visiting caravan.</summary>
        private (string File, string Leader) SaveColony()
        {
            TradeState.Credits = 1234;
            _game.Cmd("Add a test trade route");
            string leader = _game.SendCaravan("Scavenger").LeaderName;
            // The load test later reads raider standing back as 45, which proves the standing
            // table round-trips.
            FactionRep.Add("raider", 10);
            TradeRequests.Accept(TradeRequests.RollOffer("settler", TradeState.Now()));
            // Dispatch sends five steel down the first route, the test route added above; the
            // assert guards that a convoy really exists before the save is written.
            Assert.True(TradeConvoys.Dispatch(TradeState.Routes[0], new Dictionary<ItemDec, int> { [Database<ItemDec>.Get("Steel")] = 5 }));
            string file = Path.GetTempFileName();
            _game.Run("save " + file);
            // Clearing after the save means a load that restored nothing would leave credits,
            // routes, standing and convoys at zero, and the assertions would fail.
            _game.Cmd("Reset trade state");
            return (file, leader);
        }

        [Fact]
        public void J18_a_load_brings_the_trade_state_back_and_rebinds_the_caravan_to_its_leader_by_name()
        {
            var (file, leader) = SaveColony();
            // existed=True shows that the save held the mod's own block.
            Assert.Contains("[trade] loaded: 1234 cr, 2 route(s) (existed=True)", _game.Run("load " + file));
            // The caravan is rebuilt only once frames run, so two ticks come before any caravan
            // check.
            Assert.Contains("rehydrated 1 caravan(s) from the save", _game.Run("tick 2"));
            Assert.Equal(new[] { "settler", "scavenger" }, TradeState.Routes.Select(r => r.Faction));
            Assert.Equal((45, 1), (FactionRep.Get("raider"), TradeConvoys.Active.Count));
            Assert.NotNull(TradeRequests.ActiveFor("settler"));
            var car = TradeState.Caravans.Single();
            // Rebinding goes by name, so the loaded leader's full name must match the name
            // recorded before the save.
            Assert.Equal(leader, ((Human)car.LeaderPawn).Name.FullName);
            Assert.True(TradeState.CanTradeWith(car));
            // The ⚑ marker button shows that the rebuilt caravan is on screen and can be opened.
            Assert.Contains("⚑ ", _game.Run("ui"));
        }

        [Fact]
        public void A_save_of_another_version_or_bad_data_gives_a_fresh_state_and_a_gone_leader_drops_the_caravan()
        {
            var (file, leader) = SaveColony();
            string original = File.ReadAllText(file);
            var json = JsonNode.Parse(original);
            // A different version under the mod's key makes the load ignore the data: credits and
            // routes come back at zero even though the block exists.
            json["Mods"]["renrimex.wealth"]["Version"] = 2;
            File.WriteAllText(file, json.ToJsonString());
            Assert.Contains("[trade] loaded: 0 cr, 0 route(s) (existed=True)", _game.Run("load " + file));
            json["Mods"]["renrimex.wealth"]["Version"] = 1;
            // With the version put back, data that cannot be parsed must be reported and must also
            // leave credits, convoys and standing empty.
            json["Mods"]["renrimex.wealth"]["Data"] = "{not json";
            File.WriteAllText(file, json.ToJsonString());
            Assert.Contains("save-data parse error", _game.Run("load " + file));
            Assert.Equal((0, 0, 0), (TradeState.Credits, TradeConvoys.Active.Count, FactionRep.Snapshot().Count));
            json = JsonNode.Parse(original);
            var entities = json["Entities"].AsArray();
            // Only entities with a First field are compared, and the one whose first and last
            // names join to the leader's name is removed, so the leader cannot be found after the
            // load.
            entities.Remove(entities.First(e => e["First"] != null && e["First"] + " " + e["Last"] == leader));
            File.WriteAllText(file, json.ToJsonString());
            _game.Run("load " + file);
            Assert.Contains("rehydrated 0 caravan(s) from the save, dropped 1 whose leader was gone", _game.Run("tick 2"));
            Assert.Empty(TradeState.Caravans);
        }
    }
}
