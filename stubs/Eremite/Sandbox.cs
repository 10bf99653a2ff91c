// Stand-in host content for the example and tests: a small settlement of the stand-in game (goods, recipes, a
// starter workshop, a main storage, a woodcutters' camp with trees, a gatherer hut with a deposit, a hearth and
// roads), every service installed in GameHost, and building panels laid out as the game's HUD lays them out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ATS_API.Helpers;
using Eremite.Buildings;
using Eremite.MapObjects;
using Eremite.Model;
using Eremite.Model.Meta;
using Eremite.Model.Orders;
using Eremite.Services;
using Eremite.Services.World;
using Eremite.View.HUD;
using Eremite.View.HUD.Notifications;
using Eremite.View.Menu;
using Eremite.WorldMap;
using UnityEngine;
using UnityEngine.UI;

namespace Eremite
{
    public class Sandbox
    {
        public const string Raw1 = "Berries", Raw2 = "Meat", Fuel = "Wood", Resin = "Resin";
        public static readonly string Planks = GoodsTypes.Planks.ToName();
        public static readonly string BuildPacks = GoodsTypes.BuildPack.ToName();
        public static readonly string TradePacks = GoodsTypes.TradePack.ToName();
        public static readonly string Wildfire = GoodsTypes.WildfireEssence.ToName();

        public Settings Settings { get; } = new Settings();
        public StateService State { get; } = new StateService();
        public StorageService Storage { get; } = new StorageService();
        public BuildingsService Buildings { get; } = new BuildingsService();
        public MapService Map { get; } = new MapService(60, 60);
        public WorkshopsService Workshops { get; } = new WorkshopsService();
        public ResourcesService Resources { get; } = new ResourcesService();
        public DepositsService Deposits { get; } = new DepositsService();
        public ActorsService Actors { get; } = new ActorsService();
        public OrdersService Orders { get; }
        public ReputationService Reputation { get; } = new ReputationService();
        public ResolveService Resolve { get; } = new ResolveService();
        public VillagersService Villagers { get; } = new VillagersService();
        public HostilityService Hostility { get; } = new HostilityService();
        public AutomatonsService Automatons { get; } = new AutomatonsService();
        public NewsService News { get; } = new NewsService();
        public MetaEconomyService MetaEconomy { get; } = new MetaEconomyService();
        public MetaStateService MetaState { get; } = new MetaStateService();
        public WorldStateService WorldState { get; } = new WorldStateService();
        public ProfilesService Profiles { get; } = new ProfilesService();
        public SoundsManager Sounds { get; } = new SoundsManager();

        public Storage MainStorage { get; private set; }
        public Workshop Workshop { get; private set; }
        public Camp Camp { get; private set; }
        public GathererHut Hut { get; private set; }
        public Hearth Hearth { get; private set; }
        public RoadModel ReinforcedRoad => (RoadModel)Settings.GetBuilding(BuildingTypes.ReinforcedRoad.ToName());
        private readonly GameObject _canvas;

        /// <summary>
        /// Builds the settlement with its profile folder under root and installs every service. Passing the
        /// settings of an earlier sandbox keeps the models registered in them.
        /// </summary>
        public Sandbox(string root, Settings settings = null)
        {
            Building.NextId = 1;
            Orders = new OrdersService(State.orders.currentOrders);
            Profiles.Folder = Path.Combine(root, "Profile");
            Directory.CreateDirectory(Profiles.Folder);
            if (settings != null) Settings = settings; else BuildSettings();
            Install();
            BuildSettlement();
            _canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            ((RectTransform)_canvas.transform).sizeDelta = new Vector2(1920f, 1080f);
            TextsService.Texts["GameUI_GameResult_Won_ContinuePopup_Description"] = "Deeds are paused. Continue playing on this map?";
            TextsService.Texts["GameUI_GameResult_Won_Desc"] = "Victory!";
            TextsService.Texts[View.Popups.GameMenuPopup.AbandonDescKey] = "Leave this settlement?";
        }

        private GoodModel Good(string name, bool eatable = false, bool burns = false, string category = "Materials")
            => new GoodModel { name = name, eatable = eatable, canBeBurned = burns, category = new GoodCategoryModel { name = category } };

        private GoodRef Ref(string good, int amount) => new GoodRef { good = Settings.GetGood(good), amount = amount };
        private GoodsSet Set(params GoodRef[] goods) => new GoodsSet { goods = goods };

        private WorkshopRecipeModel Recipe(string name, int grade, float time, GoodRef produced, params GoodsSet[] required)
            => new WorkshopRecipeModel { name = name, grade = Settings.GetGrade(grade), productionTime = time, producedGood = produced, requiredGoods = required };

        private void BuildSettings()
        {
            var goods = new List<GoodModel> { Good(Raw1, eatable: true, category: "Food Raw"), Good(Raw2, eatable: true, category: "Food Raw"), Good(Fuel, burns: true), Good(Resin) };
            foreach (var type in new[] { GoodsTypes.Planks, GoodsTypes.BuildPack, GoodsTypes.TradePack, GoodsTypes.WildfireEssence, GoodsTypes.Parts, GoodsTypes.Amber,
                GoodsTypes.Vessel_Barrels, GoodsTypes.Boards, GoodsTypes.Items, GoodsTypes.Meds, GoodsTypes.Cloth, GoodsTypes.Tools })
                goods.Add(Good(type.ToName()));
            goods.Add(Good(GoodsTypes.Food.ToName(), eatable: true, category: "Complex Food"));
            goods.Add(Good(GoodsTypes.Food_Processed_Biscuits.ToName(), eatable: true, category: "Complex Food"));
            goods.Add(Good(GoodsTypes.Food_Processed_Pie.ToName(), eatable: true, category: "Complex Food"));
            Settings.Goods = goods.ToArray();
            Settings.recipesGrades = Enumerable.Range(0, 4).Select(l => new RecipeGradeModel { name = $"Grade{l}", level = l }).ToArray();

            Settings.workshopsRecipes = new[]
            {
                Recipe("Planks from Wood", 1, 30f, Ref(Planks, 2), Set(Ref(Fuel, 3))),
                Recipe("Building Packs", 1, 40f, Ref(BuildPacks, 1), Set(Ref(Planks, 2)), Set(Ref(Raw1, 2), Ref(Raw2, 2), Ref(Resin, 2))),
                Recipe("Biscuits", 0, 25f, Ref(GoodsTypes.Food_Processed_Biscuits.ToName(), 2), Set(Ref(Raw1, 1)), Set(Ref(Fuel, 1))),
                Recipe("Barrels", 1, 30f, Ref(GoodsTypes.Vessel_Barrels.ToName(), 1), Set(Ref(Planks, 2))),
                Recipe("Pie", 2, 30f, Ref(GoodsTypes.Food_Processed_Pie.ToName(), 2), Set(Ref(Raw2, 3))),
            };

            var roadTexture = new Texture2D(8, 8);
            roadTexture.SetPixels(Enumerable.Repeat(new Color(0.5f, 0.5f, 0.5f), 64).ToArray());
            var reinforcedRoad = new RoadModel { name = BuildingTypes.ReinforcedRoad.ToName(), level = 3, modificator = 1.2f,
                icon = Sprite.Create(roadTexture, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f)), requiredGoods = new[] { Ref(Fuel, 2) } };
            Settings.Buildings = new BuildingModel[]
            {
                new RoadModel { name = "Road", level = 1 },
                reinforcedRoad,
                new WorkshopModel { name = WorkshopTypes.Crude_Workstation.ToName(), size = new Vector2Int(2, 2), recipes = Settings.workshopsRecipes.Take(3).ToArray() },
                new CampModel { name = "Woodcutters Camp", size = new Vector2Int(2, 2), maxDistance = 6f,
                    recipes = new[] { new CampRecipeModel { name = "Logging", refGood = Settings.GetGood(Fuel) } } },
                new GathererHutModel { name = "Gatherers Hut", size = new Vector2Int(2, 2), maxDistance = 5f,
                    recipes = new[] { new GathererHutRecipeModel { name = "Foraging", refGood = Settings.GetGood(Raw1) } } },
                new BuildingModel { name = "Main Warehouse", size = new Vector2Int(3, 3) },
                new BuildingModel { name = "Ancient Hearth", size = new Vector2Int(2, 2) },
            };
            Settings.ordersTiers = new[] { new OrderTierModel { name = "Tier 1" } };
            Settings.Automatons = new[] { new AutomatonModel { name = "Worker Automaton", occupiesWorkplace = true }, new AutomatonModel { name = "Hauler Automaton" } };
            Settings.metaConfig.levels = Enumerable.Range(1, 4).Select(l => new LevelModel
            {
                name = $"Level{l}", expCeiling = 20 * l,
                rewards = new[] { new MetaRewardModel { name = $"Level{l}Reward", currency = new MetaCurrency("Machinery", 1) } }
            }).ToArray();
        }

        private void Install()
        {
            GameHost.Settings = Settings;
            GameHost.GameController = new GameController();
            GameHost.SoundsManager = Sounds;
            GameHost.StateService = State;
            GameHost.StorageService = Storage;
            GameHost.BuildingsService = Buildings;
            GameHost.WorkshopsService = Workshops;
            GameHost.MapService = Map;
            GameHost.ConstructionService = new ConstructionService();
            GameHost.ResourcesService = Resources;
            GameHost.DepositsService = Deposits;
            GameHost.ActorsService = Actors;
            GameHost.OrdersService = Orders;
            GameHost.RecipesService = new RecipesService();
            GameHost.ReputationService = Reputation;
            GameHost.ResolveService = Resolve;
            GameHost.RacesService = new RacesService { Races = new[] { new RaceModel { name = "Humans" } } };
            GameHost.VillagersService = Villagers;
            GameHost.EffectsService = new EffectsService();
            GameHost.HostilityService = Hostility;
            GameHost.AutomatonsService = Automatons;
            GameHost.NewsService = News;
            GameHost.ModeService = new ModeService();
            GameHost.GameBlackboardService = new GameBlackboardService();
            GameHost.GameTimeService = new GameTimeService();
            GameHost.GameContentService = new GameContentService();
            GameHost.RoadsService = new RoadsService(Map);
            GameHost.BiomeService = new BiomeService { Difficulty = new DifficultyModel { name = "Settler", rewardsMultiplier = 1f } };
            GameHost.TextsService = new TextsService();
            GameHost.ProfilesService = Profiles;
            GameHost.MetaEconomyService = MetaEconomy;
            GameHost.MetaPerksService = new MetaPerksService();
            GameHost.MetaStateService = MetaState;
            GameHost.IronmanService = new IronmanService();
            GameHost.WorldStateService = WorldState;
            GameHost.CycleEffectsService = new CycleEffectsService();
        }

        private void BuildSettlement()
        {
            State.conditions = new Model.State.ConditionsState { seed = 4242, biomeName = "Royal Woodlands", worldMapField = new Vector2Int(3, 7) };
            MainStorage = Buildings.Add(new Storage(Settings.GetBuilding("Main Warehouse")), 20, 20);
            Storage.Main = MainStorage;
            foreach (var (good, amount) in new[] { (Raw1, 40), (Raw2, 30), (Fuel, 60), (Resin, 10), (Planks, 12), (BuildPacks, 30), (TradePacks, 20), (Wildfire, 6) })
                MainStorage.goods.Add(new Good(good, amount));

            Workshop = Buildings.Add(new Workshop((WorkshopModel)Settings.GetBuilding(WorkshopTypes.Crude_Workstation.ToName())), 24, 16);
            foreach (var recipe in Workshop.model.recipes) Workshop.AddNewRecipe(recipe);

            Actors.Actors[1] = new Actor();
            Camp = Buildings.Add(new Camp((CampModel)Settings.GetBuilding("Woodcutters Camp")) { Workers = new[] { 1, 0 } }, 8, 8);
            Camp.state.recipes.Add(new RecipeState { model = "Logging" });
            Resources.AvailableResources[Fuel] = Enumerable.Range(0, 6).Select(i => new NaturalResource { Field = new Vector2Int(34 + i % 3, 30 + i / 3) }).ToList();

            Actors.Actors[2] = new Actor();
            Hut = Buildings.Add(new GathererHut((GathererHutModel)Settings.GetBuilding("Gatherers Hut")) { Workers = new[] { 2 } }, 10, 40);
            Hut.state.recipes.Add(new RecipeState { model = "Foraging" });
            Deposits.AvailableDeposits[Raw1] = new List<ResourceDeposit>
            {
                new ResourceDeposit { Field = new Vector2Int(40, 12), Size = new Vector2Int(2, 2), good = Settings.GetGood(Raw1), State = new ResourceDepositState { id = 1, chargesLeft = 5 } }
            };

            Hearth = Buildings.Add(new Hearth(Settings.GetBuilding("Ancient Hearth")), 26, 24);
            Villagers.Counts["Humans"] = 6;
            Resolve.Resolve["Humans"] = 30f;
        }

        /// <summary>A closed panel as the HUD holds it: the panel under the canvas, its "Content", and a "MainPanel" card inside.</summary>
        public T CreatePanel<T>(string name) where T : MonoBehaviour
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(T));
            go.transform.SetParent(_canvas.transform, false);
            var content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(go.transform, false);
            ((RectTransform)content.transform).sizeDelta = new Vector2(400f, 300f);
            var main = new GameObject("MainPanel", typeof(RectTransform), typeof(Image));
            main.transform.SetParent(content.transform, false);
            ((RectTransform)main.transform).sizeDelta = new Vector2(300f, 200f);
            go.SetActive(false);
            return go.GetComponent<T>();
        }

        /// <summary>Marks the settlement won and finished, as when the player chooses to continue after victory.</summary>
        public void WinAndContinue()
        {
            State.gameObjectives.finished = true;
            State.gameObjectives.hasWon = true;
        }
    }
}
