/*
 * Exposes the game's services as short static properties on a class deriving from Serviceable, so
 * the rest of the mod can reach storage, buildings, reputation and the other services without
 * doing its own lookup. Each property reads the matching inherited member on every access and
 * caches nothing. Active combines the game-active flag with a non-null game controller. The two
 * click helpers do nothing when no sound manager is present.
 */
using ATS_API.Helpers;
using Eremite;
using Eremite.Buildings.UI;
using Eremite.Model;
using Eremite.Model.Orders;
using Eremite.Services;
using Eremite.Services.World;
using Eremite.View.HUD.Notifications;
using Eremite.View.Menu;
using Eremite.View.HUD;
using Eremite.WorldMap;

namespace ATS_ImperialLogistics.Helpers;

internal sealed class Svc : Serviceable
{
    public static Settings Cfg => Settings;
    /// <summary>
    /// Requires both conditions, so a set active flag without a game controller still reads as
    /// inactive.
    /// </summary>
    public static bool Active => IsGameActive && GameController != null;

    public static IStateService State => StateService;
    /// <summary>
    /// EconomyHelper reads Main from this service and removes goods through it.
    /// </summary>
    public static IStorageService Storage => StorageService;
    public static IBuildingsService Buildings => BuildingsService;
    public static IWorkshopsService Workshops => WorkshopsService;
    public static IMapService Map => MapService;
    public static IConstructionService Construction => ConstructionService;
    public static IResourcesService Resources => ResourcesService;
    public static IDepositsService Deposits => DepositsService;
    public static IActorsService Actors => ActorsService;
    public static IOrdersService Orders => OrdersService;
    public static IRecipesService Recipes => RecipesService;
    public static IReputationService Reputation => ReputationService;
    public static IResolveService Resolve => ResolveService;
    public static IRacesService Races => RacesService;
    public static IVillagersService Villagers => VillagersService;
    public static IEffectsService Effects => EffectsService;
    public static IHostilityService Hostility => HostilityService;
    public static IAutomatonsService Automatons => AutomatonsService;
    public static INewsService News => NewsService;
    public static IModeService Mode => ModeService;
    public static IGameBlackboardService Blackboard => GameBlackboardService;
    public static IGameTimeService GameTimeSvc => GameTimeService;
    public static IGameContentService GameContent => GameContentService;
    public static IRoadsService Roads => RoadsService;
    public static IBiomeService BiomeSvc => BiomeService;
    public static ITextsService Texts => TextsService;
    public static IProfilesService Profiles => ProfilesService;
    public static IMetaEconomyService MetaEconomy => MetaEconomyService;
    public static IMetaPerksService MetaPerks => MetaPerksService;
    public static IMetaStateService MetaState => MetaStateService;
    public static IIronmanService Ironman => IronmanService;
    public static IWorldStateService WorldState => WorldStateService;
    /// <summary>
    /// Unlike the other properties, this one can return null instead of throwing.
    /// </summary>
    public static ICycleEffectsService CycleEffects
    {
        get
        {
            // The bare catch swallows any exception raised while reading the inherited member and
            // reports it as null, so callers must null-check this property.
            try { return CycleEffectsService; } catch { return null; }
        }
    }

    /// <summary>
    /// The null-conditional call skips playback when the sound manager is null instead of throwing.
    /// </summary>
    public static void PlayClickSuccess() => SoundsManager?.PlayButtonSound();
    public static void PlayClickFail() => SoundsManager?.PlayFailedSound();
}
