// Stand-in for the colony game (the host program, not to be had): its entities, their decs and
// components. Plain state and the rules the mod's results depend on; no combat, pathfinding or
// rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace Ascent
{
    public enum Direction { PosX, NegX, PosZ, NegZ }

    /// <summary>An integer box on the map grid.</summary>
    public struct AabbI
    {
        public Vector3I Position, Size;
        public AabbI(Vector3I position, Vector3I size) { Position = position; Size = size; }
        public Vector3I Center => new Vector3I(Position.X + Size.X / 2, Position.Y + Size.Y / 2, Position.Z + Size.Z / 2);
    }

    public static class MapSpace
    {
        /// <summary>One map cell per world unit.</summary>
        public static Vector3I ToMapSpace(this Vector3 v) => new Vector3I((int)Math.Floor(v.X), (int)Math.Floor(v.Y), (int)Math.Floor(v.Z));
    }
}

namespace Ascent.AI
{
    public class Objective { public bool Walk { get; set; } }

    /// <summary>Stay inside Bounds until Until, then walk to LeavePoint and off the map.</summary>
    public class Objective_VisitBase : Objective
    {
        public Objective_VisitBase(AabbI bounds, GameTime until) { Bounds = bounds; Until = until; }
        public AabbI Bounds { get; set; }
        public GameTime Until { get; set; }
        public bool IsLeaving { get; set; }
        public Vector3I LeavePoint { get; set; }
    }

    public class Objective_GuardArea : Objective { public AabbI Bounds { get; set; } }
}

namespace Ascent.Entities
{
    public class ComponentProps { }
    public class BuildableProps : ComponentProps
    {
        public Dictionary<ItemDec, int> BuildCosts { get; set; } = new Dictionary<ItemDec, int>();
        public float WorkAmount { get; set; }
    }
    public class EdibleProps : ComponentProps { public float Nutrition { get; set; } }
    public class StorageProps : ComponentProps { }
    public class BuildableComponent { }

    public class EntityDec : Dec.Dec
    {
        public string Label { get; set; }
        public List<ComponentProps> Props { get; } = new List<ComponentProps>();
        protected virtual Type EntityClass => Props.OfType<StorageProps>().Any() ? typeof(StorageContainer) : typeof(StaticEntity);

        public bool TryGetComponentProps<T>(out T props) where T : ComponentProps
        {
            props = Props.OfType<T>().FirstOrDefault();
            return props != null;
        }

        /// <summary>A new, unspawned entity of this dec.</summary>
        public Entity MakeEntity()
        {
            var e = (Entity)Activator.CreateInstance(EntityClass);
            e.Dec = this;
            if (TryGetComponentProps(out BuildableProps _)) e.Components.Add(new BuildableComponent());
            return e;
        }
    }

    public class Recipe
    {
        public float WorkAmount { get; set; }
        public int Count { get; set; } = 1;
        public Dictionary<ItemDec, int> Ingredients { get; set; }
        public Dictionary<ItemCategoryDec, int> IngredientsByCategory { get; set; }
        public Dictionary<ItemCategoryDec, float> IngredientsByNutrition { get; set; }
    }

    public class ItemDec : EntityDec
    {
        public Recipe Recipe { get; set; }
        public int MaxStackCount { get; set; } = 75;
        public Texture2D Icon { get; set; }
        public float TreatmentQuality { get; set; }
        protected override Type EntityClass => typeof(Item);
    }
    public class WeaponDec : ItemDec { protected override Type EntityClass => typeof(Weapon); }
    public class ApparelDec : ItemDec { protected override Type EntityClass => typeof(Apparel); }

    public class ItemCategoryDec : Dec.Dec
    {
        public List<ItemDec> Items { get; set; } = new List<ItemDec>();
        /// <summary>Left null when a category has none, as an unset Dec list is.</summary>
        public List<ItemCategoryDec> ChildCategories { get; set; }
        public IEnumerable<ItemDec> GetAllItemsRecursive()
            => Items.Concat((ChildCategories ?? Enumerable.Empty<ItemCategoryDec>()).SelectMany(c => c.GetAllItemsRecursive()));
    }

    public class BuildSiteDec_Furniture : EntityDec { public EntityDec Building { get; set; } }
    public class SkillDec : Dec.Dec { }

    public class Entity
    {
        internal readonly List<object> Components = new List<object>();
        public EntityDec Dec { get; internal set; }
        public Map Map { get; internal set; }
        public bool IsSpawned => Map != null;
        public Vector3 PositionWorld { get; internal set; }
        public bool HasComponent<T>() => Components.OfType<T>().Any();

        public void Spawn(Map map, Vector3 position, Vector3 rotation, bool silent)
        {
            PositionWorld = position;
            Map = map;
            map.Entities.Add(this);
        }

        public void Despawn()
        {
            Map?.Entities.Remove(this);
            Map = null;
        }
    }

    public class StaticEntity : Entity { }

    public class StorageContainer : StaticEntity
    {
        internal readonly List<Item> Contents = new List<Item>();
        public List<Item> GetContents() => Contents.ToList();

        internal void Store(Item item) { item.Container = this; Contents.Add(item); }
    }

    public class Item : Entity
    {
        internal StorageContainer Container;
        public ItemDec ItemDec => (ItemDec)Dec;
        public int StackCount { get; set; } = 1;
        public bool IsStored => Container != null;

        /// <summary>The whole stack when count covers it, else a split-off unspawned stack of count.</summary>
        public Item TakeQuantity(int count)
        {
            if (count >= StackCount) return this;
            StackCount -= count;
            var split = (Item)ItemDec.MakeEntity();
            split.StackCount = count;
            return split;
        }
    }

    public class Weapon : Item { }
    public class Apparel : Item { }

    public enum WeaponSlot { Main }

    public class Inventory
    {
        public List<Apparel> EquippedApparel { get; } = new List<Apparel>();
        public List<Weapon> EquippedWeapons { get; } = new List<Weapon>();

        /// <summary>One weapon in the main slot: a new one replaces the old.</summary>
        public bool TryEquipWeapon(Weapon weapon, WeaponSlot slot, bool dropOld)
        {
            EquippedWeapons.Clear();
            EquippedWeapons.Add(weapon);
            return true;
        }

        public bool TryEquipApparel(Apparel apparel, bool dropOld)
        {
            EquippedApparel.Add(apparel);
            return true;
        }
    }

    public class SkillTracker
    {
        internal readonly Dictionary<SkillDec, int> Levels = new Dictionary<SkillDec, int>();
        public int GetLevel(SkillDec skill) => Levels.TryGetValue(skill, out int l) ? l : 0;
    }

    public class NameTriple
    {
        public string First, Last;
        public string FullName => First + " " + Last;
    }

    public class Appearance
    {
        public Color PrimaryColor, SecondaryColor, ArmorColor, OuterWearColor, HatColor, CarryGearColor;
    }

    /// <summary>Nothing is drawn here; the renderer only takes the notice.</summary>
    public class AgentRenderer { public void OnAppearanceChanged() { } }

    public class Agent : Entity
    {
        public FactionDec Faction { get; internal set; }
        public AgentGroup Group { get; internal set; }
        public bool IsDeadOrDowned { get; internal set; }
        internal string Task = "idle";
        public virtual string ShortNameOrLabel => Dec?.Label ?? "agent";

        /// <summary>Picks the task the group's objective calls for now.</summary>
        public void RefreshActiveTask()
        {
            Task = Group?.Objective switch
            {
                Objective_VisitBase vb when vb.IsLeaving => "leaving",
                Objective_VisitBase => "visiting",
                Objective_GuardArea => "raiding",
                _ => "idle",
            };
        }
    }

    public class Human : Agent
    {
        public NameTriple Name { get; internal set; }
        public SkillTracker Skills { get; } = new SkillTracker();
        public Inventory Inventory { get; } = new Inventory();
        public Appearance Appearance { get; } = new Appearance();
        public AgentRenderer Renderer { get; } = new AgentRenderer();
        public override string ShortNameOrLabel => Name?.First ?? base.ShortNameOrLabel;
    }

    public static class EntitySelector
    {
        /// <summary>Items on the active map, loose or in its storage.</summary>
        public static IEnumerable<Item> GetSpawnedOrStoredItems(Func<Item, bool> predicate)
        {
            var map = World.Active?.ActiveMap;
            if (map == null) return Enumerable.Empty<Item>();
            return map.GetSpawnedEntities<Item>().Concat(map.GetSpawnedEntities<StorageContainer>().SelectMany(s => s.Contents)).Where(predicate);
        }
    }

    public static class EntitySpawner
    {
        public static void DestroyDeferred(Entity entity)
        {
            if (entity is Item it && it.Container != null) { it.Container.Contents.Remove(it); it.Container = null; }
            entity.Despawn();
        }

        public static void DespawnDeferred(Entity entity) => entity.Despawn();
    }
}
