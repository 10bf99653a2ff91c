// Stand-in for the game's service access (Eremite.Serviceable): the protected statics Svc reads, backed by
// GameHost, whose instances the example and tests install.
using Eremite.Model;
using Eremite.Services;
using Eremite.Services.World;
using Eremite.View.HUD;
using Eremite.View.HUD.Notifications;
using Eremite.View.Menu;
using Eremite.WorldMap;

namespace Eremite
{
    public class GameController { }

    /// <summary>UI sounds; it counts what it plays.</summary>
    public class SoundsManager
    {
        public int ButtonSounds { get; private set; }
        public int FailedSounds { get; private set; }
        /// <summary>
        /// Unlike the game's sound manager, which plays the UI sound, this stub plays no audio and
        /// only counts each call. Tests can read the count to see how many button and failed sounds
        /// were asked for.
        /// </summary>
        public void PlayButtonSound() => ButtonSounds++;
        public void PlayFailedSound() => FailedSounds++;
    }

    /// <summary>The running game's settings and services, as the host sets them.</summary>
    public static class GameHost
    {
        public static Settings Settings;
        public static bool IsGameActive;
        public static GameController GameController;
        public static SoundsManager SoundsManager;
        public static IStateService StateService;
        public static IStorageService StorageService;
        public static IBuildingsService BuildingsService;
        public static IWorkshopsService WorkshopsService;
        public static IMapService MapService;
        public static IConstructionService ConstructionService;
        public static IResourcesService ResourcesService;
        public static IDepositsService DepositsService;
        public static IActorsService ActorsService;
        public static IOrdersService OrdersService;
        public static IRecipesService RecipesService;
        public static IReputationService ReputationService;
        public static IResolveService ResolveService;
        public static IRacesService RacesService;
        public static IVillagersService VillagersService;
        public static IEffectsService EffectsService;
        public static IHostilityService HostilityService;
        public static IAutomatonsService AutomatonsService;
        public static INewsService NewsService;
        public static IModeService ModeService;
        public static IGameBlackboardService GameBlackboardService;
        public static IGameTimeService GameTimeService;
        public static IGameContentService GameContentService;
        public static IRoadsService RoadsService;
        public static IBiomeService BiomeService;
        public static ITextsService TextsService;
        public static IProfilesService ProfilesService;
        public static IMetaEconomyService MetaEconomyService;
        public static IMetaPerksService MetaPerksService;
        public static IMetaStateService MetaStateService;
        public static IIronmanService IronmanService;
        public static IWorldStateService WorldStateService;
        public static ICycleEffectsService CycleEffectsService;
    }

    /// <summary>Base of the game's classes that use services; each static reads GameHost at call time.</summary>
    public abstract class Serviceable
    {
        protected static Settings Settings => GameHost.Settings;
        protected static bool IsGameActive => GameHost.IsGameActive;
        protected static GameController GameController => GameHost.GameController;
        protected static SoundsManager SoundsManager => GameHost.SoundsManager;
        protected static IStateService StateService => GameHost.StateService;
        protected static IStorageService StorageService => GameHost.StorageService;
        protected static IBuildingsService BuildingsService => GameHost.BuildingsService;
        protected static IWorkshopsService WorkshopsService => GameHost.WorkshopsService;
        protected static IMapService MapService => GameHost.MapService;
        protected static IConstructionService ConstructionService => GameHost.ConstructionService;
        protected static IResourcesService ResourcesService => GameHost.ResourcesService;
        protected static IDepositsService DepositsService => GameHost.DepositsService;
        protected static IActorsService ActorsService => GameHost.ActorsService;
        protected static IOrdersService OrdersService => GameHost.OrdersService;
        protected static IRecipesService RecipesService => GameHost.RecipesService;
        protected static IReputationService ReputationService => GameHost.ReputationService;
        protected static IResolveService ResolveService => GameHost.ResolveService;
        protected static IRacesService RacesService => GameHost.RacesService;
        protected static IVillagersService VillagersService => GameHost.VillagersService;
        protected static IEffectsService EffectsService => GameHost.EffectsService;
        protected static IHostilityService HostilityService => GameHost.HostilityService;
        protected static IAutomatonsService AutomatonsService => GameHost.AutomatonsService;
        protected static INewsService NewsService => GameHost.NewsService;
        protected static IModeService ModeService => GameHost.ModeService;
        protected static IGameBlackboardService GameBlackboardService => GameHost.GameBlackboardService;
        protected static IGameTimeService GameTimeService => GameHost.GameTimeService;
        protected static IGameContentService GameContentService => GameHost.GameContentService;
        protected static IRoadsService RoadsService => GameHost.RoadsService;
        protected static IBiomeService BiomeService => GameHost.BiomeService;
        protected static ITextsService TextsService => GameHost.TextsService;
        protected static IProfilesService ProfilesService => GameHost.ProfilesService;
        protected static IMetaEconomyService MetaEconomyService => GameHost.MetaEconomyService;
        protected static IMetaPerksService MetaPerksService => GameHost.MetaPerksService;
        protected static IMetaStateService MetaStateService => GameHost.MetaStateService;
        protected static IIronmanService IronmanService => GameHost.IronmanService;
        protected static IWorldStateService WorldStateService => GameHost.WorldStateService;

        /// <summary>Throws when the world's cycle effects are not set up, as outside a world map.</summary>
        protected static ICycleEffectsService CycleEffectsService => GameHost.CycleEffectsService
            ?? throw new System.InvalidOperationException("Cycle effects service is not available.");
    }
}
