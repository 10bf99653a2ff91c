/*
 * Runs an "overtime" phase for a settlement whose objectives are finished without a loss.
 * RegisterModelsOnInit builds four order models and their reward effects once. The next wave that
 * has not been completed is then kept spawned through reflective calls into OrdersService, and its
 * objectives are refreshed from storage counts. Completing a wave banks meta currency, Citadel
 * experience and cycle bonuses, then spawns the following wave. A second reward stream turns
 * positive reputation into milestones with rising thresholds. The class also rewrites
 * result-screen text and builds hearth and storage dock buttons. Shared state lives in static
 * fields and in SettlementModState.Current, which is saved after each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UniRx;
using Eremite.View.HUD.Orders;
using Eremite.View.HUD.Result;
using Eremite.WorldMap;
using Eremite.WorldMap.UI;
using Eremite.Buildings;
using Eremite.Buildings.UI;
using Eremite.Model;
using Eremite.Model.Orders;
using Eremite.Model.Effects;
using Eremite.Model.State;
using Eremite.Model.Meta;
using Eremite.Services;
using Eremite.Services.World;
using Eremite.View;
using ATS_API.Effects;
using ATS_API.Orders;
using ATS_API.Helpers;
using ATS_API.Localization;
using Newtonsoft.Json;
using ATS_ImperialLogistics.Helpers;
using ATS_ImperialLogistics.UI;
using ATS_ImperialLogistics.Persistence;

namespace ATS_ImperialLogistics.Overtime
{
    /// <summary>
    /// All members are static, so cached models, effect references and reflection handles last for
    /// the whole process. Only the order subscription and the two excess-reputation timing fields
    /// are reset per settlement, by OnSettlementEnded.
    /// </summary>
    public static class ImperialOvertimeManager
    {
        /// <summary>
        /// One order model per wave, created by RegisterModelsOnInit. Live OrderState entries are
        /// matched to these by comparing state.model with each model's Name, so a null model makes
        /// its wave invisible to every lookup below.
        /// </summary>
        private static OrderModel _wave1Order;
        private static OrderModel _wave2Order;
        private static OrderModel _wave3Order;
        private static OrderModel _wave4Order;

        /// <summary>
        /// The primary reward effects are kept so TryGetDynamicRewardDescription can recognise them
        /// by reference identity and replace their fixed registration-time text with amounts scaled
        /// for the current difficulty.
        /// </summary>
        private static Eremite.Model.EffectModel _wave1RewardEffect;
        private static Eremite.Model.EffectModel _wave2RewardEffect;
        private static Eremite.Model.EffectModel _wave3RewardEffect;
        private static Eremite.Model.EffectModel _wave4RewardEffect;
        /// <summary>
        /// One shared hostility perk model serves every warded hearth. Its amount is overwritten
        /// just before each Apply or Remove, so each hearth's own stored reduction is the value
        /// applied or reversed.
        /// </summary>
        private static Eremite.Model.EffectModel _stormWardPerkEffect;

        /// <summary>
        /// Subscription to OrdersService.OnOrderCompleted. It is disposed in OnSettlementEnded, and
        /// OnSettlementStarted calls that first, so at most one subscription is held through this
        /// field.
        /// </summary>
        private static IDisposable _orderCompletedSub;
        /// <summary>
        /// Set only after Svc.Cfg is known to be non-null, so an early call with no config leaves
        /// this false and a later call can still build the models.
        /// </summary>
        private static bool _modelsRegistered;

        /// <summary>
        /// Handles to non-public OrdersService members. They are resolved lazily the first time a
        /// wave is spawned or progress changes, then cached. CreateFullOrder is required; the
        /// others are skipped when not found.
        /// </summary>
        private static MethodInfo _createFullOrderMethod;
        private static MethodInfo _startOrderMethod;
        private static FieldInfo _orderPickedSubjectField;
        private static FieldInfo _orderTrackingSubjectField;

        /// <summary>
        /// These calculator members are resolved once when the class is initialised. If either of
        /// the first two is null, TickResolveExcessReputation returns before doing any work.
        /// </summary>
        private static readonly MethodInfo RrcGetRoundedResolveMethod = AccessTools.Method(typeof(ResolveReputationCalculator), "GetRoundedResolveFor");

        private static readonly MethodInfo RrcCalculateReputationMethod = AccessTools.Method(typeof(ResolveReputationCalculator), "CalculateReputationFor");

        private static readonly MethodInfo RrcSavePointsToDisplayMethod = AccessTools.Method(typeof(ResolveReputationCalculator), "SavePointsToDipslay");

        /// <summary>
        /// Read by reflection to tell whether a reputation-bar tooltip belongs to the positive
        /// side; only that side receives the overtime text.
        /// </summary>
        private static readonly FieldInfo RepBarTooltipPositiveField = AccessTools.Field(typeof(ReputationBarTooltipTrigger), "positive");
        /// <summary>
        /// Text component of the game-result popup. ApplyVictoryContinueScreenText overwrites it
        /// when the game is won.
        /// </summary>
        private static readonly FieldInfo ResultPopupDescTextField = AccessTools.Field(typeof(GameResultPopup), "descText");
        /// <summary>
        /// Sum of the positive per-second reputation rates from the last resolve tick. The tooltip
        /// multiplies it by 60 to show a per-minute rate, and it is zeroed when the feature is
        /// inactive or resolve reputation is blocked.
        /// </summary>
        private static float _lastResolveExcessRepPerSec;
        /// <summary>
        /// Unscaled time of the last save of excess-reputation progress. Resolve-driven gains with
        /// no milestone are saved at most once every 10 seconds of real time.
        /// </summary>
        private static float _lastExcessRepSaveTime;

        /// <summary>
        /// Returns false when GameObjectives is missing, unfinished, or lost. A finished, unlost
        /// game counts as overtime if it was won, or if this settlement's mod state already marked
        /// overtime as initialised.
        /// </summary>
        public static bool IsInOvertime()
        {
            var state = Svc.State?.GameObjectives;
            if (state == null || !state.finished || state.hasLost)
            {
                return false;
            }
            return state.hasWon || SettlementModState.Current.OvertimeInitialized;
        }

        /// <summary>
        /// Builds every effect and order model at most once per process. Only the primary effects
        /// and the storm-ward perk are stored in fields. The parts effects exist only inside their
        /// orders as the secondary reward.
        /// </summary>
        public static void RegisterModelsOnInit()
        {
            if (_modelsRegistered || Svc.Cfg == null) return;
            _modelsRegistered = true;

            // The perk is created first so RenderHearthDock and OnHearthRemoved find it non-null
            // whenever registration has run.
            _stormWardPerkEffect = CreateStormWardEffect();

            // -------------------------------------------------------------------------
            // I. Charter of Industrial Foundation (Orders I)
            // -------------------------------------------------------------------------
            _wave1RewardEffect = CreateRewardEffect(
                "ImperialCharter_Reward1",
                "Imperial Charter Stipend",
                $"Grants +1 Wildfire Essence, +2 Parts, and banks +{Math.Max(0, ModConfig.Wave1BreadReward.Value)} Citadel Food Stockpiles (scales with Difficulty) on delivery.",
                GoodsTypes.WildfireEssence,
                1
            );

            // The primary effects grant only Wildfire Essence through the goods builder. The Food
            // Stockpiles, Machinery and other amounts named in their descriptions are credited
            // separately by GrantGrandOrderMetaRewards. Those descriptions are fixed text built
            // from config at registration.
            var wave1PartsReward = CreateRewardEffect(
                "ImperialCharter_Reward1_Parts",
                "Imperial Charter Parts",
                "Grants +2 Parts for expanding camps and infrastructure.",
                GoodsTypes.Parts,
                2
            );

            // -------------------------------------------------------------------------
            // II. Charter of the Royal Supply Convoy (Orders II)
            // -------------------------------------------------------------------------
            _wave2RewardEffect = CreateRewardEffect(
                "ImperialCharter_Reward2",
                "Royal Convoy Payout",
                $"Grants +1 Wildfire Essence and banks +{Math.Max(0, ModConfig.Wave2BreadReward.Value)} Food Stockpiles & +{Math.Max(0, ModConfig.Wave2MachineryReward.Value)} Machinery (scales with Difficulty), plus +{Math.Max(0, ModConfig.Wave2BonusEmbarkPoints.Value)} Cycle Embarkation Point.",
                GoodsTypes.WildfireEssence,
                1
            );

            // Attached to wave II as its reputationReward slot; the +2 Parts figure in this text
            // matches the amount passed below.
            var wave2PartsReward = CreateRewardEffect(
                "ImperialCharter_Reward2_Parts",
                "Royal Convoy Parts",
                "Grants +2 Parts for expanding camps and infrastructure.",
                GoodsTypes.Parts,
                2
            );

            // -------------------------------------------------------------------------
            // III. Charter of the Grand Viceroy (Orders III)
            // -------------------------------------------------------------------------
            _wave3RewardEffect = CreateRewardEffect(
                "ImperialCharter_Reward3",
                "Grand Viceroy Treasury",
                $"Grants +2 Wildfire Essence and banks +{Math.Max(0, ModConfig.Wave3BreadReward.Value)} Food Stockpiles, +{Math.Max(0, ModConfig.Wave3MachineryReward.Value)} Machinery, & +{Math.Max(0, ModConfig.Wave3ArtifactsReward.Value)} Artifacts (scales with Difficulty), plus +{Math.Max(0, ModConfig.Wave3BonusEmbarkPoints.Value)} Cycle Embarkation Point and +{Math.Max(0, ModConfig.Wave3BonusCycleVillagers.Value)} Cycle Starting Villager.",
                GoodsTypes.WildfireEssence,
                2
            );

            // Wave III's secondary reward, raising the Parts grant from 2 to 3.
            var wave3PartsReward = CreateRewardEffect(
                "ImperialCharter_Reward3_Parts",
                "Grand Viceroy Parts",
                "Grants +3 Parts.",
                GoodsTypes.Parts,
                3
            );

            // -------------------------------------------------------------------------
            // IV. Charter of the Ancient Seals (Orders IV)
            // -------------------------------------------------------------------------
            _wave4RewardEffect = CreateRewardEffect(
                "ImperialCharter_Reward4",
                "Ancient Seal Expedition",
                $"Grants +2 Wildfire Essence, +4 Parts, and banks +{Math.Max(0, ModConfig.Wave4SealFragmentsReward.Value)} Cycle Seal Fragment(s) (scales with Difficulty).",
                GoodsTypes.WildfireEssence,
                2
            );

            // Wave IV's secondary reward of 4 Parts, matching the "+4 Parts" in the wave IV
            // primary description.
            var wave4PartsReward = CreateRewardEffect(
                "ImperialCharter_Reward4_Parts",
                "Ancient Seal Expedition Parts",
                "Grants +4 Parts.",
                GoodsTypes.Parts,
                4
            );

            // -------------------------------------------------------------------------
            // GRAND ORDER DEFINITIONS
            // Order runtime uses GetLogics() to index GoodLogic objectives and compares
            // against state.objectives[i].amount, so each wave gets three Good objectives
            // in matching order.
            // -------------------------------------------------------------------------

            // Wave I: Industrial Charter (Boards + Food + Items)
            _wave1Order = BuildGrandOrder(
                "GrandOrder_Wave1",
                "Imperial Charter I: Industrial Foundation",
                new OrderLogic[]
                {
                    MakeGoodObjective(GoodsTypes.Boards, 25),
                    MakeGoodObjective(GoodsTypes.Food, 25),
                    MakeGoodObjective(GoodsTypes.Items, 30)
                },
                primaryReward: _wave1RewardEffect,
                secondaryReward: wave1PartsReward
            );

            // Wave II: Royal Supply Convoy (Food + Meds + Cloth)
            _wave2Order = BuildGrandOrder(
                "GrandOrder_Wave2",
                "Imperial Charter II: Royal Supply Convoy",
                new OrderLogic[]
                {
                    MakeGoodObjective(GoodsTypes.Food, 45),
                    MakeGoodObjective(GoodsTypes.Meds, 35),
                    MakeGoodObjective(GoodsTypes.Cloth, 35)
                },
                primaryReward: _wave2RewardEffect,
                secondaryReward: wave2PartsReward
            );

            // Wave III: Grand Viceroy Commission (Meds + Food + Tools)
            _wave3Order = BuildGrandOrder(
                "GrandOrder_Wave3",
                "Imperial Charter III: Grand Viceroy Commission",
                new OrderLogic[]
                {
                    MakeGoodObjective(GoodsTypes.Meds, 90),
                    MakeGoodObjective(GoodsTypes.Food, 90),
                    MakeGoodObjective(GoodsTypes.Tools, 45)
                },
                primaryReward: _wave3RewardEffect,
                secondaryReward: wave3PartsReward
            );

            // Wave IV: Ancient Seals (Meds + Food + Tools)
            _wave4Order = BuildGrandOrder(
                "GrandOrder_Wave4",
                "Imperial Charter IV: Ancient Seal Expedition",
                new OrderLogic[]
                {
                    MakeGoodObjective(GoodsTypes.Meds, 120),
                    MakeGoodObjective(GoodsTypes.Food, 120),
                    MakeGoodObjective(GoodsTypes.Tools, 60)
                },
                primaryReward: _wave4RewardEffect,
                secondaryReward: wave4PartsReward
            );

            // Logged once per process, because the _modelsRegistered guard stops any repeat.
            Plugin.Log.LogInfo($"ImperialOvertimeManager registered Grand Orders I–IV and Storm-Ward perks.");
        }


        /// <summary>
        /// Builds a positive perk whose hostility amount is the negated absolute value of the
        /// config setting. For example, a setting of 3 or of -3 both yield amount -3. The Wildfire
        /// Essence good's icon is used when it has one.
        /// </summary>
        private static Eremite.Model.EffectModel CreateStormWardEffect()
        {
            var builder = new EffectBuilder<HostilityEffectModel>(Plugin.PluginGuid, "HearthStormWard_Effect", null);
            builder.SetPositive(true);
            builder.SetDisplayName("Imperial Storm-Ward", SystemLanguage.English);
            builder.SetDescription($"Reduces Forest Hostility by {Mathf.Abs(ModConfig.HearthStormWardHostilityReduction.Value)} via reinforced Hearth wildfire beacons.", SystemLanguage.English);

            var eff = builder.EffectModel;
            var wfModel = GoodsTypes.WildfireEssence.ToGoodModel();
            if (wfModel?.icon != null) eff.overrideIcon = wfModel.icon;
            eff.amount = -Mathf.Abs(ModConfig.HearthStormWardHostilityReduction.Value);
            eff.isPerk = true;
            return eff;
        }

        /// <summary>
        /// Builds a positive goods effect that grants the given amount of the good, named by
        /// goodType.ToName(). The good's own icon replaces the default when it is available.
        /// </summary>
        private static Eremite.Model.EffectModel CreateRewardEffect(string shortName, string title, string description, GoodsTypes goodType, int amount)
        {
            var builder = new GoodsEffectBuilder(Plugin.PluginGuid, shortName);
            builder.SetPositive(true);
            builder.SetDisplayName(title, SystemLanguage.English);
            builder.SetDescription(description, SystemLanguage.English);
            builder.SetGood(amount, goodType.ToName());

            var eff = builder.EffectModel;
            var goodModel = goodType.ToGoodModel();
            if (goodModel?.icon != null)
            {
                eff.overrideIcon = goodModel.icon;
            }
            return eff;
        }

        /// <summary>
        /// A GoodLogic objective requiring the given amount. Its progress is not left to delivery:
        /// SyncActiveGrandOrderProgress overwrites the matching objective state with the current
        /// storage count of that good.
        /// </summary>
        private static OrderLogic MakeGoodObjective(GoodsTypes goodType, int amount)
        {
            return new GoodLogic
            {
                goodRef = new GoodRef
                {
                    good = goodType.ToGoodModel(),
                    amount = amount
                }
            };
        }

        /// <summary>
        /// Creates an order that cannot fail, has no tiers, biome exclusions, tags or requirements,
        /// and uses a single Legendary logics set. The objective order inside that set must match
        /// the order of the objective states, because progress sync pairs them by index.
        /// </summary>
        private static OrderModel BuildGrandOrder(string shortName, string displayTitle, OrderLogic[] objectives, Eremite.Model.EffectModel primaryReward, Eremite.Model.EffectModel secondaryReward)
        {
            var data = OrdersManager.New(Plugin.PluginGuid, shortName);
            var model = data.Model;
            model.isActive = true;
            model.canBeFailed = false;
            model.tiers = Array.Empty<OrderTierModel>();
            model.excludeOnBiomes = Array.Empty<BiomeModel>();
            model.usabilityTags = Array.Empty<ModelTag>();
            model.requirements = Array.Empty<BaseModelRequirement>();
            model.displayName = LocalizationManager.ToLocaText(Plugin.PluginGuid, shortName, "Title", displayTitle);
            model.hasCustomDeliverText = false;

            var logicsSet = new OrderLogicsSet
            {
                difficulty = OrderDifficulty.Legendary,
                logics = objectives
            };
            model.logicsSets = new[] { logicsSet };

            // The primary reward is the only entry in rewards1, at chance 100, so it is the reward
            // that applies. rewards2 and rewards3 are empty, and the Parts effect rides in the
            // reputationReward slot instead.
            model.rewards1 = new[] { new EffectsTableEntity { effect = primaryReward, chance = 100 } };
            model.rewards2 = Array.Empty<EffectsTableEntity>();
            model.rewards3 = Array.Empty<EffectsTableEntity>();
            model.reputationReward = secondaryReward;

            // Called only after every field above is set, so the synced data carries the finished
            // model.
            data.Sync();
            return model;
        }


        /// <summary>
        /// Disposes any previous subscription before subscribing again, so repeated starts do not
        /// stack completion handlers. A settlement loaded already in overtime is activated at once
        /// rather than waiting for Tick.
        /// </summary>
        public static void OnSettlementStarted()
        {
            OnSettlementEnded();
            if (Svc.Orders?.OnOrderCompleted != null)
            {
                _orderCompletedSub = Svc.Orders.OnOrderCompleted.Subscribe(OnAnyOrderCompleted);
            }

            if (ModConfig.EnableImperialOvertime.Value && IsInOvertime())
            {
                EnsureOvertimeActive();
            }
        }

        /// <summary>
        /// Drops the completion subscription and clears both excess-reputation timing fields. The
        /// persisted mod state is left as it is.
        /// </summary>
        public static void OnSettlementEnded()
        {
            _orderCompletedSub?.Dispose();
            _orderCompletedSub = null;
            _lastResolveExcessRepPerSec = 0f;
            _lastExcessRepSaveTime = 0f;
        }

        /// <summary>
        /// Returns early when the feature is off, a revert lock is active, or the game is not in
        /// overtime. The first activation also waits until time is running (timeScale above 0).
        /// After that, each call re-checks that the expected wave exists and refreshes its
        /// objective counts.
        /// </summary>
        public static void Tick()
        {
            if (!ModConfig.EnableImperialOvertime.Value || VanillaSaveConverter.IsRevertLocked) return;
            if (!IsInOvertime()) return;

            if (!SettlementModState.Current.OvertimeInitialized)
            {
                if (Time.timeScale <= 0f) return;
                EnsureOvertimeActive();
                return;
            }

            EnsureExpectedGrandOrderPresent();
            SyncActiveGrandOrderProgress();
        }

        /// <summary>
        /// The one-time part is guarded by OvertimeInitialized and saved straight away, so the news
        /// item appears once per settlement. The wave check and progress sync run on every call.
        /// </summary>
        public static void EnsureOvertimeActive()
        {
            if (!ModConfig.EnableImperialOvertime.Value || VanillaSaveConverter.IsRevertLocked || Svc.Orders == null) return;

            if (!SettlementModState.Current.OvertimeInitialized)
            {
                SettlementModState.Current.OvertimeInitialized = true;
                SettlementModState.Save();

                Svc.News?.PublishNews(
                    "Imperial Overtime Charter Activated!",
                    "Check your Orders panel for Grand Orders that bank Citadel Stockpiles, Seal Fragments & Cycle Boons, and Hearths for Storm-Wards.",
                    Eremite.Services.Monitors.AlertSeverity.Neutral,
                    GoodsTypes.WildfireEssence.ToGoodModel()?.icon
                );
            }

            EnsureExpectedGrandOrderPresent();
            SyncActiveGrandOrderProgress();
        }

        /// <summary>
        /// Picks the lowest wave from 1 to 4 that is not in CompletedGrandOrderWaves. For example,
        /// {1, 2} gives 3, and {1, 3} gives 2. A null set gives 1, and a set holding all four
        /// spawns nothing.
        /// </summary>
        private static void EnsureExpectedGrandOrderPresent()
        {
            var completed = SettlementModState.Current.CompletedGrandOrderWaves;

            int nextExpectedWave = 1;
            while (nextExpectedWave <= 4 && completed != null && completed.Contains(nextExpectedWave))
            {
                nextExpectedWave++;
            }

            if (nextExpectedWave > 4) return; // All done
            SpawnGrandOrderWave(nextExpectedWave);
        }

        /// <summary>
        /// Maps the wave number to its model; any number outside 1 to 4, or an unregistered model,
        /// ends the call. An existing order is reused, so repeated calls from Tick do not create
        /// duplicates.
        /// </summary>
        private static void SpawnGrandOrderWave(int wave)
        {
            OrderModel targetModel = wave switch
            {
                1 => _wave1Order,
                2 => _wave2Order,
                3 => _wave3Order,
                4 => _wave4Order,
                _ => null
            };
            if (targetModel == null || Svc.Orders?.Orders == null) return;

            // Check if already active
            bool alreadyActive = Svc.Orders.Orders.Any(o => o != null && o.model == targetModel.Name);
            // The check matches any entry in Orders with this model name, whether or not it is
            // completed. In that case only the highest-spawned record is raised and the objectives
            // are refreshed.
            if (alreadyActive)
            {
                if (SettlementModState.Current.HighestGrandOrderWaveSpawned < wave)
                {
                    SettlementModState.Current.HighestGrandOrderWaveSpawned = wave;
                    SettlementModState.Save();
                }
                SyncActiveGrandOrderProgress();
                return;
            }

            try
            {
                // Each reflection lookup runs only while its cached handle is still null.
                if (_createFullOrderMethod == null)
                {
                    _createFullOrderMethod = AccessTools.Method(typeof(OrdersService), "CreateFullOrder");
                }
                if (_startOrderMethod == null)
                {
                    _startOrderMethod = AccessTools.Method(typeof(OrdersService), "StartOrder");
                }
                if (_orderPickedSubjectField == null)
                {
                    _orderPickedSubjectField = AccessTools.Field(typeof(OrdersService), "orderPickedSubject");
                }

                // Only CreateFullOrder is required. StartOrder and the picked subject are invoked
                // through null checks, so a missing one skips that step without aborting the
                // spawn.
                if (_createFullOrderMethod == null)
                {
                    Plugin.Log.LogError("OrdersService.CreateFullOrder method not found via reflection; cannot spawn Grand Order.");
                    return;
                }

                // Uses the first configured order tier's name, or an empty string when none are
                // configured.
                string tierModelName = (Svc.Cfg.ordersTiers != null && Svc.Cfg.ordersTiers.Length > 0)
                    ? Svc.Cfg.ordersTiers[0].Name
                    : string.Empty;

                // The current game time is passed as the deadline argument, with 0.01 used when
                // there is no time service.
                float orderDeadline = Svc.GameTimeSvc != null ? Svc.GameTimeSvc.Time : 0.01f;

                // The arguments follow CreateFullOrder's parameter order: tier name, model,
                // deadline, the literal source string, and 0. The returned object is cast to
                // OrderState.
                OrderState state = (OrderState)_createFullOrderMethod.Invoke(
                    Svc.Orders, 
                    new object[] { tierModelName, targetModel, orderDeadline, "ImperialOvertime", 0 }
                );

                // The new state is marked tracked and added to the live order list before
                // StartOrder runs. The picked subject is then pushed so UniRx subscribers receive
                // the new order.
                if (state != null)
                {
                    state.tracked = true;
                    Svc.Orders.Orders.Add(state);
                    _startOrderMethod?.Invoke(Svc.Orders, new object[] { state });

                    if (_orderPickedSubjectField != null)
                    {
                        var subject = _orderPickedSubjectField.GetValue(Svc.Orders) as Subject<OrderState>;
                        subject?.OnNext(state);
                    }

                    // Syncs at once, so the new order shows current storage counts without waiting
                    // for the next Tick.
                    SyncActiveGrandOrderProgress();
                    // Math.Max keeps the record from moving backwards if an earlier wave is
                    // spawned again to fill a gap.
                    SettlementModState.Current.HighestGrandOrderWaveSpawned = Math.Max(SettlementModState.Current.HighestGrandOrderWaveSpawned, wave);
                    SettlementModState.Save();

                    Plugin.Log.LogInfo($"Spawned Imperial Overtime Grand Order Wave {wave} ({targetModel.Name}).");
                }
            }
            catch (Exception ex)
            {
                // Reflection failures are logged and the wave stays unspawned. Tick calls
                // EnsureExpectedGrandOrderPresent on every call, so the spawn is retried.
                Plugin.Log.LogError($"Failed to spawn Grand Order Wave {wave}: {ex}");
            }
        }

        /// <summary>
        /// Only picked orders that are neither completed nor failed and whose model is one of the
        /// four waves are touched. Each GoodLogic objective's amount is set to the current storage
        /// count of its good. For example, 18 Boards in storage against a target of 25 gives amount
        /// 18. Because the count mirrors storage, it can fall when goods are used.
        /// </summary>
        private static void SyncActiveGrandOrderProgress()
        {
            if (Svc.Orders?.Orders == null || Svc.Storage == null || Svc.Cfg == null) return;

            foreach (var state in Svc.Orders.Orders)
            {
                if (state == null || state.completed || state.isFailed || !state.picked) continue;

                OrderModel parentModel = null;
                if (_wave1Order != null && state.model == _wave1Order.Name) parentModel = _wave1Order;
                else if (_wave2Order != null && state.model == _wave2Order.Name) parentModel = _wave2Order;
                else if (_wave3Order != null && state.model == _wave3Order.Name) parentModel = _wave3Order;
                else if (_wave4Order != null && state.model == _wave4Order.Name) parentModel = _wave4Order;

                if (parentModel == null || state.objectives == null) continue;

                var logics = parentModel.GetLogics(state);
                if (logics == null) continue;

                bool anyChanged = false;
                // Kept at least 0.01 so an uninitialised objective gets a positive initTime and is
                // not stamped again on later calls.
                float nowTime = Mathf.Max(0.01f, Svc.GameTimeSvc != null ? Svc.GameTimeSvc.Time : 0.01f);
                // Iterating to the shorter of the two arrays keeps the index valid if the state
                // has fewer or more objectives than the model's logics.
                int iterateCount = Math.Min(state.objectives.Length, logics.Length);
                for (int i = 0; i < iterateCount; i++)
                {
                    var objectiveState = state.objectives[i];
                    if (objectiveState == null) continue;

                    if (objectiveState.initTime <= 0f)
                    {
                        objectiveState.initTime = nowTime;
                    }

                    if (logics[i] is GoodLogic gl && gl.goodRef?.good != null)
                    {
                        // The count is looked up by the good reference's name from settlement
                        // storage, not from deliveries.
                        int currentAmount = Svc.Storage.GetAmount(gl.goodRef.Name);
                        if (objectiveState.amount != currentAmount)
                        {
                            objectiveState.amount = currentAmount;
                            anyChanged = true;
                        }
                    }
                }

                // The tracking subject is pushed only when a value changed, so unchanged orders do
                // not raise a UI update on every tick.
                if (anyChanged)
                {
                    if (_orderTrackingSubjectField == null)
                    {
                        _orderTrackingSubjectField = AccessTools.Field(typeof(OrdersService), "orderTrackingSubject");
                    }
                    if (_orderTrackingSubjectField != null)
                    {
                        var subject = _orderTrackingSubjectField.GetValue(Svc.Orders) as Subject<OrderState>;
                        subject?.OnNext(state);
                    }
                }
            }
        }

        /// <summary>
        /// Ignores non-wave orders, and does nothing when the feature is disabled. Each completed
        /// wave banks its rewards and spawns the next wave. Wave IV spawns nothing, ending the
        /// chain.
        /// </summary>
        private static void OnAnyOrderCompleted(OrderState completedOrder)
        {
            if (!ModConfig.EnableImperialOvertime.Value || completedOrder == null || string.IsNullOrEmpty(completedOrder.model))
            {
                return;
            }

            if (_wave1Order != null && completedOrder.model == _wave1Order.Name)
            {
                GrantGrandOrderMetaRewards(1);
                SpawnGrandOrderWave(2);
                return;
            }

            if (_wave2Order != null && completedOrder.model == _wave2Order.Name)
            {
                GrantGrandOrderMetaRewards(2);
                SpawnGrandOrderWave(3);
                return;
            }

            if (_wave3Order != null && completedOrder.model == _wave3Order.Name)
            {
                GrantGrandOrderMetaRewards(3);
                SpawnGrandOrderWave(4);
                return;
            }

            if (_wave4Order != null && completedOrder.model == _wave4Order.Name)
            {
                GrantGrandOrderMetaRewards(4);
            }
        }

        /// <summary>
        /// Uses the difficulty rewardsMultiplier only when scaling is enabled and the multiplier is
        /// positive. Any positive base yields at least 1. For example, base 3 × 1.5 = 4.5, which
        /// RoundToInt rounds to the even value 4, and base 1 × 0.3 rounds to 0 and is raised to 1.
        /// </summary>
        private static int ScaleSealFragments(int baseAmount)
        {
            if (baseAmount <= 0) return 0;
            float multiplier = 1.0f;
            if (ModConfig.ScaleOvertimeRewardsWithDifficulty.Value)
            {
                var diff = Svc.BiomeSvc?.Difficulty;
                if (diff != null && diff.rewardsMultiplier > 0f)
                {
                    multiplier = diff.rewardsMultiplier;
                }
            }
            return Math.Max(1, Mathf.RoundToInt(baseAmount * multiplier));
        }

        /// <summary>
        /// Same rule as the seal fragments: no scaling unless enabled, round to nearest, and a
        /// minimum of 1 for any positive base.
        /// </summary>
        private static int ScaleCitadelExp(int baseAmount)
        {
            if (baseAmount <= 0) return 0;
            float multiplier = 1.0f;
            if (ModConfig.ScaleOvertimeRewardsWithDifficulty.Value)
            {
                var diff = Svc.BiomeSvc?.Difficulty;
                if (diff != null && diff.rewardsMultiplier > 0f)
                {
                    multiplier = diff.rewardsMultiplier;
                }
            }
            return Math.Max(1, Mathf.RoundToInt(baseAmount * multiplier));
        }

        /// <summary>
        /// Adds experience level by level, stopping when the amount runs out, after 50 iterations,
        /// at the economy's last level, or at the end of the levels table. Each step fills up to
        /// targetExp; reaching it advances the level, resets exp to 0, takes the next level's
        /// expCeiling as the new target, and consumes the finished level's rewards. For example,
        /// level 2 at 80/100 given 50 adds 20, levels up, then adds 30, giving actualGained 50 and
        /// levelsGained 1.
        /// </summary>
        private static void GrantCitadelExp(int amount, out int actualGained, out int levelsGained)
        {
            actualGained = 0;
            levelsGained = 0;

            if (amount <= 0 || Svc.MetaState?.Level == null || Svc.MetaEconomy == null) return;

            LevelState levelState = Svc.MetaState.Level;

            // The Ironman meta config's level table is preferred, with the general config's table
            // as fallback.
            LevelModel[] levelsConfig = Svc.Ironman?.MetaConfig?.levels ?? Svc.Cfg?.metaConfig?.levels;
            if (levelsConfig == null || levelsConfig.Length == 0) return;

            int remainingExp = amount;
            int safety = 0;

            while (remainingExp > 0 && safety++ < 50 && !Svc.MetaEconomy.IsLastLevel(levelState))
            {
                // Stops if the stored level cannot index the table, rather than reading past it.
                if (levelState.level < 0 || levelState.level >= levelsConfig.Length) break;

                var currentLevelModel = levelsConfig[levelState.level];
                // A target of zero or below is seeded from the current level's ceiling before the
                // remaining room is measured.
                if (levelState.targetExp <= 0 && currentLevelModel != null)
                {
                    levelState.targetExp = currentLevelModel.expCeiling;
                }

                // When the level is already at or above its target, it advances without spending
                // any of the amount. At the last table entry the loop stops instead.
                int canReachForCurrentLevel = Math.Max(0, levelState.targetExp - levelState.exp);
                if (canReachForCurrentLevel <= 0)
                {
                    if (levelState.level + 1 >= levelsConfig.Length) break;

                    var nextLevelModel = levelsConfig[levelState.level + 1];
                    levelState.level += 1;
                    levelState.exp = 0;
                    // If the next level's model is null, the previous target is kept.
                    levelState.targetExp = nextLevelModel != null ? nextLevelModel.expCeiling : levelState.targetExp;
                    ConsumeLevelRewards(currentLevelModel);
                    levelsGained++;
                    continue;
                }

                int toAdd = Math.Min(remainingExp, canReachForCurrentLevel);
                levelState.exp += toAdd;

                // Each added point is also counted in the current cycle's experience tally when
                // the economy state exists.
                if (Svc.MetaState.Economy != null)
                {
                    Svc.MetaState.Economy.currentCycleExp += toAdd;
                }

                actualGained += toAdd;
                remainingExp -= toAdd;

                // At the last table entry the level does not advance here. The next iteration
                // finds no room and breaks, so the leftover amount is not counted in actualGained.
                if (levelState.exp >= levelState.targetExp)
                {
                    if (levelState.level + 1 < levelsConfig.Length)
                    {
                        var nextLevelModel = levelsConfig[levelState.level + 1];
                        levelState.level += 1;
                        levelState.exp = 0;
                        levelState.targetExp = nextLevelModel != null ? nextLevelModel.expCeiling : levelState.targetExp;
                        ConsumeLevelRewards(currentLevelModel);
                        levelsGained++;
                    }
                }
            }

            // One news item is published per grant, showing the final level as a 1-based number
            // (stored level + 1).
            if (levelsGained > 0)
            {
                int citadelLevel = levelState.level + 1;
                Plugin.Log.LogInfo($"[Imperial Overtime] Smoldering City Level Up! Reached Level {citadelLevel} (+{levelsGained} level(s), +{actualGained} XP).");

                Svc.News?.PublishNews(
                    $"Smoldering City Level Up — Level {citadelLevel}!",
                    $"Imperial Overtime XP unlocked Level {citadelLevel} and its Smoldering City rewards.",
                    Eremite.Services.Monitors.AlertSeverity.Neutral,
                    GoodsTypes.WildfireEssence.ToGoodModel()?.icon
                );
            }
        }

        /// <summary>
        /// Each reward is consumed inside its own try, so one failure is logged as a warning and
        /// the rest are still granted.
        /// </summary>
        private static void ConsumeLevelRewards(LevelModel completedLevel)
        {
            if (completedLevel?.rewards == null) return;

            for (int i = 0; i < completedLevel.rewards.Length; i++)
            {
                var reward = completedLevel.rewards[i];
                if (reward == null) continue;

                try
                {
                    reward.Consume();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Failed consuming level-up reward '" + reward.Name + "': " + ex.Message);
                }
            }
        }

        /// <summary>
        /// When scaling is enabled, the currency is multiplied by the positive difficulty
        /// multiplier and then passed through the meta-perk gain adjustment. When scaling is off,
        /// both steps are skipped and the base is returned. Any positive base yields at least 1.
        /// </summary>
        private static int ScaleMetaCurrency(MetaCurrencyTypes currencyType, int baseAmount)
        {
            if (baseAmount <= 0) return 0;

            MetaCurrency reward = new MetaCurrency(currencyType.ToName(), baseAmount);

            if (ModConfig.ScaleOvertimeRewardsWithDifficulty.Value)
            {
                var diff = Svc.BiomeSvc?.Difficulty;
                if (diff != null && diff.rewardsMultiplier > 0f)
                {
                    reward *= diff.rewardsMultiplier;
                }

                if (Svc.MetaPerks != null)
                {
                    reward = Svc.MetaPerks.GetMetaCurrencyGain(reward);
                }
            }

            return Math.Max(1, reward.amount);
        }

        /// <summary>
        /// Empty when scaling is disabled or there is no difficulty. Otherwise it has a leading
        /// space, so it can be appended directly, and shows the multiplier to two places: " (Name
        /// 1.50x)", or " (1.50x Difficulty)" when the name is empty.
        /// </summary>
        private static string GetDifficultyLabel()
        {
            var diff = Svc.BiomeSvc?.Difficulty;
            if (!ModConfig.ScaleOvertimeRewardsWithDifficulty.Value || diff == null) return string.Empty;

            string displayName = diff.GetDisplayName();
            if (!string.IsNullOrEmpty(displayName))
            {
                return $" ({displayName} {diff.rewardsMultiplier:F2}x)";
            }
            return $" ({diff.rewardsMultiplier:F2}x Difficulty)";
        }

        /// <summary>
        /// Returns false for any effect other than the five tracked ones, leaving the caller's
        /// normal description in place. The storm-ward text only needs config. Wave texts need an
        /// active game because they run the same scaling as GrantGrandOrderMetaRewards, so the
        /// shown amounts match what will be banked.
        /// </summary>
        public static bool TryGetDynamicRewardDescription(Eremite.Model.EffectModel effect, out string description)
        {
            description = null;
            if (effect == null) return false;

            bool isWave1 = ReferenceEquals(effect, _wave1RewardEffect);
            bool isWave2 = ReferenceEquals(effect, _wave2RewardEffect);
            bool isWave3 = ReferenceEquals(effect, _wave3RewardEffect);
            bool isWave4 = ReferenceEquals(effect, _wave4RewardEffect);
            bool isStormWard = ReferenceEquals(effect, _stormWardPerkEffect);

            if (!isWave1 && !isWave2 && !isWave3 && !isWave4 && !isStormWard) return false;

            if (isStormWard)
            {
                int reduction = Mathf.Abs(ModConfig.HearthStormWardHostilityReduction.Value);
                description = $"Reduces Forest Hostility by {reduction} via reinforced Hearth wildfire beacons.";
                return true;
            }

            // Reached only for wave effects; with no active game the fixed registration text
            // stays.
            if (!Svc.Active) return false;

            string diffLabel = GetDifficultyLabel();

            if (isWave1)
            {
                int bread = ScaleMetaCurrency(MetaCurrencyTypes.Bread, Math.Max(0, ModConfig.Wave1BreadReward.Value));
                int xp = ScaleCitadelExp(Math.Max(0, ModConfig.Wave1ExpReward.Value));
                // The XP clause is omitted when the scaled experience is 0, which happens whenever
                // the configured base is 0 or below.
                string xpStr = xp > 0 ? $" & +{xp} Citadel XP" : string.Empty;
                description = $"Grants +1 Wildfire Essence, +2 Parts, and banks +{bread} Citadel Food Stockpiles{xpStr}{diffLabel} on delivery.";
            }
            else if (isWave2)
            {
                int bread = ScaleMetaCurrency(MetaCurrencyTypes.Bread, Math.Max(0, ModConfig.Wave2BreadReward.Value));
                int mach = ScaleMetaCurrency(MetaCurrencyTypes.Machinery, Math.Max(0, ModConfig.Wave2MachineryReward.Value));
                int xp = ScaleCitadelExp(Math.Max(0, ModConfig.Wave2ExpReward.Value));
                // Embarkation points, and below starting villagers, are shown unscaled, matching
                // how they are granted.
                int embark = Math.Max(0, ModConfig.Wave2BonusEmbarkPoints.Value);
                string xpStr = xp > 0 ? $", +{xp} XP" : string.Empty;
                description = $"Grants +1 Wildfire Essence and banks +{bread} Food Stockpiles, +{mach} Machinery{xpStr}{diffLabel}, and +{embark} Cycle Embarkation Point.";
            }
            else if (isWave3)
            {
                int bread = ScaleMetaCurrency(MetaCurrencyTypes.Bread, Math.Max(0, ModConfig.Wave3BreadReward.Value));
                int mach = ScaleMetaCurrency(MetaCurrencyTypes.Machinery, Math.Max(0, ModConfig.Wave3MachineryReward.Value));
                int art = ScaleMetaCurrency(MetaCurrencyTypes.Artifacts, Math.Max(0, ModConfig.Wave3ArtifactsReward.Value));
                int xp = ScaleCitadelExp(Math.Max(0, ModConfig.Wave3ExpReward.Value));
                int embark = Math.Max(0, ModConfig.Wave3BonusEmbarkPoints.Value);
                int villagers = Math.Max(0, ModConfig.Wave3BonusCycleVillagers.Value);
                string xpStr = xp > 0 ? $", +{xp} XP" : string.Empty;
                description = $"Grants +2 Wildfire Essence and banks +{bread} Food Stockpiles, +{mach} Machinery, +{art} Artifacts{xpStr}{diffLabel}, +{embark} Cycle Embarkation Point, and +{villagers} Cycle Starting Villager.";
            }
            else if (isWave4)
            {
                int seals = ScaleSealFragments(Math.Max(0, ModConfig.Wave4SealFragmentsReward.Value));
                int xp = ScaleCitadelExp(Math.Max(0, ModConfig.Wave4ExpReward.Value));
                string xpStr = xp > 0 ? $" & +{xp} Citadel XP" : string.Empty;
                // "Fragment" becomes plural for every count other than 1.
                description = $"Grants +2 Wildfire Essence, +4 Parts, and banks +{seals} Cycle Seal Fragment{(seals == 1 ? "" : "s")}{xpStr}{diffLabel} toward reforging Ancient Seals.";
            }
            return true;
        }

        /// <summary>
        /// Rewards for a wave are granted once per settlement. The wave is added to the completed
        /// set first, and a duplicate add returns before anything is granted. Embark points and
        /// villagers are not scaled. Currency, experience and cycle values are written to the meta
        /// and world states. The totals banked in mod state are updated afterwards, whether or not
        /// the persistence block succeeded.
        /// </summary>
        private static void GrantGrandOrderMetaRewards(int wave)
        {
            bool added = SettlementModState.Current.CompletedGrandOrderWaves.Add(wave);
            if (!added) return;

            int breadAmt = 0;
            int machAmt = 0;
            int artAmt = 0;
            int embarkAmt = 0;
            int villagerAmt = 0;
            int sealFragmentsAmt = 0;
            int citadelExpAmt = 0;

            // Each wave reads only its own config values; any value not set by its case stays 0
            // and is skipped below.
            switch (wave)
            {
                case 1:
                    breadAmt = Math.Max(0, ModConfig.Wave1BreadReward.Value);
                    citadelExpAmt = Math.Max(0, ModConfig.Wave1ExpReward.Value);
                    break;
                case 2:
                    breadAmt = Math.Max(0, ModConfig.Wave2BreadReward.Value);
                    machAmt = Math.Max(0, ModConfig.Wave2MachineryReward.Value);
                    embarkAmt = Math.Max(0, ModConfig.Wave2BonusEmbarkPoints.Value);
                    citadelExpAmt = Math.Max(0, ModConfig.Wave2ExpReward.Value);
                    break;
                case 3:
                    breadAmt = Math.Max(0, ModConfig.Wave3BreadReward.Value);
                    machAmt = Math.Max(0, ModConfig.Wave3MachineryReward.Value);
                    artAmt = Math.Max(0, ModConfig.Wave3ArtifactsReward.Value);
                    embarkAmt = Math.Max(0, ModConfig.Wave3BonusEmbarkPoints.Value);
                    villagerAmt = Math.Max(0, ModConfig.Wave3BonusCycleVillagers.Value);
                    citadelExpAmt = Math.Max(0, ModConfig.Wave3ExpReward.Value);
                    break;
                case 4:
                    sealFragmentsAmt = Math.Max(0, ModConfig.Wave4SealFragmentsReward.Value);
                    citadelExpAmt = Math.Max(0, ModConfig.Wave4ExpReward.Value);
                    break;
            }

            // Scaling yields 0 for a zero base, so waves without that currency add nothing.
            int grantedBread = ScaleMetaCurrency(MetaCurrencyTypes.Bread, breadAmt);
            int grantedMachinery = ScaleMetaCurrency(MetaCurrencyTypes.Machinery, machAmt);
            int grantedArtifacts = ScaleMetaCurrency(MetaCurrencyTypes.Artifacts, artAmt);
            int grantedSealFragments = ScaleSealFragments(sealFragmentsAmt);

            int grantedCitadelExp = ScaleCitadelExp(citadelExpAmt);
            int levelsGained = 0;
            int expGained = 0;

            // Failures while applying or saving meta and world values are logged and do not stop
            // the banking and news below.
            try
            {
                if (Svc.MetaEconomy != null)
                {
                    if (grantedBread > 0)
                        Svc.MetaEconomy.Add(new MetaCurrency(MetaCurrencyTypes.Bread.ToName(), grantedBread));
                    if (grantedMachinery > 0)
                        Svc.MetaEconomy.Add(new MetaCurrency(MetaCurrencyTypes.Machinery.ToName(), grantedMachinery));
                    if (grantedArtifacts > 0)
                        Svc.MetaEconomy.Add(new MetaCurrency(MetaCurrencyTypes.Artifacts.ToName(), grantedArtifacts));
                }

                if (grantedCitadelExp > 0)
                {
                    GrantCitadelExp(grantedCitadelExp, out expGained, out levelsGained);
                }

                // Tracks whether world state was modified, so it is saved at most once.
                bool worldDirty = false;
                if (Svc.WorldState?.CycleEffects != null)
                {
                    if (embarkAmt > 0)
                    {
                        Svc.WorldState.CycleEffects.bonusPreparationPoints += embarkAmt;
                        worldDirty = true;
                    }
                    if (villagerAmt > 0)
                    {
                        // Prefers the cycle-effects service. Otherwise it edits the world state
                        // field directly and asks the meta state to rebuild embark bonuses, if the
                        // meta state exists.
                        if (Svc.CycleEffects != null)
                        {
                            Svc.CycleEffects.ChangeEmbarkVillagers(villagerAmt);
                        }
                        else
                        {
                            Svc.WorldState.CycleEffects.bonusEmbarkVillagers += villagerAmt;
                            Svc.MetaState?.RebuildEmbarkBonuses();
                        }
                        worldDirty = true;
                    }
                }

                if (grantedSealFragments > 0)
                {
                    // Wave IV yields Cycle Seal Fragments (WorldState.Cycle.sealFragments).
                    if (Svc.WorldState?.Cycle != null)
                    {
                        // Both the spendable fragment count and the running total rise by the same
                        // amount.
                        Svc.WorldState.Cycle.sealFragments += grantedSealFragments;
                        Svc.WorldState.Cycle.totalSealFragments += grantedSealFragments;
                        worldDirty = true;
                    }
                }

                if (worldDirty)
                {
                    Svc.WorldState.SaveState();
                }

                // Meta state is saved, along with its game-won backup, on every call, even when
                // only world values changed.
                Svc.MetaState?.SaveState();
                Svc.MetaState?.SaveGameWonBackup();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Failed persisting Meta/Cycle rewards for Wave {wave}: {ex}");
            }

            var saveData = SettlementModState.Current;
            saveData.OvertimeBankedBread += grantedBread;
            saveData.OvertimeBankedMachinery += grantedMachinery;
            saveData.OvertimeBankedArtifacts += grantedArtifacts;
            saveData.OvertimeBankedEmbarkPoints += embarkAmt;
            saveData.OvertimeBankedCycleVillagers += villagerAmt;
            saveData.OvertimeBankedSealFragments += grantedSealFragments;
            // The experience actually applied by GrantCitadelExp is banked, not the scaled
            // request, so experience left over past the last level is not counted.
            saveData.OvertimeBankedExp += expGained;
            saveData.OvertimeLevelsGained += levelsGained;
            // The mod state is flushed here rather than queued, so the completed wave and its
            // totals are written before the news is shown.
            SettlementModState.FlushToDisk(true);

            var summaryParts = new List<string>();
            if (grantedBread > 0) summaryParts.Add($"+{grantedBread} Food Stockpiles");
            if (grantedMachinery > 0) summaryParts.Add($"+{grantedMachinery} Machinery");
            if (grantedArtifacts > 0) summaryParts.Add($"+{grantedArtifacts} Artifacts");
            if (expGained > 0) summaryParts.Add($"+{expGained} XP");
            if (embarkAmt > 0) summaryParts.Add($"+{embarkAmt} Cycle Embark Point");
            if (villagerAmt > 0) summaryParts.Add($"+{villagerAmt} Cycle Starting Villager");
            if (grantedSealFragments > 0) summaryParts.Add($"+{grantedSealFragments} Seal Fragment{(grantedSealFragments == 1 ? "" : "s")}");

            // The summary lists only non-zero amounts; if all are zero the reward text is empty.
            string diffLabel = GetDifficultyLabel();
            string rewardText = string.Join(", ", summaryParts);
            
            Plugin.Log.LogInfo($"[Imperial Overtime] Completed Grand Order Wave {wave}{diffLabel}! Banked permanently to MetaSave/WorldSave: {rewardText}");

            Svc.News?.PublishNews(
                $"Grand Order {wave} Completed — Citadel Treasury Updated!",
                $"Banked permanently{diffLabel}: {rewardText}.",
                Eremite.Services.Monitors.AlertSeverity.Neutral,
                GoodsTypes.WildfireEssence.ToGoodModel()?.icon
            );
        }

        /// <summary>
        /// Requires an active game, no revert lock, both config switches on, overtime in effect,
        /// and overtime already initialised. Initialisation happens in EnsureOvertimeActive, so
        /// reputation before that point is not counted.
        /// </summary>
        public static bool IsExcessReputationActive()
        {
            return Svc.Active &&
                   !VanillaSaveConverter.IsRevertLocked &&
                   ModConfig.EnableImperialOvertime.Value &&
                   ModConfig.EnableOvertimeExcessReputation.Value &&
                   IsInOvertime() &&
                   SettlementModState.Current.OvertimeInitialized;
        }

        /// <summary>
        /// For each race with villagers, the race's rounded resolve and its reputation change per
        /// second are read through the calculator's private methods, with 1f as the last argument.
        /// Each race's rate, including negative ones, is saved for display, but only positive rates
        /// are summed. The sum times dt is recorded as excess. For example, rates of 0.02 and 0.01
        /// per second over dt 0.016 record 0.00048.
        /// </summary>
        public static void TickResolveExcessReputation(ResolveReputationCalculator calculator)
        {
            if (calculator == null || !IsExcessReputationActive())
            {
                _lastResolveExcessRepPerSec = 0f;
                return;
            }

            var races = Svc.Races?.Races;
            if (races == null || Svc.Villagers == null || RrcGetRoundedResolveMethod == null || RrcCalculateReputationMethod == null)
                return;

            // While resolve reputation is blocked, every race's displayed rate is set to 0 and
            // nothing is recorded.
            if (Svc.Effects != null && Svc.Effects.IsReputationFromResolveBlocked())
            {
                _lastResolveExcessRepPerSec = 0f;
                if (RrcSavePointsToDisplayMethod != null)
                {
                    for (int k = 0; k < races.Length; k++)
                    {
                        var blockedRace = races[k];
                        if (blockedRace == null) continue;
                        RrcSavePointsToDisplayMethod.Invoke(calculator, new object[] { blockedRace.Name, 0f });
                    }
                }
                return;
            }

            // Delta time is capped at 0.25 seconds so a long frame cannot record a burst, and is 0
            // while paused.
            float dt = Time.timeScale > 0f ? Mathf.Clamp(Time.deltaTime, 0f, 0.25f) : 0f;
            float totalDeltaRepPerSec = 0f;

            for (int i = 0; i < races.Length; i++)
            {
                var race = races[i];
                if (race == null) continue;

                int raceAmount = Svc.Villagers.GetRaceAmount(race.Name);
                float changePerSecond = 0f;

                if (raceAmount > 0)
                {
                    int roundedResolve = (int)RrcGetRoundedResolveMethod.Invoke(calculator, new object[] { race });
                    changePerSecond = (float)RrcCalculateReputationMethod.Invoke(calculator, new object[] { race, (float)roundedResolve, raceAmount, 1f });
                    
                    if (changePerSecond > 0f)
                    {
                        totalDeltaRepPerSec += changePerSecond;
                    }
                }

                RrcSavePointsToDisplayMethod?.Invoke(calculator, new object[] { race.Name, changePerSecond });
            }

            _lastResolveExcessRepPerSec = totalDeltaRepPerSec;

            if (totalDeltaRepPerSec > 0f && dt > 0f)
            {
                ImperialOvertimeManager.RecordExcessReputation(totalDeltaRepPerSec * dt,
                    ReputationChangeSource.ResolveChange, "High Resolve");
            }
        }

        /// <summary>
        /// The threshold is 1 plus the completed milestones times the configured step, with a
        /// negative step treated as 0. For example, a step of 0.5 after 4 milestones gives 3.0.
        /// </summary>
        private static float GetNextExcessReputationThreshold(int completedMilestones)
        {
            float perMilestoneIncrease = Mathf.Max(0f, ModConfig.ExcessReputationStepIncrease.Value);
            return Mathf.Max(0.25f, 1.0f + (Math.Max(0, completedMilestones) * perMilestoneIncrease));
        }

        /// <summary>
        /// Progress accumulates, and the loop grants as many milestones as fit, subtracting each
        /// threshold so the remainder carries over. For example, with step 0.5, no milestones and
        /// progress 0.8, adding 1.0 gives 1.8. Threshold 1 leaves 0.8 and grants milestone 1; the
        /// next threshold of 1.5 is not reached. Thresholds stay positive, so the loop always ends.
        /// </summary>
        public static void RecordExcessReputation(float amount, ReputationChangeSource source, string reason)
        {
            if (amount <= 0f || !IsExcessReputationActive()) return;

            var data = SettlementModState.Current;
            data.OvertimeExcessReputationProgress += amount;

            int granted = 0;

            while (true)
            {
                float threshold = GetNextExcessReputationThreshold(data.OvertimeExcessReputationMilestones);
                if (data.OvertimeExcessReputationProgress < threshold)
                {
                    break;
                }

                data.OvertimeExcessReputationProgress -= threshold;
                data.OvertimeExcessReputationMilestones += 1;
                GrantExcessReputationMilestone(data.OvertimeExcessReputationMilestones, source);
                granted++;
            }

            // A granted milestone flushes at once. Sources other than resolve save on every call.
            // Resolve gains without a milestone save only when 10 seconds of unscaled time have
            // passed since the last save.
            if (granted > 0)
            {
                SettlementModState.FlushToDisk(true);
                _lastExcessRepSaveTime = Time.unscaledTime;
            }
            else if (source != ReputationChangeSource.ResolveChange || Time.unscaledTime - _lastExcessRepSaveTime >= 10.0f)
            {
                SettlementModState.Save();
                _lastExcessRepSaveTime = Time.unscaledTime;
            }
        }

        /// <summary>
        /// Every milestone grants Amber into settlement storage, scaled Food Stockpiles and scaled
        /// experience. Every Nth milestone is major and also grants 1 Wildfire Essence plus an
        /// embark point while under the cap (cap 0 means no cap). Past the cap it grants Machinery
        /// or Artifacts by parity. For example, with N 5 and cap 2, milestones 5 and 10 give
        /// points, 15 Machinery (index 3−2=1), 20 Artifacts, and 25 Machinery.
        /// </summary>
        private static void GrantExcessReputationMilestone(int milestone, ReputationChangeSource source)
        {
            var data = SettlementModState.Current;

            int majorInterval = Math.Max(1, ModConfig.ExcessReputationBonusEveryN.Value);
            bool isMajor = milestone % majorInterval == 0;
            int perkCap = Math.Max(0, ModConfig.ExcessReputationEmbarkPointsCap.Value);
            bool grantPerk = isMajor && (perkCap == 0 || data.OvertimeExcessReputationEmbarkPointsEarned < perkCap);
            bool grantCurrencyInsteadOfPerk = isMajor && !grantPerk;
            // Integer division gives the count of major milestones so far, including this one when
            // it is major.
            int majorIndex = milestone / majorInterval;
            bool majorGrantsMachinery = (Math.Max(1, majorIndex - perkCap) % 2) == 1;

            int amberAmt = Math.Max(0, ModConfig.ExcessReputationAmberReward.Value);
            int wfAmt = isMajor ? 1 : 0;
            int perkAmt = grantPerk ? 1 : 0;
            
            int grantedBread = ScaleMetaCurrency(MetaCurrencyTypes.Bread, Math.Max(0, ModConfig.ExcessReputationBreadReward.Value));
            int grantedMachinery = grantCurrencyInsteadOfPerk && majorGrantsMachinery ? ScaleMetaCurrency(MetaCurrencyTypes.Machinery, 1) : 0;
            int grantedArtifacts = grantCurrencyInsteadOfPerk && !majorGrantsMachinery ? ScaleMetaCurrency(MetaCurrencyTypes.Artifacts, 1) : 0;
            int grantedCitadelExp = ScaleCitadelExp(Math.Max(0, ModConfig.ExcessReputationExpReward.Value));
            int levelsGained = 0;
            int expGained = 0;

            try
            {
                if (Svc.Storage != null)
                {
                    // Goods go into the settlement's storage, so they can be spent on this map but
                    // are not banked meta currency.
                    if (amberAmt > 0) Svc.Storage.Store(new Good(GoodsTypes.Amber.ToName(), amberAmt), StorageOperationType.Other);
                    if (wfAmt > 0) Svc.Storage.Store(new Good(GoodsTypes.WildfireEssence.ToName(), wfAmt), StorageOperationType.Other);
                }

                if (Svc.MetaEconomy != null)
                {
                    if (grantedBread > 0)
                        Svc.MetaEconomy.Add(new MetaCurrency(MetaCurrencyTypes.Bread.ToName(), grantedBread));
                    if (grantedMachinery > 0)
                        Svc.MetaEconomy.Add(new MetaCurrency(MetaCurrencyTypes.Machinery.ToName(), grantedMachinery));
                    if (grantedArtifacts > 0)
                        Svc.MetaEconomy.Add(new MetaCurrency(MetaCurrencyTypes.Artifacts.ToName(), grantedArtifacts));
                }

                if (grantedCitadelExp > 0)
                {
                    GrantCitadelExp(grantedCitadelExp, out expGained, out levelsGained);
                }

                if (perkAmt > 0)
                {
                    if (Svc.WorldState?.CycleEffects != null)
                    {
                        // Each embark point is added to the world's cycle effects and saved
                        // immediately, but only when that state exists.
                        Svc.WorldState.CycleEffects.bonusPreparationPoints += perkAmt;
                        Svc.WorldState.SaveState();
                    }
                }

                Svc.MetaState?.SaveState();
                Svc.MetaState?.SaveGameWonBackup();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Failed granting Excess Reputation milestone #{milestone}: {ex}");
            }

            // Banked totals are updated in memory only. RecordExcessReputation flushes the mod
            // state after its loop whenever a milestone was granted.
            data.OvertimeBankedBread += grantedBread;
            data.OvertimeBankedMachinery += grantedMachinery;
            data.OvertimeBankedArtifacts += grantedArtifacts;
            data.OvertimeBankedEmbarkPoints += perkAmt;
            data.OvertimeBankedExp += expGained;
            data.OvertimeLevelsGained += levelsGained;
            // This counter drives the cap check, so it rises only when an embark point was
            // actually granted.
            data.OvertimeExcessReputationEmbarkPointsEarned += perkAmt;

            var summaryParts = new List<string>();
            if (amberAmt > 0) summaryParts.Add($"+{amberAmt} Amber");
            if (wfAmt > 0) summaryParts.Add($"+{wfAmt} Wildfire Essence");
            if (perkAmt > 0) summaryParts.Add($"+{perkAmt} Cycle Embarkation Point");
            if (grantedBread > 0) summaryParts.Add($"+{grantedBread} Citadel Food Stockpiles");
            if (grantedMachinery > 0) summaryParts.Add($"+{grantedMachinery} Machinery");
            if (grantedArtifacts > 0) summaryParts.Add($"+{grantedArtifacts} Artifact{(grantedArtifacts == 1 ? "" : "s")}");
            if (expGained > 0) summaryParts.Add($"+{expGained} XP");

            string diffLabel = GetDifficultyLabel();
            // A placeholder phrase is used when every configured amount is zero, so the news text
            // is never blank.
            string rewardText = summaryParts.Count > 0 ? string.Join(", ", summaryParts) : "Acclaim recorded";
            string title = isMajor ? $"Grand Imperial Acclaim #{milestone} (Excess Reputation!)" : $"Imperial Acclaim #{milestone} (Excess Reputation)";

            Plugin.Log.LogInfo($"[Imperial Overtime] {title} via {source}{diffLabel}: {rewardText}");

            // Major milestones use the Wildfire Essence icon and minor ones the Amber icon,
            // matching the headline reward of each.
            GoodsTypes iconGood = isMajor ? GoodsTypes.WildfireEssence : GoodsTypes.Amber;
            Svc.News?.PublishNews(
                title,
                $"Awarded{diffLabel}: {rewardText}.",
                Eremite.Services.Monitors.AlertSeverity.Neutral,
                iconGood.ToGoodModel()?.icon
            );
        }

        /// <summary>
        /// Builds text only for the positive reputation-bar tooltip while excess reputation is
        /// active. The percent is floored and clamped to 0–99, so 100% never appears before the
        /// milestone is granted; progress 0.75 of 1.5 shows 50%. With N 5 and 7 milestones, the
        /// text says the major comes in 3 more, at milestone 10.
        /// </summary>
        public static bool TryBuildExcessReputationTooltip(ReputationBarTooltipTrigger trigger, out string desc)
        {
            desc = null;
            if (trigger == null || !IsExcessReputationActive()) return false;

            // A missing field is treated as the negative side, so no text is built.
            bool isPositive = RepBarTooltipPositiveField != null ? (bool)RepBarTooltipPositiveField.GetValue(trigger) : false;
            if (!isPositive) return false;

            var data = SettlementModState.Current;
            int milestones = data.OvertimeExcessReputationMilestones;
            float threshold = GetNextExcessReputationThreshold(milestones);
            int percent = Mathf.Clamp(Mathf.FloorToInt((data.OvertimeExcessReputationProgress / threshold) * 100f), 0, 99);
            float resolveExcessPerMinute = _lastResolveExcessRepPerSec * 60.0f;
            int amberAmt = Math.Max(0, ModConfig.ExcessReputationAmberReward.Value);
            int breadAmt = ScaleMetaCurrency(MetaCurrencyTypes.Bread, Math.Max(0, ModConfig.ExcessReputationBreadReward.Value));
            int citadelExpAmt = ScaleCitadelExp(Math.Max(0, ModConfig.ExcessReputationExpReward.Value));
            int perkInterval = Math.Max(1, ModConfig.ExcessReputationBonusEveryN.Value);
            int perkCap = Math.Max(0, ModConfig.ExcessReputationEmbarkPointsCap.Value);
            bool perkRemaining = (perkCap == 0 || data.OvertimeExcessReputationEmbarkPointsEarned < perkCap);
            int nextMilestone = milestones + 1;
            int remainingUntilMajor = perkInterval - (milestones % perkInterval);
            bool isNextMajor = nextMilestone % perkInterval == 0;
            // This is the index of the upcoming major milestone, so the Machinery or Artifacts
            // choice uses the same parity rule as GrantExcessReputationMilestone. For example, 7
            // milestones with N 5 gives index 2, which is milestone 10.
            int majorIndex = (milestones / perkInterval) + 1;
            bool grantsMachinery = (Math.Max(1, majorIndex - perkCap) % 2) == 1;
            string majorRewardText = perkRemaining
                ? $"+1 Wildfire Essence & +1 Cycle Embarkation Point{(perkCap > 0 ? $" ({data.OvertimeExcessReputationEmbarkPointsEarned}/{perkCap})" : string.Empty)}"
                : $"+1 Wildfire Essence & {(grantsMachinery ? $"+{ScaleMetaCurrency(MetaCurrencyTypes.Machinery, 1)} Machinery" : $"+{ScaleMetaCurrency(MetaCurrencyTypes.Artifacts, 1)} Artifact")}";
            string majorText = isNextMajor
                ? $"<color=#FFD966>Next (#{nextMilestone}) is a Major Acclaim:</color> {majorRewardText}!"
                : $"Major Acclaim ({majorRewardText}) in {remainingUntilMajor} milestone{(remainingUntilMajor == 1 ? "" : "s")}.";

            string xpStr = citadelExpAmt > 0 ? $", +{citadelExpAmt} Citadel XP" : string.Empty;
            desc = $"<color=#FFD966><b>Imperial Overtime Acclaim:</b></color> {milestones} earned ({data.OvertimeExcessReputationProgress:F2}/{threshold:F1} Rep, {percent}% to #{nextMilestone})" +
                   $"\nResolve Gain: <b>+{resolveExcessPerMinute:F2} / min</b> (also counts Caches, Events & Orders)" +
                   $"\nPer Milestone: +{amberAmt} Amber, +{breadAmt} Citadel Food Stockpiles{xpStr}\n{majorText}";
            return true;
        }

        /// <summary>
        /// Replaces the result popup's description only on a win with the feature enabled; a
        /// missing text component leaves the popup unchanged.
        /// </summary>
        public static void ApplyVictoryContinueScreenText(GameResultPopup popup, bool hasWon)
        {
            if (popup == null || !hasWon || !ModConfig.EnableImperialOvertime.Value) return;

            TMP_Text descText = ResultPopupDescTextField?.GetValue(popup) as TMP_Text;
            if (descText != null)
            {
                descText.text = "You can continue to play on this map — deeds are paused, but <color=#FFD966><b>Imperial Overtime</b></color> activates!\nEarn Citadel Resources, Citadel XP, Seal Fragments, Cycle Boons, and Hearth Storm-Wards via 4 Grand Orders and Excess Reputation.";
            }
        }

        /// <summary>
        /// Rewrites the title and description only when the description equals the localised
        /// vanilla continue-popup text exactly (ordinal match). Any other popup passing through
        /// keeps its text, and false is returned.
        /// </summary>
        public static bool TryRewriteContinueConfirmPopup(ref string title, ref string desc)
        {
            if (!ModConfig.EnableImperialOvertime.Value || string.IsNullOrEmpty(desc)) return false;

            string vanillaDesc = Svc.Texts?.GetLocaText("GameUI_GameResult_Won_ContinuePopup_Description");
            if (string.IsNullOrEmpty(vanillaDesc) || !string.Equals(desc, vanillaDesc, StringComparison.Ordinal))
            {
                return false;
            }

            title = "ENTER IMPERIAL OVERTIME?";
            desc = "<size=90%>Additional deeds are paused, but <color=#FFD966><b>Imperial Overtime</b></color> activates!\nEarn <b>Citadel Resources</b>, <b>XP</b>, <b>Seal Fragments</b> & <b>Cycle Boons</b> through 4 Grand Orders and Excess Reputation, plus <b>Hearth Storm-Wards</b>.</size>";
            return true;
        }

        /// <summary>
        /// Appends an overtime summary under the given text. When no wave and no milestone is
        /// recorded, only a "0/4" line is added. The difficulty label and charter count are always
        /// included otherwise.
        /// </summary>
        public static string BuildOvertimeMoveOnSummary(string vanillaDesc)
        {
            var data = SettlementModState.Current;
            var completedWaves = data.CompletedGrandOrderWaves;
            int completedCount = completedWaves?.Count ?? 0;
            int acclaimCount = data.OvertimeExcessReputationMilestones;

            if (completedCount == 0 && acclaimCount == 0)
            {
                return vanillaDesc + $"\n<size=85%><color=#FFD966><b>Imperial Overtime:</b></color> 0/4 Charters completed.</size>";
            }

            int bread = data.OvertimeBankedBread;
            int mach = data.OvertimeBankedMachinery;
            int art = data.OvertimeBankedArtifacts;
            int embark = data.OvertimeBankedEmbarkPoints;
            int villagers = data.OvertimeBankedCycleVillagers;
            int seals = data.OvertimeBankedSealFragments;
            int bankedExp = data.OvertimeBankedExp;
            int levels = data.OvertimeLevelsGained;

            // Backfill calculation from completed waves if zero recorded (migration of old saves)
            if (bread == 0 && mach == 0 && art == 0 && seals == 0 && completedCount > 0)
            {
                if (completedWaves.Contains(1))
                {
                    bread += ScaleMetaCurrency(MetaCurrencyTypes.Bread, Math.Max(0, ModConfig.Wave1BreadReward.Value));
                }
                if (completedWaves.Contains(2))
                {
                    bread += ScaleMetaCurrency(MetaCurrencyTypes.Bread, Math.Max(0, ModConfig.Wave2BreadReward.Value));
                    mach += ScaleMetaCurrency(MetaCurrencyTypes.Machinery, Math.Max(0, ModConfig.Wave2MachineryReward.Value));
                    embark += Math.Max(0, ModConfig.Wave2BonusEmbarkPoints.Value);
                }
                if (completedWaves.Contains(3))
                {
                    bread += ScaleMetaCurrency(MetaCurrencyTypes.Bread, Math.Max(0, ModConfig.Wave3BreadReward.Value));
                    mach += ScaleMetaCurrency(MetaCurrencyTypes.Machinery, Math.Max(0, ModConfig.Wave3MachineryReward.Value));
                    art += ScaleMetaCurrency(MetaCurrencyTypes.Artifacts, Math.Max(0, ModConfig.Wave3ArtifactsReward.Value));
                    embark += Math.Max(0, ModConfig.Wave3BonusEmbarkPoints.Value);
                    villagers += Math.Max(0, ModConfig.Wave3BonusCycleVillagers.Value);
                }
                if (completedWaves.Contains(4))
                {
                    seals += ScaleSealFragments(Math.Max(0, ModConfig.Wave4SealFragmentsReward.Value));
                }
            }

            // Citadel currencies and experience go on one line and cycle bonuses on another, and
            // each line is left out when it has nothing to show.
            var parts = new List<string>();
            if (bread > 0) parts.Add($"+{bread} Food");
            if (mach > 0) parts.Add($"+{mach} Machinery");
            if (art > 0) parts.Add($"+{art} Artifacts");
            if (bankedExp > 0)
            {
                string lvlStr = levels > 0 ? $" (+{levels} Lv)" : string.Empty;
                parts.Add($"+{bankedExp} XP{lvlStr}");
            }

            var cycleParts = new List<string>();
            if (seals > 0) cycleParts.Add($"+{seals} Seal {(seals == 1 ? "Fragment" : "Fragments")}");
            if (embark > 0) cycleParts.Add($"+{embark} Embarkation {(embark == 1 ? "Pt" : "Pts")}");
            if (villagers > 0) cycleParts.Add($"+{villagers} Starting {(villagers == 1 ? "Villager" : "Villagers")}");

            string difficultyLabel = GetDifficultyLabel();
            string repStr = acclaimCount > 0 ? $" • {acclaimCount} Excess Rep" : string.Empty;
            string overtimeStr = $"<size=88%><color=#FFD966><b>Imperial Overtime — {completedCount}/4 Charters{repStr}{difficultyLabel}</b></color>";
            if (parts.Count > 0)
            {
                overtimeStr += $"\n<b>Citadel Banked:</b> " + string.Join(", ", parts);
            }
            if (cycleParts.Count > 0)
            {
                overtimeStr += $"\n<b>Cycle Boons:</b> " + string.Join(", ", cycleParts);
            }
            overtimeStr += $"</size>";

            return vanillaDesc + "\n" + overtimeStr;
        }

        /// <summary>
        /// Outside overtime nothing is saved. Otherwise mod, meta and world state are all written,
        /// with errors logged instead of thrown.
        /// </summary>
        public static void FlushOvertimeOnMoveOn()
        {
            if (!IsInOvertime()) return;

            try
            {
                SettlementModState.FlushToDisk(true);
                Svc.MetaState?.SaveState();
                Svc.WorldState?.SaveState();

                int waveCount = SettlementModState.Current.CompletedGrandOrderWaves?.Count ?? 0;
                Plugin.Log.LogInfo($"[Imperial Overtime] Moving On to World Map — {waveCount}/4 Grand Orders completed and saved to MetaSave & WorldSave.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Error flushing Overtime state on MoveOn: {ex}");
            }
        }

        /// <summary>
        /// The dock is hidden unless the feature is on, no revert lock applies, the hearth is
        /// finished, and the game is in overtime. Children are rebuilt on every render. A warded
        /// hearth shows a disabled status button. Otherwise a purchase button charges build packs
        /// and Wildfire Essence, lights the ward, and re-renders the dock.
        /// </summary>
        public static void RenderHearthDock(HearthPanel panel, Hearth hearth)
        {
            if (panel == null) return;
            if (!ModConfig.EnableImperialOvertime.Value || VanillaSaveConverter.IsRevertLocked || hearth == null || !hearth.IsFinished() || !IsInOvertime())
            {
                ImperialUiHelper.HideDock(panel.transform, ImperialUiHelper.DefaultDockName);
                return;
            }

            var dock = ImperialUiHelper.GetOrCreatePanelHeaderDock(panel.transform, ImperialUiHelper.DefaultDockName);
            dock.gameObject.SetActive(true);
            ImperialUiHelper.ClearChildren(dock);

            var row = ImperialUiHelper.CreateRow(dock, "StormWardRow");
            var modState = SettlementModState.Current;

            // A hearth counts as warded if it has a stored reduction or is in the ward set. When
            // no reduction is stored, savedRed is 0 and the current config value is shown instead.
            if (modState.StormWardAppliedReductionByHearth.TryGetValue(hearth.Id, out int savedRed) || modState.StormWardHearths.Contains(hearth.Id))
            {
                int activeRed = savedRed > 0 ? savedRed : Mathf.Abs(ModConfig.HearthStormWardHostilityReduction.Value);
                ImperialUiHelper.CreateStyledButton(row, "BtnWardActive", $"<color=#FFD966>[Active] Imperial Storm-Ward Lit (-{activeRed} Hostility)</color>", false, null, 260f, 24f, 12);
                ImperialUiHelper.RefreshDockLayout(dock, null);
                return;
            }
            else
            {
                int reduction = Mathf.Abs(ModConfig.HearthStormWardHostilityReduction.Value);
                // The cost list is built once per render and captured by the click handler, so the
                // charge matches the cost shown on the button.
                var costs = new List<GoodCost>
                {
                    EconomyHelper.BuildPacks(ModConfig.HearthStormWardBuildPacks.Value),
                    EconomyHelper.WildfireEssence(ModConfig.HearthStormWardWildfireEssence.Value)
                };

                bool canAfford = EconomyHelper.CanAfford(costs);
                string btnText = $"<b>Light Storm-Ward (-{reduction} Hostility)</b>  [{EconomyHelper.FormatCostSummary(costs)}]";

                ImperialUiHelper.CreateStyledButton(row, "BtnLightWard", btnText, canAfford, () =>
                {
                    if (EconomyHelper.TrySpend(hearth.ModelName, hearth.Id, costs))
                    {
                        int r = Mathf.Abs(ModConfig.HearthStormWardHostilityReduction.Value);
                        // The reduction applied is stored per hearth, so OnHearthRemoved reverses
                        // the same amount even if the config changes later.
                        modState.StormWardHearths.Add(hearth.Id);
                        modState.StormWardAppliedReductionByHearth[hearth.Id] = r;

                        if (_stormWardPerkEffect != null)
                        {
                            // The shared perk's amount is set to this hearth's reduction just
                            // before Apply, because the same model serves every hearth.
                            if (_stormWardPerkEffect is HostilityEffectModel he)
                            {
                                he.amount = -r;
                            }
                            _stormWardPerkEffect.Apply(EffectContextType.Global, null);
                        }
                        else
                        {
                            // Without a perk model, hostility is lowered directly by the same
                            // amount.
                            Svc.Hostility?.RemoveEffectHostility(r);
                        }

                        SettlementModState.Save();
                        Svc.PlayClickSuccess();
                        // Re-rendering after either outcome shows the active state, or refreshes
                        // affordability after a failed spend.
                        RenderHearthDock(panel, hearth);
                    }
                    else
                    {
                        Svc.PlayClickFail();
                        RenderHearthDock(panel, hearth);
                    }
                }, 280f, 24f, 12);
            }

            // The layout refresh is handed a callback that rebuilds this same dock.
            ImperialUiHelper.RefreshDockLayout(dock, () => RenderHearthDock(panel, hearth));
        }

        /// <summary>
        /// Removes both records for the hearth and reverses its reduction only if it had one. The
        /// stored value is used when positive, otherwise the current config value. The shared
        /// perk's amount is set to match before Remove, or hostility is added back directly when
        /// there is no perk model.
        /// </summary>
        public static void OnHearthRemoved(Hearth hearth)
        {
            if (hearth == null) return;
            var modState = SettlementModState.Current;
            
            bool hasApplied = modState.StormWardAppliedReductionByHearth.TryGetValue(hearth.Id, out int storedRed);
            modState.StormWardAppliedReductionByHearth.Remove(hearth.Id);
            
            bool wasModded = modState.StormWardHearths.Remove(hearth.Id);

            if (hasApplied || wasModded)
            {
                int r = (hasApplied && storedRed > 0) ? storedRed : Mathf.Abs(ModConfig.HearthStormWardHostilityReduction.Value);
                
                if (_stormWardPerkEffect != null)
                {
                    if (_stormWardPerkEffect is HostilityEffectModel he)
                    {
                        he.amount = -r;
                    }
                    _stormWardPerkEffect.Remove(EffectContextType.Global, null);
                }
                else
                {
                    Svc.Hostility?.AddEffectHostility(r);
                }
                SettlementModState.Save();
            }
        }

        /// <summary>
        /// Gated only by the automaton config switch, the revert lock and a finished storage;
        /// unlike the hearth dock, it does not require overtime. A deployed storage shows a
        /// disabled status button. Otherwise a button charges build packs, trade packs and Wildfire
        /// Essence.
        /// </summary>
        public static void RenderStorageDock(StoragePanel panel, Storage storage)
        {
            if (panel == null) return;
            if (!ModConfig.EnableWarehouseAutomatons.Value || VanillaSaveConverter.IsRevertLocked || storage == null || !storage.IsFinished())
            {
                ImperialUiHelper.HideDock(panel.transform, ImperialUiHelper.DefaultDockName);
                return;
            }

            var dock = ImperialUiHelper.GetOrCreatePanelHeaderDock(panel.transform, ImperialUiHelper.DefaultDockName);
            dock.gameObject.SetActive(true);
            ImperialUiHelper.ClearChildren(dock);

            var row = ImperialUiHelper.CreateRow(dock, "StorageAutomatonRow");

            if (SettlementModState.Current.AutomatonStorages.Contains(storage.Id))
            {
                ImperialUiHelper.CreateStyledButton(row, "BtnAutomatonActive", "<color=#FFD966>[Active] Hauler Automaton & +5 Carry Capacity</color>", false, null, 270f, 24f, 12);
                ImperialUiHelper.RefreshDockLayout(dock, null);
                return;
            }
            else
            {
                var costs = new List<GoodCost>
                {
                    EconomyHelper.BuildPacks(ModConfig.WarehouseAutomatonBuildPacks.Value),
                    EconomyHelper.TradePacks(ModConfig.WarehouseAutomatonTradePacks.Value),
                    EconomyHelper.WildfireEssence(ModConfig.WarehouseAutomatonWildfireEssence.Value)
                };

                bool canAfford = EconomyHelper.CanAfford(costs);
                string btnText = $"<b>Deploy Hauler Automaton & +5 Carry</b>  [{EconomyHelper.FormatCostSummary(costs)}]";

                ImperialUiHelper.CreateStyledButton(row, "BtnDeployAutomaton", btnText, canAfford, () =>
                {
                    if (EconomyHelper.TrySpend(storage.ModelName, storage.Id, costs))
                    {
                        // The storage is recorded before its stats change, so the next render
                        // shows it as active.
                        SettlementModState.Current.AutomatonStorages.Add(storage.Id);

                        // Increase worker capacity and range by 5
                        if (storage.UpgradableState != null)
                        {
                            // Worker capacity and the storage state's extra range each rise by 5,
                            // and each step is skipped when its state object is null.
                            storage.UpgradableState.workersExtraCapacity += 5;
                        }
                        if (storage.state != null)
                        {
                            storage.state.extraRange += 5;
                        }

                        // Spawn the automaton via native service
                        TrySpawnHaulerAutomaton(storage);

                        // The spawn attempt runs before the save. Spawning does nothing when no
                        // automaton service or templates exist, yet the purchase is still
                        // recorded.
                        SettlementModState.Save();
                        Svc.PlayClickSuccess();
                        RenderStorageDock(panel, storage);
                    }
                    else
                    {
                        Svc.PlayClickFail();
                        RenderStorageDock(panel, storage);
                    }
                }, 290f, 24f, 12);
            }

            ImperialUiHelper.RefreshDockLayout(dock, () => RenderStorageDock(panel, storage));
        }

        /// <summary>
        /// Chooses the first template whose name contains "Hauler" (case-insensitive). If none
        /// does, it takes the first template that does not occupy a workplace, then the first
        /// entry. A null first entry leaves the template null, and nothing is spawned.
        /// </summary>
        private static void TrySpawnHaulerAutomaton(Storage storage)
        {
            if (Svc.Automatons == null || Svc.Cfg?.Automatons == null || Svc.Cfg.Automatons.Length == 0) return;

            var template = Svc.Cfg.Automatons.FirstOrDefault(a => a != null && a.Name.IndexOf("Hauler", StringComparison.OrdinalIgnoreCase) >= 0);
            if (template == null)
            {
                template = Svc.Cfg.Automatons.FirstOrDefault(a => a != null && !a.occupiesWorkplace) ?? Svc.Cfg.Automatons[0];
            }

            if (template != null)
            {
                Svc.Automatons.SpawnNewAutomaton(template, storage);
            }
        }
    }
}
