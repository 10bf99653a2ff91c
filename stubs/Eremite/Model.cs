// Stand-in for the game's models and settings (Eremite.Model and its sub-namespaces): plain data objects with
// the fields src/ reads and writes, name lookups through Settings, and effects that really apply.
using System;
using System.Collections.Generic;
using System.Linq;
using Eremite.Buildings;
using Eremite.Model.Orders;
using UnityEngine;

namespace Eremite.Model
{
    /// <summary>A named model; Name is the object's name.</summary>
    public class SO : ScriptableObject
    {
        public string Name => name;
    }

    /// <summary>A localized text: its key resolves through the game's text service.</summary>
    public class LocaText
    {
        public string key;
        public string Text => GameHost.TextsService?.GetLocaText(key) ?? key;
    }

    public enum DLCType { Base }
    public enum StorageOperationType { Other, MoveFromWorkshop }
    public enum EffectContextType { Global, Building }

    public class ModelTag : SO { }
    public class BaseModelRequirement : SO { }
    public class BiomeModel : SO { }
    public class GoodCategoryModel : SO { }
    public class RecipeGradeModel : SO { public int level; }
    public class RaceModel : SO { }

    public class GoodModel : SO
    {
        public LocaText displayName;
        public GoodCategoryModel category;
        public bool eatable;
        public bool canBeBurned;
        public Sprite icon;
    }

    public struct Good
    {
        public string name;
        public int amount;
        public Good(string name, int amount) { this.name = name; this.amount = amount; }
    }

    public class GoodRef
    {
        public GoodModel good;
        public int amount;
        public string Name => good?.Name;
        public string DisplayName => good?.displayName?.Text ?? good?.Name;
    }

    public class GoodsSet
    {
        public GoodRef[] goods;
    }

    public class PerksConfig { public float maxVillagerAbsoluteSpeed = 3f; }
    public class AutomatonModel : SO { public bool occupiesWorkplace; }

    public class DifficultyModel : SO
    {
        public float rewardsMultiplier = 1f;
        public LocaText displayName;
        public string GetDisplayName() => displayName?.Text;
    }

    /// <summary>The game's effects. Applying one counts it as a perk in the settlement when isPerk is set.</summary>
    public class EffectModel : SO
    {
        public LocaText displayName;
        public LocaText description;
        public Sprite overrideIcon;
        public bool isPositive;
        public bool isPerk;

        public string Description
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get => description?.Text ?? string.Empty;
        }

        public void Apply(EffectContextType context, string contextOwner)
        {
            if (isPerk && GameHost.StateService?.Effects?.perks != null)
            {
                GameHost.StateService.Effects.perks.TryGetValue(Name, out int stacks);
                GameHost.StateService.Effects.perks[Name] = stacks + 1;
            }
            OnApply();
        }

        public void Remove(EffectContextType context, string contextOwner)
        {
            var perks = GameHost.StateService?.Effects?.perks;
            if (isPerk && perks != null && perks.TryGetValue(Name, out int stacks))
            {
                if (stacks <= 1) perks.Remove(Name); else perks[Name] = stacks - 1;
            }
            OnRemove();
        }

        protected virtual void OnApply() { }
        protected virtual void OnRemove() { }
    }

    /// <summary>Game settings: every model, looked up by name.</summary>
    public class Settings
    {
        private class ModelCache { public Dictionary<string, BuildingModel> cache; }

        public GoodModel[] Goods = Array.Empty<GoodModel>();
        public BuildingModel[] Buildings = Array.Empty<BuildingModel>();
        public WorkshopRecipeModel[] workshopsRecipes = Array.Empty<WorkshopRecipeModel>();
        public RecipeGradeModel[] recipesGrades = Array.Empty<RecipeGradeModel>();
        public OrderModel[] orders = Array.Empty<OrderModel>();
        public OrderTierModel[] ordersTiers = Array.Empty<OrderTierModel>();
        public EffectModel[] effects = Array.Empty<EffectModel>();
        public AutomatonModel[] Automatons = Array.Empty<AutomatonModel>();
        public PerksConfig perksConfig = new PerksConfig();
        public Eremite.Model.Meta.MetaConfigModel metaConfig = new Eremite.Model.Meta.MetaConfigModel();
        private readonly ModelCache buildingsCache = new ModelCache();

        public bool ContainsGood(string name) => Goods.Any(g => g != null && g.Name == name);
        public GoodModel GetGood(string name) => Goods.FirstOrDefault(g => g != null && g.Name == name)
            ?? throw new KeyNotFoundException("No good named " + name);
        public WorkshopRecipeModel GetWorkshopRecipe(string name) => workshopsRecipes.FirstOrDefault(r => r != null && r.Name == name);
        public EffectModel GetEffect(string name) => effects.FirstOrDefault(e => e != null && e.Name == name);
        public OrderModel GetOrder(string name) => orders.FirstOrDefault(o => o != null && o.Name == name);
        public RecipeGradeModel GetGrade(int level) => recipesGrades.FirstOrDefault(g => g != null && g.level == level);

        /// <summary>Name lookups go through a cache that is rebuilt when its map is cleared.</summary>
        public BuildingModel GetBuilding(string name)
        {
            buildingsCache.cache ??= Buildings.Where(b => b != null).GroupBy(b => b.Name).ToDictionary(g => g.Key, g => g.First());
            return buildingsCache.cache.TryGetValue(name, out var model) ? model : null;
        }
    }
}

namespace Eremite.Model.Effects
{
    public class EffectsTableEntity
    {
        public EffectModel effect;
        public int chance;
    }

    /// <summary>Changes the settlement's hostility by its amount while applied.</summary>
    public class HostilityEffectModel : EffectModel
    {
        public int amount;
        protected override void OnApply() => GameHost.HostilityService?.AddEffectHostility(amount);
        protected override void OnRemove() => GameHost.HostilityService?.RemoveEffectHostility(amount);
    }

    /// <summary>Stores its good in the main storage when applied.</summary>
    public class GoodsEffectModel : EffectModel
    {
        public GoodRef good;
        protected override void OnApply()
        {
            if (good?.good != null) GameHost.StorageService?.Store(new Good(good.Name, good.amount), StorageOperationType.Other);
        }
    }
}

namespace Eremite.Model.Meta
{
    public class MetaCurrency
    {
        public string name;
        public int amount;
        public MetaCurrency(string name, int amount) { this.name = name; this.amount = amount; }
        /// <summary>Scaling truncates to whole units.</summary>
        public static MetaCurrency operator *(MetaCurrency currency, float multiplier) => new MetaCurrency(currency.name, (int)(currency.amount * multiplier));
    }

    /// <summary>A level-up reward: consuming it adds its currency to the meta economy.</summary>
    public class MetaRewardModel : SO
    {
        public MetaCurrency currency;
        public void Consume() => GameHost.MetaEconomyService?.Add(currency);
    }

    public class LevelModel : SO
    {
        public int expCeiling;
        public MetaRewardModel[] rewards = Array.Empty<MetaRewardModel>();
    }

    public class LevelState { public int level, exp, targetExp; }
    public class MetaEconomyState { public int currentCycleExp; }

    public class MetaConfigModel
    {
        public LevelModel[] levels = Array.Empty<LevelModel>();
    }
}

namespace Eremite.Model.Orders
{
    public enum OrderDifficulty { Easy, Medium, Hard, Legendary }

    public class OrderTierModel : SO { }
    public class OrderLogic { }
    public class GoodLogic : OrderLogic { public GoodRef goodRef; }

    public class OrderLogicsSet
    {
        public OrderDifficulty difficulty;
        public OrderLogic[] logics;
    }

    public class OrderModel : SO
    {
        public bool isActive;
        public bool canBeFailed;
        public OrderTierModel[] tiers;
        public BiomeModel[] excludeOnBiomes;
        public ModelTag[] usabilityTags;
        public BaseModelRequirement[] requirements;
        public LocaText displayName;
        public bool hasCustomDeliverText;
        public OrderLogicsSet[] logicsSets = Array.Empty<OrderLogicsSet>();
        public Eremite.Model.Effects.EffectsTableEntity[] rewards1, rewards2, rewards3;
        public EffectModel reputationReward;

        /// <summary>The logics of the set the order was drawn with.</summary>
        public OrderLogic[] GetLogics(OrderState state) => logicsSets.Length == 0 ? null : logicsSets[Math.Clamp(state.setIndex, 0, logicsSets.Length - 1)].logics;
    }

    public class ObjectiveState
    {
        public int amount;
        public float initTime;
    }

    public class OrderState
    {
        public string model;
        public string tier;
        public int setIndex;
        public bool picked, tracked, completed, isFailed;
        public float startTime;
        public ObjectiveState[] objectives = Array.Empty<ObjectiveState>();
    }
}

namespace Eremite.Model.State
{
    public class StorageOperation
    {
        public string ownerModel;
        public string good;
        public int amount;
    }

    public class TrendsState
    {
        public List<StorageOperation> queuedOperations = new List<StorageOperation>();
        public Dictionary<string, List<StorageOperation>> goodsOperations = new Dictionary<string, List<StorageOperation>>();
    }

    public class ContentState
    {
        public List<string> buildings = new List<string>();
        public List<string> essentialBuildings = new List<string>();
        public List<string> replacedBuildings = new List<string>();
    }

    public class StatsState { public List<string> buildingsConstructed = new List<string>(); }
    public class EffectsState { public Dictionary<string, int> perks = new Dictionary<string, int>(); }
    public class OrdersState { public List<Eremite.Model.Orders.OrderState> currentOrders = new List<Eremite.Model.Orders.OrderState>(); }

    public class BuildingsState
    {
        public List<RoadState> roads = new List<RoadState>();
        public List<WorkshopState> workshops = new List<WorkshopState>();
    }

    public class ConditionsState
    {
        public int seed;
        public string biomeName;
        public Vector2Int worldMapField;
    }

    public class GameObjectivesState
    {
        public bool finished, hasWon, hasLost;
    }
}
