// Stand-in for the game's services (Eremite.Services and the namespaces src/ reads them from): the interfaces
// Svc exposes and plain working implementations the example and tests install in GameHost.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Eremite.Buildings;
using Eremite.MapObjects;
using Eremite.Model;
using Eremite.Model.Meta;
using Eremite.Model.Orders;
using Eremite.Model.State;
using Eremite.Services.Monitors;
using Newtonsoft.Json;
using UniRx;
using UnityEngine;

namespace Eremite.Services.Monitors
{
    public enum AlertSeverity { Neutral }
}

namespace Eremite.Services
{
    public enum ReputationChangeSource { Other, Order, ResolveChange }

    [Flags]
    public enum GridCheck { None = 0, Bounds = 2, Buildings = 4, Glades = 8 }

    public interface IStateService
    {
        ConditionsState Conditions { get; }
        GameObjectivesState GameObjectives { get; }
        BuildingsState Buildings { get; }
        ContentState Content { get; }
        StatsState Stats { get; }
        TrendsState Trends { get; }
        OrdersState Orders { get; }
        EffectsState Effects { get; }
    }

    public interface IStorageService
    {
        Storage Main { get; }
        int GetAmount(string good);
        void Store(Good good, StorageOperationType type);
        void Store(Good good, string ownerModel, int ownerId, StorageOperationType type);
        void Remove(Good good, string ownerModel, int ownerId, StorageOperationType type);
    }

    public interface IBuildingsService
    {
        Dictionary<int, Storage> Storages { get; }
        Dictionary<int, Workshop> Workshops { get; }
        Dictionary<int, Camp> Camps { get; }
        Dictionary<int, GathererHut> GathererHuts { get; }
    }

    public interface IWorkshopsService { int GetGlobalLimitFor(string good); }

    public interface IMapService
    {
        bool InBounds(int x, int y);
        bool CanPlaceOnGrid(Building building, Vector2Int field, int rotation, bool mirrored, GridCheck check);
        void PlaceOnGrid(Building building);
        void RemoveFromGrid(Building building);
    }

    public interface IConstructionService { bool IsNotOnGlade(Vector2Int field, Vector2Int size); }

    public interface IResourcesService
    {
        Dictionary<string, List<NaturalResource>> AvailableResources { get; }
        bool InDistance(Building building, NaturalResource resource);
    }

    public interface IDepositsService
    {
        Dictionary<string, List<ResourceDeposit>> AvailableDeposits { get; }
        bool InDistance(Building building, ResourceDeposit deposit);
    }

    public interface IActorsService { Actor GetActor(int id); }

    public interface IOrdersService
    {
        List<OrderState> Orders { get; }
        IObservable<OrderState> OnOrderCompleted { get; }
    }

    public interface IRecipesService { WorkshopRecipeState CreateWorkshopRecipeState(string recipe); }
    public interface IReputationService { float Reputation { get; } }
    public interface IResolveService { float GetResolve(string race); }
    public interface IRacesService { RaceModel[] Races { get; } }
    public interface IVillagersService { int GetRaceAmount(string race); }
    public interface IEffectsService { bool IsReputationFromResolveBlocked(); }

    public interface IHostilityService
    {
        void AddEffectHostility(int amount);
        void RemoveEffectHostility(int amount);
    }

    public interface IAutomatonsService { void SpawnNewAutomaton(AutomatonModel model, Building building); }

    public interface IGameBlackboardService
    {
        Subject<Building> BuildingMoveStarted { get; }
        Subject<Building> BuildingMoveStartedCopy { get; }
        Subject<Building> BuildingMoveFinished { get; }
        Subject<Building> BuildingMoveFinishedCopy { get; }
    }

    public interface IGameTimeService { float Time { get; } }

    public interface IGameContentService
    {
        bool IsUnlocked(BuildingModel model);
        void Unlock(BuildingModel model);
    }

    public interface IRoadsService { }
    public interface ITextsService { string GetLocaText(string key); }

    public interface IMetaEconomyService
    {
        void Add(MetaCurrency currency);
        bool IsLastLevel(LevelState level);
    }

    public interface IMetaPerksService { MetaCurrency GetMetaCurrencyGain(MetaCurrency currency); }

    public interface IMetaStateService
    {
        ContentState Content { get; }
        LevelState Level { get; }
        MetaEconomyState Economy { get; }
        void SaveState();
        void SaveGameWonBackup();
        void RebuildEmbarkBonuses();
    }

    public interface IIronmanService { MetaConfigModel MetaConfig { get; } }

    public class Actor
    {
        public bool isIdle = true;
        public void StopCurrentTask() => isIdle = true;
    }

    /// <summary>Writes a state object as JSON into the profile folder.</summary>
    internal static class SaveWriter
    {
        public static void Write(string fileName, object state)
        {
            var folder = GameHost.ProfilesService?.GetProfileFolderPath();
            if (string.IsNullOrEmpty(folder)) return;
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, fileName), JsonConvert.SerializeObject(state, Formatting.Indented));
        }
    }

    /// <summary>The settlement's saved state; saving writes Save.save.</summary>
    public class StateService : IStateService
    {
        public ConditionsState conditions = new ConditionsState();
        public GameObjectivesState gameObjectives = new GameObjectivesState();
        public BuildingsState buildings = new BuildingsState();
        public ContentState content = new ContentState();
        public StatsState stats = new StatsState();
        public TrendsState trends = new TrendsState();
        public OrdersState orders = new OrdersState();
        public EffectsState effects = new EffectsState();

        ConditionsState IStateService.Conditions => conditions;
        GameObjectivesState IStateService.GameObjectives => gameObjectives;
        BuildingsState IStateService.Buildings => buildings;
        ContentState IStateService.Content => content;
        StatsState IStateService.Stats => stats;
        TrendsState IStateService.Trends => trends;
        OrdersState IStateService.Orders => orders;
        EffectsState IStateService.Effects => effects;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveState() => SaveWriter.Write("Save.save", this);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ForceSaveState() => SaveWriter.Write("Save.save", this);
    }

    public class StorageService : IStorageService
    {
        public Storage Main { get; set; }
        public int GetAmount(string good) => Main?.GetAmount(good) ?? 0;
        public void Store(Good good, StorageOperationType type) => Main.goods.Add(good);
        public void Store(Good good, string ownerModel, int ownerId, StorageOperationType type) => Main.goods.Add(good);
        public void Remove(Good good, string ownerModel, int ownerId, StorageOperationType type) => Main.goods.Remove(good);
    }

    public class BuildingsService : IBuildingsService
    {
        public Dictionary<int, Storage> Storages { get; } = new Dictionary<int, Storage>();
        public Dictionary<int, Workshop> Workshops { get; } = new Dictionary<int, Workshop>();
        public Dictionary<int, Camp> Camps { get; } = new Dictionary<int, Camp>();
        public Dictionary<int, GathererHut> GathererHuts { get; } = new Dictionary<int, GathererHut>();
        public Dictionary<int, Hearth> Hearths { get; } = new Dictionary<int, Hearth>();
        public List<Road> Roads { get; } = new List<Road>();

        /// <summary>Places a building at a field and lists it; a workshop's state joins the settlement state.</summary>
        public T Add<T>(T building, int x, int y) where T : Building
        {
            building.SetPosition(new Vector3(x, 0f, y));
            GameHost.MapService?.PlaceOnGrid(building);
            switch (building)
            {
                case Storage s: Storages[s.Id] = s; break;
                case Workshop w: Workshops[w.Id] = w; (GameHost.StateService as StateService)?.buildings.workshops.Add(w.state); break;
                case Camp c: Camps[c.Id] = c; break;
                case GathererHut h: GathererHuts[h.Id] = h; break;
                case Hearth h: Hearths[h.Id] = h; break;
                case Road r: Roads.Add(r); (GameHost.StateService as StateService)?.buildings.roads.Add(new RoadState { model = r.ModelName }); break;
            }
            return building;
        }
    }

    /// <summary>Global production limits per good, applied to workshops when loaded.</summary>
    public class WorkshopsService : IWorkshopsService
    {
        private readonly Dictionary<string, int> globalLimits = new Dictionary<string, int>();
        public int GetGlobalLimitFor(string good) => globalLimits.TryGetValue(good, out var l) ? l : 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetGlobalLimitFor(string goodModel, int limit) => globalLimits[goodModel] = limit;

        /// <summary>Applies the saved global limit (zero when none) to every recipe of every workshop.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadLimits()
        {
            foreach (var workshop in GameHost.BuildingsService.Workshops.Values)
                foreach (var recipe in workshop.state.recipes)
                    workshop.ChangeLimitFor(recipe, GetGlobalLimitFor(recipe.productName), false);
        }
    }

    /// <summary>A width x height grid that knows which building occupies each field.</summary>
    public class MapService : IMapService
    {
        private readonly Dictionary<Vector2Int, Building> _occupants = new Dictionary<Vector2Int, Building>();
        public int Width { get; }
        public int Height { get; }
        public int Version { get; private set; }

        public MapService(int width, int height) { Width = width; Height = height; }

        public bool InBounds(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height;
        public Building GetBuildingAt(int x, int y) => _occupants.TryGetValue(new Vector2Int(x, y), out var b) ? b : null;

        private static IEnumerable<Vector2Int> Footprint(Vector2Int field, Vector2Int size)
        {
            for (int x = 0; x < size.x; x++)
                for (int y = 0; y < size.y; y++)
                    yield return new Vector2Int(field.x + x, field.y + y);
        }

        /// <summary>
        /// This stub ignores rotation, mirroring and the check flags, unlike the game, where a
        /// rotated building's footprint turns with it. It only tests that every field of the
        /// unrotated footprint is in bounds and is empty or already held by the same building. For
        /// example, a 2x2 building at (59, 10) fails on a 60x60 map because the field (60, 10) is
        /// out of bounds.
        /// </summary>
        public bool CanPlaceOnGrid(Building building, Vector2Int field, int rotation, bool mirrored, GridCheck check)
            => Footprint(field, building.Size).All(f => InBounds(f.x, f.y) && (GetBuildingAt(f.x, f.y) ?? building) == building);

        public void PlaceOnGrid(Building building)
        {
            foreach (var f in Footprint(building.Field, building.Size)) _occupants[f] = building;
            Version++;
        }

        public void RemoveFromGrid(Building building)
        {
            foreach (var f in _occupants.Where(kv => kv.Value == building).Select(kv => kv.Key).ToList()) _occupants.Remove(f);
            Version++;
        }
    }

    public class ConstructionService : IConstructionService
    {
        public HashSet<Vector2Int> GladeFields { get; } = new HashSet<Vector2Int>();
        public bool IsNotOnGlade(Vector2Int field, Vector2Int size)
        {
            for (int x = 0; x < size.x; x++)
                for (int y = 0; y < size.y; y++)
                    if (GladeFields.Contains(new Vector2Int(field.x + x, field.y + y))) return false;
            return true;
        }
    }

    /// <summary>Reach is measured from the building's centre to the target's centre against the model's maxDistance.</summary>
    internal static class Reach
    {
        public static float MaxDistance(Building b) => b is Camp c ? c.model.maxDistance : b is GathererHut h ? h.model.maxDistance : 0f;

        public static bool Within(Building b, float x, float y)
        {
            float cx = b.Field.x + b.Size.x * 0.5f, cy = b.Field.y + b.Size.y * 0.5f;
            return Vector2.Distance(new Vector2(cx, cy), new Vector2(x, y)) <= MaxDistance(b);
        }
    }

    public class ResourcesService : IResourcesService
    {
        public Dictionary<string, List<NaturalResource>> AvailableResources { get; } = new Dictionary<string, List<NaturalResource>>();
        public bool InDistance(Building building, NaturalResource resource) => Reach.Within(building, resource.Field.x + 0.5f, resource.Field.y + 0.5f);
    }

    public class DepositsService : IDepositsService
    {
        public Dictionary<string, List<ResourceDeposit>> AvailableDeposits { get; } = new Dictionary<string, List<ResourceDeposit>>();
        public bool InDistance(Building building, ResourceDeposit deposit)
            => Reach.Within(building, deposit.Field.x + deposit.Size.x * 0.5f, deposit.Field.y + deposit.Size.y * 0.5f);
    }

    public class ActorsService : IActorsService
    {
        public Dictionary<int, Actor> Actors { get; } = new Dictionary<int, Actor>();
        public Actor GetActor(int id) => Actors.TryGetValue(id, out var a) ? a : null;
    }

    /// <summary>The settlement's orders; completing one applies its rewards and reports it.</summary>
    public class OrdersService : IOrdersService
    {
        private readonly Subject<OrderState> orderPickedSubject = new Subject<OrderState>();
        private readonly Subject<OrderState> orderTrackingSubject = new Subject<OrderState>();
        private readonly Subject<OrderState> orderCompletedSubject = new Subject<OrderState>();

        public OrdersService(List<OrderState> orders) { Orders = orders; }

        public List<OrderState> Orders { get; }
        public IObservable<OrderState> OnOrderCompleted => orderCompletedSubject;

        private OrderState CreateFullOrder(string tier, OrderModel model, float startTime, string reason, int setIndex)
        {
            var state = new OrderState { model = model.Name, tier = tier, setIndex = setIndex, startTime = startTime };
            state.objectives = (model.GetLogics(state) ?? Array.Empty<OrderLogic>()).Select(_ => new ObjectiveState()).ToArray();
            return state;
        }

        private void StartOrder(OrderState state) => state.picked = true;

        public void CompleteOrder(OrderState state)
        {
            var model = GameHost.Settings.GetOrder(state.model);
            foreach (var reward in model?.rewards1 ?? Array.Empty<Eremite.Model.Effects.EffectsTableEntity>())
                reward.effect?.Apply(EffectContextType.Global, null);
            model?.reputationReward?.Apply(EffectContextType.Global, null);
            state.completed = true;
            orderCompletedSubject.OnNext(state);
        }
    }

    public class RecipesService : IRecipesService
    {
        /// <summary>A fresh state of the recipe: every required good allowed, at priority 0.</summary>
        public WorkshopRecipeState CreateWorkshopRecipeState(string recipe)
        {
            var model = GameHost.Settings.GetWorkshopRecipe(recipe) ?? throw new KeyNotFoundException("No recipe named " + recipe);
            return new WorkshopRecipeState
            {
                model = model.Name,
                productName = model.GetProducedGood(),
                ingredients = model.requiredGoods.Select(set => set.goods.Select(g => new IngredientState { good = new Good(g.Name, g.amount) }).ToArray()).ToArray()
            };
        }
    }

    public class ReputationService : IReputationService
    {
        public float Reputation { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddReputationPoints(float amount, ReputationChangeSource type, string reason) => Reputation += amount;
    }

    public class ResolveService : IResolveService
    {
        public Dictionary<string, float> Resolve { get; } = new Dictionary<string, float>();
        public float GetResolve(string race) => Resolve.TryGetValue(race, out var r) ? r : 0f;
    }

    /// <summary>
    /// Turns each race's resolve above its threshold into reputation every frame, while the game is not
    /// finished; the per-race rate is kept for display.
    /// </summary>
    public class ResolveReputationCalculator
    {
        public const float ResolveThreshold = 20f;
        public Dictionary<string, float> PointsToDisplay { get; } = new Dictionary<string, float>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (GameHost.StateService?.GameObjectives?.finished ?? true) return;
            foreach (var race in GameHost.RacesService.Races)
            {
                int amount = GameHost.VillagersService.GetRaceAmount(race.Name);
                float rate = amount > 0 ? CalculateReputationFor(race, GetRoundedResolveFor(race), amount, 1f) : 0f;
                SavePointsToDipslay(race.Name, rate);
                if (rate > 0f) (GameHost.ReputationService as ReputationService)?.AddReputationPoints(rate * Time.deltaTime, ReputationChangeSource.ResolveChange, race.Name);
            }
        }

        private int GetRoundedResolveFor(RaceModel race) => Mathf.RoundToInt(GameHost.ResolveService.GetResolve(race.Name));
        private float CalculateReputationFor(RaceModel race, float resolve, int amount, float multiplier) => (resolve - ResolveThreshold) * amount * 0.001f * multiplier;
        private void SavePointsToDipslay(string race, float points) => PointsToDisplay[race] = points;
    }

    public class RacesService : IRacesService { public RaceModel[] Races { get; set; } = Array.Empty<RaceModel>(); }

    public class VillagersService : IVillagersService
    {
        public Dictionary<string, int> Counts { get; } = new Dictionary<string, int>();
        public int GetRaceAmount(string race) => Counts.TryGetValue(race, out var c) ? c : 0;
    }

    public class EffectsService : IEffectsService
    {
        public bool ReputationFromResolveBlocked { get; set; }
        public bool IsReputationFromResolveBlocked() => ReputationFromResolveBlocked;
    }

    public class HostilityService : IHostilityService
    {
        public int BasePoints { get; set; }
        public int EffectPoints { get; private set; }
        public int Points => BasePoints + EffectPoints;
        public void AddEffectHostility(int amount) => EffectPoints += amount;
        public void RemoveEffectHostility(int amount) => EffectPoints -= amount;
    }

    public class AutomatonsService : IAutomatonsService
    {
        public List<(AutomatonModel model, Building building)> Spawned { get; } = new List<(AutomatonModel, Building)>();
        public void SpawnNewAutomaton(AutomatonModel model, Building building) => Spawned.Add((model, building));
    }

    public class GameBlackboardService : IGameBlackboardService
    {
        public Subject<Building> BuildingMoveStarted { get; } = new Subject<Building>();
        public Subject<Building> BuildingMoveStartedCopy { get; } = new Subject<Building>();
        public Subject<Building> BuildingMoveFinished { get; } = new Subject<Building>();
        public Subject<Building> BuildingMoveFinishedCopy { get; } = new Subject<Building>();
    }

    /// <summary>Game time follows the engine's scaled time.</summary>
    public class GameTimeService : IGameTimeService { public float Time => UnityEngine.Time.time; }

    /// <summary>Unlocking a building adds it to the settlement's unlocked content.</summary>
    public class GameContentService : IGameContentService
    {
        public bool IsUnlocked(BuildingModel model) => GameHost.StateService.Content.buildings.Contains(model.Name);
        public void Unlock(BuildingModel model) => GameHost.StateService.Content.buildings.Add(model.Name);
    }

    /// <summary>A map node: walkable when no building stands on it; Area numbers its connected walkable region.</summary>
    public class PathNode
    {
        public bool Walkable { get; set; }
        public uint Area { get; set; }
    }

    public class RoadsService : IRoadsService
    {
        private readonly MapService _map;
        private PathNode[,] _nodes;
        private int _version = -1;

        public RoadsService(MapService map) { _map = map; }

        public PathNode GetNode(int x, int y)
        {
            if (_version != _map.Version) Rebuild();
            return _map.InBounds(x, y) ? _nodes[x, y] : null;
        }

        private void Rebuild()
        {
            _version = _map.Version;
            _nodes = new PathNode[_map.Width, _map.Height];
            for (int x = 0; x < _map.Width; x++)
                for (int y = 0; y < _map.Height; y++)
                    _nodes[x, y] = new PathNode { Walkable = _map.GetBuildingAt(x, y) == null };
            uint area = 0;
            for (int x = 0; x < _map.Width; x++)
                for (int y = 0; y < _map.Height; y++)
                {
                    if (!_nodes[x, y].Walkable || _nodes[x, y].Area != 0) continue;
                    area++;
                    var open = new Stack<(int, int)>();
                    open.Push((x, y));
                    _nodes[x, y].Area = area;
                    while (open.Count > 0)
                    {
                        var (cx, cy) = open.Pop();
                        foreach (var (nx, ny) in new[] { (cx + 1, cy), (cx - 1, cy), (cx, cy + 1), (cx, cy - 1) })
                        {
                            if (!_map.InBounds(nx, ny) || !_nodes[nx, ny].Walkable || _nodes[nx, ny].Area != 0) continue;
                            _nodes[nx, ny].Area = area;
                            open.Push((nx, ny));
                        }
                    }
                }
        }
    }

    /// <summary>Localized texts by key; a missing key reads as the key itself.</summary>
    public class TextsService : ITextsService
    {
        public static Dictionary<string, string> Texts { get; } = new Dictionary<string, string>();
        public string GetLocaText(string key) => key != null && Texts.TryGetValue(key, out var t) ? t : key;
    }

    public class MetaEconomyService : IMetaEconomyService
    {
        public Dictionary<string, int> Currencies { get; } = new Dictionary<string, int>();
        public void Add(MetaCurrency currency) => Currencies[currency.name] = (Currencies.TryGetValue(currency.name, out var c) ? c : 0) + currency.amount;
        public bool IsLastLevel(LevelState level) => level.level >= GameHost.Settings.metaConfig.levels.Length - 1;
    }

    public class MetaPerksService : IMetaPerksService
    {
        public float CurrencyBonus { get; set; }
        public MetaCurrency GetMetaCurrencyGain(MetaCurrency currency) => currency * (1f + CurrencyBonus);
    }

    /// <summary>The meta progression; saving writes MetaSave.save and its won-game backup.</summary>
    public class MetaStateService : IMetaStateService
    {
        public ContentState content = new ContentState();
        public LevelState level = new LevelState();
        public MetaEconomyState economy = new MetaEconomyState();
        [JsonIgnore] public int EmbarkBonusesRebuilt { get; private set; }

        ContentState IMetaStateService.Content => content;
        LevelState IMetaStateService.Level => level;
        MetaEconomyState IMetaStateService.Economy => economy;

        public void SaveState() => SaveWriter.Write("MetaSave.save", this);
        public void SaveGameWonBackup() => SaveWriter.Write("MetaSave_GameWonBackup.save", this);
        public void RebuildEmbarkBonuses() => EmbarkBonusesRebuilt++;
    }

    public class IronmanService : IIronmanService { public MetaConfigModel MetaConfig { get; set; } }
}

namespace Eremite.Services.World
{
    public interface IBiomeService { DifficultyModel Difficulty { get; } }
    public interface ICycleEffectsService { void ChangeEmbarkVillagers(int amount); }

    public class BiomeService : IBiomeService { public DifficultyModel Difficulty { get; set; } }

    public class CycleEffectsService : ICycleEffectsService
    {
        public void ChangeEmbarkVillagers(int amount) => GameHost.WorldStateService.CycleEffects.bonusEmbarkVillagers += amount;
    }
}

namespace Eremite.WorldMap
{
    public class CycleState
    {
        public int sealFragments, totalSealFragments;
        public List<string> buildingsConstructed = new List<string>();
    }

    public class CycleEffectsState { public int bonusPreparationPoints, bonusEmbarkVillagers; }

    public interface IWorldStateService
    {
        CycleState Cycle { get; }
        CycleEffectsState CycleEffects { get; }
        void SaveState();
    }

    /// <summary>The world map's state; saving writes WorldSave.save.</summary>
    public class WorldStateService : IWorldStateService
    {
        public CycleState cycle = new CycleState();
        public CycleEffectsState cycleEffects = new CycleEffectsState();
        CycleState IWorldStateService.Cycle => cycle;
        CycleEffectsState IWorldStateService.CycleEffects => cycleEffects;
        public void SaveState() => Eremite.Services.SaveWriter.Write("WorldSave.save", this);
    }
}

namespace Eremite.View.HUD.Notifications
{
    public interface INewsService { void PublishNews(string title, string desc, AlertSeverity severity, Sprite icon); }

    /// <summary>Records each published news item and prints it.</summary>
    public class NewsService : INewsService
    {
        public List<string> Published { get; } = new List<string>();
        /// <summary>
        /// Unlike the game, which shows news as a notification in the HUD, this stub drops the
        /// severity and icon. It keeps only the title in Published and writes the title and
        /// description to the console.
        /// </summary>
        public void PublishNews(string title, string desc, AlertSeverity severity, Sprite icon)
        {
            Published.Add(title);
            Console.WriteLine($"[News] {title}: {desc}");
        }
    }
}

namespace Eremite.View.HUD
{
    public interface IModeService { ReactiveProperty<bool> BuildingMovingMode { get; } }
    public class ModeService : IModeService { public ReactiveProperty<bool> BuildingMovingMode { get; } = new ReactiveProperty<bool>(false); }
}

namespace Eremite.View.Menu
{
    public interface IProfilesService { string GetProfileFolderPath(); }
    public class ProfilesService : IProfilesService
    {
        public string Folder { get; set; }
        public string GetProfileFolderPath() => Folder;
    }
}
