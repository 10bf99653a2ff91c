// Stand-in for the game's buildings, their states and panels (Eremite.Buildings, Eremite.Buildings.UI,
// Eremite.MapObjects, Eremite.Controller.Roads): plain objects whose state the plug-in reads and changes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Eremite.Model;
using UnityEngine;

namespace Eremite.Buildings
{
    public class BuildingModel : SO
    {
        public LocaText displayName;
#pragma warning disable CS0649, CS0169 // The plug-in reads and sets these by reflection.
        private LocaText description;
        private int order;
#pragma warning restore CS0649, CS0169
        public Sprite icon;
        public BuildingModel replaces;
        public bool isActive = true, isInShop, canBePicked = true, initiallyEssential;
        public DLCType dlc;
        public BaseModelRequirement[] requirements = Array.Empty<BaseModelRequirement>();
        public ModelTag[] usabilityTags = Array.Empty<ModelTag>();
        public GoodRef[] requiredGoods = Array.Empty<GoodRef>();
        public Vector2Int size = new Vector2Int(1, 1);

        public string Description
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => description?.Text ?? string.Empty;
        }
    }

    public class RoadModel : BuildingModel
    {
        public int level;
        public float modificator = 1f;
    }

    public class WorkshopModel : BuildingModel { public WorkshopRecipeModel[] recipes = Array.Empty<WorkshopRecipeModel>(); }
    public class CampModel : BuildingModel { public float maxDistance; public CampRecipeModel[] recipes = Array.Empty<CampRecipeModel>(); }
    public class GathererHutModel : BuildingModel { public float maxDistance; public GathererHutRecipeModel[] recipes = Array.Empty<GathererHutRecipeModel>(); }

    public class RecipeModel : SO
    {
        public RecipeGradeModel grade;
        public float productionTime;
    }

    public class WorkshopRecipeModel : RecipeModel
    {
        public GoodsSet[] requiredGoods = Array.Empty<GoodsSet>();
        public GoodRef producedGood;
        public string GetProducedGood() => producedGood?.Name;
    }

    public class CampRecipeModel : RecipeModel { public GoodModel refGood; }
    public class GathererHutRecipeModel : RecipeModel { public GoodModel refGood; }

    public enum CampMode { AnyTree, GladeMarkedOnly, GladeMarkedAndEdges, GladeEdgesOnly, OutsideGladeOnly }

    public class IngredientState
    {
        public Good good;
        public bool allowed = true;
        public int priority;
    }

    public class WorkshopRecipeState
    {
        public string model;
        public string productName;
        public int limit;
        public bool isLimitLocal;
        public bool active = true;
        public IngredientState[][] ingredients;
    }

    public class WorkshopProductionState { public string recipe; public float progress; }

    public class WorkshopState
    {
        public List<WorkshopRecipeState> recipes = new List<WorkshopRecipeState>();
        public List<WorkshopProductionState> production = new List<WorkshopProductionState>();
    }

    public class RecipeState { public string model; public bool active = true; }
    public class CampState { public CampMode mode; public List<RecipeState> recipes = new List<RecipeState>(); }
    public class GathererHutState { public List<RecipeState> recipes = new List<RecipeState>(); }
    public class StorageState { public int extraRange; }
    public class RoadState { public string model; }

    public class BuildingState { public bool finished = true, isSleeping, lifted; }
    public class UpgradableState { public int workersExtraCapacity; public float productionRateBonus; }

    /// <summary>Goods held by name.</summary>
    public class GoodsCollection
    {
        public Dictionary<string, int> goods = new Dictionary<string, int>();
        public int GetAmount(string name) => goods.TryGetValue(name, out var a) ? a : 0;
        public void Add(Good good) => goods[good.name] = GetAmount(good.name) + good.amount;
        public void Remove(Good good) => goods[good.name] = Math.Max(0, GetAmount(good.name) - good.amount);
    }

    public class BuildingStorage { public GoodsCollection goods = new GoodsCollection(); }

    public class BuildingView
    {
        public Vector2Int shownField;
        public void ShowMoved(Vector2Int field, Vector2Int size) => shownField = field;
    }

    /// <summary>A placed building. Its field is its position on the map grid (world x and z).</summary>
    public abstract class Building
    {
        /// <summary>Counts per settlement: a settlement built again gives its buildings the same ids.</summary>
        internal static int NextId = 1;
        public int Id { get; } = NextId++;
        public BuildingModel BuildingModel { get; }
        public Vector3 Position { get; private set; }
        public int Rotation { get; set; }
        public bool IsMirrored { get; set; }
        public BuildingState BuildingState { get; } = new BuildingState();
        public UpgradableState UpgradableState { get; } = new UpgradableState();
        public BuildingView BuildingView { get; } = new BuildingView();
        public int MovesCount { get; private set; }

        protected Building(BuildingModel model) { BuildingModel = model; }

        public string ModelName => BuildingModel.Name;
        public string DisplayName => BuildingModel.displayName?.Text ?? ModelName;
        public Vector2Int Field => new Vector2Int(Mathf.RoundToInt(Position.x), Mathf.RoundToInt(Position.z));
        public Vector2Int Size => BuildingModel.size;
        public bool IsFinished() => BuildingState.finished;
        public void SetPosition(Vector3 position) => Position = position;
        public void BuildingMoved() => MovesCount++;
    }

    public class ProductionBuilding : Building
    {
        public int[] Workers { get; set; } = Array.Empty<int>();
        protected ProductionBuilding(BuildingModel model) : base(model) { }
        public int CountWorkers() => Workers.Count(w => w > 0);
        public bool AllWorkersIdling() => Workers.Where(w => w > 0).All(w => GameHost.ActorsService?.GetActor(w)?.isIdle ?? true);
    }

    public interface IWorkshop { }

    public class Workshop : ProductionBuilding, IWorkshop
    {
        public WorkshopModel model;
        public WorkshopState state = new WorkshopState();
        public BuildingStorage IngredientsStorage { get; } = new BuildingStorage();

        public Workshop(WorkshopModel model) : base(model)
        {
            this.model = model;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeLimitFor(WorkshopRecipeState recipe, int amount, bool isLocalChange)
        {
            recipe.limit = amount;
            recipe.isLimitLocal = isLocalChange;
        }

        public void AddNewRecipe(WorkshopRecipeModel recipe) => state.recipes.Add(GameHost.RecipesService.CreateWorkshopRecipeState(recipe.Name));
        public WorkshopRecipeModel GetRecipeModel(WorkshopRecipeState recipe) => GameHost.Settings.GetWorkshopRecipe(recipe.model);
    }

    public class Camp : ProductionBuilding
    {
        public CampModel model;
        public CampState state = new CampState();
        public Camp(CampModel model) : base(model) { this.model = model; }
        public CampRecipeModel GetRecipeModel(RecipeState recipe) => model.recipes.FirstOrDefault(r => r.Name == recipe.model);
    }

    public class GathererHut : ProductionBuilding
    {
        public GathererHutModel model;
        public GathererHutState state = new GathererHutState();
        public GathererHut(GathererHutModel model) : base(model) { this.model = model; }
        public GathererHutRecipeModel GetRecipeModel(RecipeState recipe) => model.recipes.FirstOrDefault(r => r.Name == recipe.model);
    }

    /// <summary>A warehouse; the main storage holds the settlement's goods.</summary>
    public class Storage : Building
    {
        public StorageState state = new StorageState();
        public GoodsCollection goods = new GoodsCollection();
        public Storage(BuildingModel model) : base(model) { }
        public int GetAmount(string name) => goods.GetAmount(name);
    }

    public class Hearth : Building
    {
        public Hearth(BuildingModel model) : base(model) { }

        /// <summary>Called when the hearth is taken down: it leaves the map and the buildings list.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnRemoved()
        {
            GameHost.MapService?.RemoveFromGrid(this);
            (GameHost.BuildingsService as Eremite.Services.BuildingsService)?.Hearths.Remove(Id);
        }
    }

    public class Road : Building
    {
        public RoadModel model;
        public Road(RoadModel model) : base(model) { this.model = model; }
    }
}

namespace Eremite.Buildings.UI
{
    /// <summary>A panel of the game's HUD; hiding it deactivates its object.</summary>
    public class PreviewPanel : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Hide() => gameObject.SetActive(false);
    }

    public class BuildingPanel : PreviewPanel { }

    public class WorkshopPanel : BuildingPanel
    {
        private Workshop current;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show(Workshop workshop) { current = workshop; gameObject.SetActive(true); }
    }

    public class HearthPanel : BuildingPanel
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show(Hearth hearth) => gameObject.SetActive(true);
    }

    public class StoragePanel : BuildingPanel
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show(Storage storage) => gameObject.SetActive(true);
    }

    public class CampPanel : BuildingPanel
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show(Camp camp) => gameObject.SetActive(true);
    }

    public class GathererHutPanel : BuildingPanel
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show(GathererHut hut) => gameObject.SetActive(true);
    }

    /// <summary>One recipe row of the workshop panel; the player toggles its ingredients.</summary>
    public class WorkshopRecipeSlot : MonoBehaviour
    {
        private IWorkshop workshop;
        private WorkshopRecipeState state;

        public void SetUp(IWorkshop workshop, WorkshopRecipeState state)
        {
            this.workshop = workshop;
            this.state = state;
        }

        /// <summary>The player's click on an ingredient: it flips whether the ingredient is allowed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnIngredientChanged(IngredientState ingredient) => ingredient.allowed = !ingredient.allowed;
    }
}

namespace Eremite.MapObjects
{
    public class NaturalResourceState { public int charges = 1; public bool isAvailable = true, isGladeEdge, isMarked; }

    /// <summary>A tree on one field.</summary>
    public class NaturalResource
    {
        public Vector2Int Field;
        public NaturalResourceState State = new NaturalResourceState();
        public bool CanBeGathered() => State.charges > 0;
        public bool IsMarked() => State.isMarked;
    }

    public class ResourceDepositState { public int id, chargesLeft = 1; public bool isAvailable = true, isActive = true; }

    /// <summary>A deposit of one good, covering Size fields from Field.</summary>
    public class ResourceDeposit
    {
        public Vector2Int Field;
        public Vector2Int Size = new Vector2Int(1, 1);
        public GoodModel good;
        public ResourceDepositState State = new ResourceDepositState();
        public bool IsActive() => State.isActive;
        public bool CanBeGathered(Eremite.Buildings.GathererHutRecipeModel recipe) => recipe?.refGood != null && recipe.refGood == good;
    }
}

namespace Eremite.Controller.Roads
{
    /// <summary>Builds one mesh for every road: road i is the quad at triangle indices i*6 .. i*6+5.</summary>
    public class RoadsGenerator : MonoBehaviour
    {
        private List<Eremite.Buildings.Road> roads = new List<Eremite.Buildings.Road>();
        private int[] triangles = Array.Empty<int>();
        private Mesh mesh;
        private MeshFilter meshFilter;

        public void SetUp(List<Eremite.Buildings.Road> roads, MeshFilter meshFilter)
        {
            this.roads = roads;
            this.meshFilter = meshFilter;
            mesh = meshFilter.mesh ??= new Mesh();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateMesh()
        {
            triangles = new int[roads.Count * 6];
            for (int i = 0; i < roads.Count; i++)
            {
                int v = i * 4;
                new[] { v, v + 1, v + 2, v + 2, v + 3, v }.CopyTo(triangles, i * 6);
            }
            mesh.subMeshCount = 1;
            mesh.SetTriangles(triangles, 0);
        }
    }
}
