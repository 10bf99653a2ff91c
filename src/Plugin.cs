/*
 * Loads the mod as a BepInEx plugin. Awake binds the config, applies every Harmony patch in the
 * assembly, and subscribes to two ATS_API event bus events. On init references it registers
 * content, and on each settlement start it reloads per-settlement state before starting each
 * feature manager. Update then runs the managers' ticks every four real-time seconds. The
 * _settlementReady flag links these steps: it is set only after a start succeeds, and cleared,
 * with end-of-settlement cleanup, once Svc.Active turns false.
 */
using System.Reflection;
using ATS_ImperialLogistics.SupplyChain;
using ATS_ImperialLogistics.Workshops;
using ATS_ImperialLogistics.Camps;
using ATS_ImperialLogistics.Overtime;
using ATS_ImperialLogistics.Roads;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ATS_ImperialLogistics
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("API", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.dallatec.ats.imperiallogistics";
        public const string PluginName = "Imperial Logistics & Overtime";
        public const string PluginVersion = "1.1.1";

        internal static ManualLogSource Log;
        private Harmony _harmony;
        private float _nextSlowTickTime;
        private bool _settlementReady;
        private const float SlowTickInterval = 4f;

        private void Awake()
        {
            Log = Logger;
            
            // HideAndDontSave hides the GameObject that hosts this component, and excludes it from
            // scene saving and from unused-asset unloading.
            gameObject.hideFlags = HideFlags.HideAndDontSave;
            
            // Bind comes before PatchAll and the listeners so that every ModConfig entry exists
            // before patched code or the handlers below can run.
            ModConfig.Bind(Config);
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(Plugin).Assembly);

            ATS_API.Helpers.EventBus.OnInitReferences.AddListener(OnInitReferences);
            ATS_API.Helpers.EventBus.OnStartGame.AddListener(OnStartSettlement);

            Log.LogInfo($"{PluginName} v{PluginVersion} loaded!");
        }

        private void OnDestroy()
        {
            // Runs overtime cleanup when the plugin itself is destroyed, a case where Update's
            // end-of-settlement path gets no chance to run.
            ImperialOvertimeManager.OnSettlementEnded();
        }

        private void OnInitReferences()
        {
            // An exception in one registration skips the calls after it. It is logged, not
            // rethrown.
            try
            {
                SmartSupplyChainManager.EnsureInitialized(false);
                WorkshopMasteryManager.RegisterUpgradedRecipesOnInit();
                ImperialOvertimeManager.RegisterModelsOnInit();
                ImperialHighwayManager.RegisterOnInit();
            }
            catch (System.Exception ex)
            {
                Log.LogError($"Error during OnInitReferences: {ex}");
            }
        }

        private void OnStartSettlement(bool isNewSettlement)
        {
            try
            {
                // Resets the converter, as Update does when a settlement ends, before loading this
                // session's state; the managers start only after LoadForSession and sanitizing.
                Persistence.VanillaSaveConverter.OnSettlementEnded();
                Persistence.SettlementModState.LoadForSession(isNewSettlement);
                Persistence.VanillaSaveConverter.SanitizeMetaAndWorldSavesInMemory();
                WorkshopMasteryManager.SyncRecipeMapToState();
                SmartSupplyChainManager.OnSettlementStarted();
                SmartCampAutoMover.OnSettlementStarted();
                ImperialHighwayManager.OnSettlementStarted();
                ImperialOvertimeManager.OnSettlementStarted();
                // Reached only when no step above threw, so a failed start does not set the flag.
                // The first slow tick comes 1.5 seconds after start.
                _settlementReady = true;
                _nextSlowTickTime = Time.unscaledTime + 1.5f;
                Log.LogInfo($"Settlement session initialized (isNewSettlement={isNewSettlement}).");
            }
            catch (System.Exception ex)
            {
                Log.LogError($"Error during OnStartSettlement: {ex}");
            }
        }

        private void Update()
        {
            if (!ATS_ImperialLogistics.Helpers.Svc.Active)
            {
                // Only the first inactive frame after a ready settlement runs cleanup; clearing
                // the flag keeps later frames from repeating it.
                if (_settlementReady)
                {
                    _settlementReady = false;
                    ImperialOvertimeManager.OnSettlementEnded();
                    Persistence.VanillaSaveConverter.OnSettlementEnded();
                }
                return;
            }
            if (!_settlementReady) return;
            // While the revert lock holds, the schedule is not advanced, so a tick runs on the
            // first frame after the lock clears.
            if (Persistence.VanillaSaveConverter.IsRevertLocked) return;

            if (Time.unscaledTime >= _nextSlowTickTime)
            {
                // The next time is measured from now rather than from the previous target, so a
                // long frame never causes several ticks in a row. unscaledTime ignores the game's
                // time scale.
                _nextSlowTickTime = Time.unscaledTime + SlowTickInterval;
                // An exception from one manager skips the managers after it for this tick only.
                try
                {
                    SmartSupplyChainManager.Tick();
                    SmartCampAutoMover.Tick();
                    ImperialOvertimeManager.Tick();
                }
                catch (System.Exception ex)
                {
                    Log.LogError($"Error in ImperialLogistics slow tick: {ex}");
                }
            }
        }
    }
}
