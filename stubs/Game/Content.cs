// Stand-in for the colony game (the host program, not to be had): its plain content in code — the
// items, weapons and apparel the mod names, crafted and edible items, skills, structures, groups,
// events — and the starting colony.
using System.Collections.Generic;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Dec;
using Godot;

namespace Ascent
{
    internal static class Content
    {
        internal static void Build()
        {
            foreach (string f in new[] { "Player", "Scavengers", "Raiders" }) Database.Create<FactionDec>(f);
            foreach (string s in new[] { "Shooting", "Melee", "Construction", "Cooking" }) Database.Create<SkillDec>(s);
            Database.Create<EventSeverityDec>("Neutral");

            foreach (string n in new[] { "Steel", "Wood", "StoneBlocks", "Cloth", "Leather", "Chitin", "Components", "HandgunAmmo",
                                         "MagnumAmmo", "SmallRifleAmmo", "LargeRifleAmmo", "ShotgunAmmo", "Plasteel", "Gold", "Rubber" })
                Item<ItemDec>(n);
            Item<ItemDec>("Medicine").TreatmentQuality = 0.8f;
            foreach (string n in new[] { "Meat", "Potato", "PricklyPearFruit", "Berries" })
                Item<ItemDec>(n).Props.Add(new EdibleProps { Nutrition = 0.05f });

            var rawFood = Database.Create<ItemCategoryDec>("RawFood");
            foreach (string n in new[] { "Meat", "Potato", "PricklyPearFruit", "Berries" }) rawFood.Items.Add(Get(n));
            var textiles = Database.Create<ItemCategoryDec>("Textiles");
            textiles.Items.AddRange(new[] { Get("Cloth"), Get("Leather") });

            // Crafted: a meal from any raw food, a bandage from any textile, a knife from steel.
            var meal = Item<ItemDec>("SimpleMeal");
            meal.Props.Add(new EdibleProps { Nutrition = 0.9f });
            meal.Recipe = new Recipe { WorkAmount = 5, IngredientsByNutrition = new Dictionary<ItemCategoryDec, float> { [rawFood] = 0.5f } };
            Item<ItemDec>("Bandage").Recipe = new Recipe { WorkAmount = 4, Count = 2, IngredientsByCategory = new Dictionary<ItemCategoryDec, int> { [textiles] = 2 } };

            foreach (string n in new[] { "ServicePistol", "HuntingRifle", "Knife", "Club", "MagnumRevolver", "Machete", "PDW",
                                         "HuntingShotgun", "Mace", "Sledgehammer", "AssaultRifle", "Claymore" })
                Crafted(Item<WeaponDec>(n), 30, ("Steel", 15), ("Components", 1));
            Get("Knife").Recipe = new Recipe { WorkAmount = 15, Ingredients = new Dictionary<ItemDec, int> { [Get("Steel")] = 8 } };
            foreach (string n in new[] { "WorkClothes", "BasicClothes", "SummerHat", "ScrapArmor", "BallisticVest", "CarapaceArmor",
                                         "ImpactHelmet", "CarapaceHelm", "FineClothes" })
                Crafted(Item<ApparelDec>(n), 20, ("Cloth", 20));

            Structure("Wall", ("StoneBlocks", 5), 10);
            Structure("Shelf", ("Wood", 10), 12).Props.Add(new StorageProps());
            foreach (var (name, wood, work) in new[] { ("Bed", 20, 30), ("Table", 15, 20) })
                Database.Create<BuildSiteDec_Furniture>("BuildSite_" + name).Building = Structure(name, ("Wood", wood), work);

            var scavengers = Database.Create<AgentGroupDec>("WanderingScavengers");
            scavengers.Faction = Database<FactionDec>.Get("Scavengers");
            scavengers.Size = 4;
            var raiders = Database.Create<AgentGroupDec>("RaidersLow");
            raiders.Faction = Database<FactionDec>.Get("Raiders");
            raiders.Size = 3;
            Database.Create<WorldEventDec>("FriendlyVisitation").Workers.Add(new WorldEventWorker_Visitors { GroupDec = scavengers });
        }

        private static T Item<T>(string name) where T : ItemDec, new()
        {
            var d = Database.Create<T>(name);
            d.Label = name;
            return d;
        }

        /// <summary>A single-stack item made at a bench from the given items.</summary>
        private static void Crafted(ItemDec dec, float work, params (string item, int count)[] from)
        {
            dec.MaxStackCount = 1;
            dec.Recipe = new Recipe { WorkAmount = work, Ingredients = new Dictionary<ItemDec, int>() };
            foreach (var (item, count) in from) dec.Recipe.Ingredients[Get(item)] = count;
        }

        private static ItemDec Get(string name) => Database<ItemDec>.Get(name);

        private static EntityDec Structure(string name, (string item, int count) cost, float work)
        {
            var d = Database.Create<EntityDec>(name);
            d.Label = name;
            d.Props.Add(new BuildableProps { BuildCosts = { [Get(cost.item)] = cost.count }, WorkAmount = work });
            return d;
        }

        /// <summary>A 64×64 map with three colonists, loose and stored goods and a few structures.</summary>
        internal static World NewWorld()
        {
            var world = new World();
            var map = new Map();
            map.Data.Bounds = new Vector3I(64, 16, 64);
            world.ActiveMap = map;
            world.Time.CurrentTime.TotalDays = 1;
            World.Active = world;
            CameraManager.Main.Position = new Vector3(32, 40, 32);

            foreach (var (first, last, shooting) in new[] { ("Ada", "Reyes", 6), ("Bram", "Holt", 3), ("Cleo", "Marsh", 9) })
            {
                var h = Names.NewHuman(FactionDecOf.Player, first, last);
                h.Skills.Levels[Database<SkillDec>.Get("Shooting")] = shooting;
                h.Skills.Levels[Database<SkillDec>.Get("Construction")] = 4;
                h.Inventory.TryEquipWeapon((Weapon)Get("Knife").MakeEntity(), WeaponSlot.Main, false);
                h.Inventory.TryEquipApparel((Apparel)Get("BasicClothes").MakeEntity(), false);
                h.Spawn(map, new Vector3(30 + shooting, 0, 30), Vector3.Zero, true);
            }
            foreach (var (name, count, x) in new[] { ("Steel", 50, 26), ("Wood", 80, 27), ("Berries", 30, 28) })
                Spawn(map, name, count, x, 34);
            var shelf = (StorageContainer)Database<EntityDec>.Get("Shelf").MakeEntity();
            shelf.Spawn(map, new Vector3(25, 0, 30), Vector3.Zero, true);
            foreach (var (name, count) in new[] { ("Medicine", 10), ("Components", 5), ("Cloth", 40) })
            {
                var it = (Item)Get(name).MakeEntity();
                it.StackCount = count;
                shelf.Store(it);
            }
            for (int i = 0; i < 8; i++) Database<EntityDec>.Get("Wall").MakeEntity().Spawn(map, new Vector3(24 + i, 0, 28), Vector3.Zero, true);
            Database<EntityDec>.Get("Bed").MakeEntity().Spawn(map, new Vector3(33, 0, 31), Vector3.Zero, true);
            Database<EntityDec>.Get("Table").MakeEntity().Spawn(map, new Vector3(34, 0, 33), Vector3.Zero, true);
            return world;
        }

        internal static Item Spawn(Map map, string name, int count, float x, float z)
        {
            var it = (Item)Get(name).MakeEntity();
            it.StackCount = count;
            it.Spawn(map, new Vector3(x, 0, z), Vector3.Zero, true);
            return it;
        }
    }

    /// <summary>Names for newly made humans, unique within a run.</summary>
    internal static class Names
    {
        private static readonly string[] First = { "Mira", "Tomas", "Ines", "Otto", "Vera", "Karl", "Lena", "Rafe", "Nadia", "Sol", "Yuri", "Edda", "Piet", "Runa", "Hugo", "Zora" };
        private static readonly string[] Last = { "Varga", "Okafor", "Lind", "Brandt", "Cruz", "Dahl", "Ferro", "Grau", "Ishii", "Jonas", "Kell", "Moreau", "Nolan", "Pike", "Quist", "Roux", "Stahl" };
        internal static int Made;

        internal static Human NewHuman(FactionDec faction, string first = null, string last = null)
        {
            int n = Made++;
            return new Human
            {
                Faction = faction,
                Name = new NameTriple { First = first ?? First[n % First.Length], Last = last ?? Last[n % Last.Length] },
            };
        }
    }
}
