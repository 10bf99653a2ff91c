// Stand-in for the API mod the plug-in depends on (ATS_API.*): its events, the enums of game content with
// their name lookups through the game's settings, and builders that register recipes, orders, effects and
// texts in the settings under "{guid}_{name}".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Eremite;
using Eremite.Buildings;
using Eremite.Model;
using Eremite.Model.Effects;
using Eremite.Model.Orders;
using Eremite.Services;
using UnityEngine;
using UnityEngine.Events;

namespace ATS_API.Helpers
{
    /// <summary>Raised by the host: OnInitReferences once the game's settings are loaded, OnStartGame(isNew) when a settlement starts.</summary>
    public static class EventBus
    {
        public static UnityEvent OnInitReferences { get; } = new UnityEvent();
        public static UnityEvent<bool> OnStartGame { get; } = new UnityEvent<bool>();
    }

    public enum GoodsTypes
    {
        Amber, Boards, Bonemeal, BoneSharpener, Brick, BuildPack, BuildingMaterialsPack, Cloth, Concrete, CopperIngot,
        Crafting_Flour, ElectricalComponent, Food, Food_Processed_Biscuits, Food_Processed_Jerky, Food_Processed_Pickled_Goods,
        Food_Processed_Pie, Items, Mat_Processed_Bricks, Mat_Processed_Fabric, Mat_Raw_Resin, Meds, Needs_Ale,
        Needs_Cosmetics, Needs_Incense, Needs_Scrolls, Needs_Training_Gear, Packs_Pack_of_Building_Materials,
        Packs_Pack_of_Crops, Packs_Pack_of_Luxury_Goods, Packs_Pack_of_Provisions, Packs_Pack_of_Trade_Goods, Parts,
        Paving, Planks, SawTooth, SteelTeeth, Tool, Tools, Tools_Simple_Tools, TradePack, Vessel_Barrels, Vessel_Pottery,
        Vessel_Waterskin, WildfireEssence
    }

    public enum WorkshopTypes
    {
        Alchemists_Hut, Apothecary, Artisan, Bakery, Beanery, Blight_Post, Brewery, Brick_Oven, Brickyard, Butcher,
        Carpenter, Cellar, Clothier, Coastal_Workshop, Cobbler, Cookhouse, Cooperage, Crafters_Guild, Crematorium,
        Crude_Workstation, Distillery, Druids_Hut, Field_Kitchen, Finesmith, Flawless_Brewery, Flawless_Cellar,
        Flawless_Cooperage, Flawless_Druids_Hut, Flawless_Leatherworks, Flawless_Rain_Mill, Flawless_Smelter, Furnace,
        Glassworks, Granary, Grill, Kiln, Leatherworker, Lumber_Mill, Makeshift_Post, Manufactory, Press, Provisioner,
        Rain_Mill, Rainpunk_Foundry, Scribe, Smelter, Smithy, Smokehouse, Stamping_Mill, Stone_Workshop, Supplier,
        Tea_Doctor, Tinctury, Tinkerer, Toolshop, Weaver, Workshop
    }

    public enum BuildingTypes { ReinforcedRoad }
    public enum MetaCurrencyTypes { Artifacts, Bread, Machinery }
    public enum Grade { Zero, One, Two, Three }

    /// <summary>
    /// Names are the enum names with underscores and word breaks as spaces ("ReinforcedRoad" is "Reinforced Road").
    /// Aliases of one good share the name of the good they stand for.
    /// </summary>
    public static class GoodsTypesExtensions
    {
        private static readonly Dictionary<GoodsTypes, GoodsTypes> Aliases = new Dictionary<GoodsTypes, GoodsTypes>
        {
            { GoodsTypes.BuildPack, GoodsTypes.Packs_Pack_of_Building_Materials },
            { GoodsTypes.BuildingMaterialsPack, GoodsTypes.Packs_Pack_of_Building_Materials },
            { GoodsTypes.TradePack, GoodsTypes.Packs_Pack_of_Trade_Goods },
        };

        internal static string Spaced(Enum value) => Regex.Replace(value.ToString().Replace('_', ' '), "(?<=[a-z])(?=[A-Z])", " ");

        public static string ToName(this GoodsTypes good) => Spaced(Aliases.TryGetValue(good, out var canonical) ? canonical : good);
        public static GoodModel ToGoodModel(this GoodsTypes good)
        {
            var settings = GameHost.Settings;
            string name = good.ToName();
            return settings != null && settings.ContainsGood(name) ? settings.GetGood(name) : null;
        }
    }

    public static class WorkshopTypesExtensions
    {
        public static string ToName(this WorkshopTypes workshop) => GoodsTypesExtensions.Spaced(workshop);
    }

    public static class BuildingTypesExtensions
    {
        public static string ToName(this BuildingTypes building) => GoodsTypesExtensions.Spaced(building);
        public static BuildingModel ToBuildingModel(this BuildingTypes building) => GameHost.Settings?.GetBuilding(building.ToName());
    }

    public static class MetaCurrencyTypesExtensions
    {
        public static string ToName(this MetaCurrencyTypes currency) => GoodsTypesExtensions.Spaced(currency);
    }

    public static class GradeExtensions
    {
        public static RecipeGradeModel ToModel(this Grade grade) => GameHost.Settings?.GetGrade((int)grade);
    }
}

namespace ATS_API.Localization
{
    public static class LocalizationManager
    {
        /// <summary>Registers the text under "{guid}_{key}_{suffix}" with the game's text service.</summary>
        public static LocaText ToLocaText(string guid, string key, string suffix, string text, SystemLanguage language = SystemLanguage.English)
        {
            // The language argument is ignored in this stub, so every language shares one text per
            // id. ATS_API instead keeps a separate table of texts for each language.
            string id = $"{guid}_{key}_{suffix}";
            TextsService.Texts[id] = text;
            return new LocaText { key = id };
        }
    }
}

namespace ATS_API.Recipes
{
    public static class RecipeManager
    {
        private static readonly List<WorkshopRecipeModel> Pending = new List<WorkshopRecipeModel>();

        public static void AddRecipe(string guid, string name, WorkshopRecipeModel model)
        {
            model.name = $"{guid}_{name}";
            Pending.Add(model);
        }

        /// <summary>Adds the recipes added since the last sync to the settings' workshop recipes.</summary>
        public static void SyncRecipes()
        {
            var settings = GameHost.Settings;
            settings.workshopsRecipes = settings.workshopsRecipes.Concat(Pending.Where(r => settings.GetWorkshopRecipe(r.Name) == null)).ToArray();
            Pending.Clear();
        }
    }
}

namespace ATS_API.Orders
{
    public class NewOrderData
    {
        public OrderModel Model { get; }
        public NewOrderData(OrderModel model) { Model = model; }

        /// <summary>Registers the order in the settings so the game can find it by name.</summary>
        public void Sync()
        {
            var settings = GameHost.Settings;
            if (settings.GetOrder(Model.Name) == null) settings.orders = settings.orders.Append(Model).ToArray();
        }
    }

    public static class OrdersManager
    {
        public static NewOrderData New(string guid, string name) => new NewOrderData(new OrderModel { name = $"{guid}_{name}" });
    }
}

namespace ATS_API.Effects
{
    /// <summary>Creates an effect named "{guid}_{name}" and registers it in the settings.</summary>
    public class EffectBuilder<T> where T : EffectModel, new()
    {
        private readonly string _guid, _name;
        public T EffectModel { get; }

        public EffectBuilder(string guid, string name, Sprite icon)
        {
            _guid = guid;
            _name = name;
            EffectModel = new T { name = $"{guid}_{name}", overrideIcon = icon };
            var settings = GameHost.Settings;
            if (settings.GetEffect(EffectModel.Name) == null) settings.effects = settings.effects.Append(EffectModel).ToArray();
        }

        public void SetPositive(bool positive) => EffectModel.isPositive = positive;
        public void SetDisplayName(string text, SystemLanguage language = SystemLanguage.English)
            => EffectModel.displayName = Localization.LocalizationManager.ToLocaText(_guid, _name, "name", text, language);
        public void SetDescription(string text, SystemLanguage language = SystemLanguage.English)
            => EffectModel.description = Localization.LocalizationManager.ToLocaText(_guid, _name, "description", text, language);
    }

    public class GoodsEffectBuilder : EffectBuilder<GoodsEffectModel>
    {
        public GoodsEffectBuilder(string guid, string name) : base(guid, name, null) { }

        public void SetGood(int amount, string goodName)
        {
            var settings = GameHost.Settings;
            EffectModel.good = new GoodRef { good = settings.ContainsGood(goodName) ? settings.GetGood(goodName) : null, amount = amount };
        }
    }
}
