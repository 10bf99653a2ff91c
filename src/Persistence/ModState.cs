using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Eremite.Services;
using ATS_ImperialLogistics.Helpers;

namespace ATS_ImperialLogistics.Persistence
{
    /// <summary>
    /// Persisted per-settlement mod state. Saved next to the profile (or fallback config folder).
    ///
    /// Vanilla SaveGameModel only allows modding the settlement model; therefore we store per-settlement
    /// gameplay state outside of the model to support multiple settlements in the same (or multiple) profiles.
    /// </summary>
    [Serializable]
    public class SettlementModData
    {
        /// <summary>
        /// Stored when the settlement (save) is first created.
        ///
        /// IMPORTANT: the conditions seed alone is NOT unique as a settlement key. The biome
        /// plus the map tile (worldMapField) together identify a settlement instance, so the
        /// fingerprint is "{seed}:{biomeName}:{x},{y}".
        /// </summary>
        public string SettlementFingerprint = string.Empty;

        /// <summary>
        /// Recipe ids whose limits the player has locked for production-building slots.
        /// </summary>
        public HashSet<string> PlayerLockedRecipeLimits = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Product ids whose global limits the player has locked.
        /// </summary>
        public HashSet<string> PlayerLockedGlobalProductLimits = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Ingredient names whose Clone Floor is currently paused.
        /// </summary>
        public HashSet<string> FloorPausedIngredients = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Ingredients whose Clone Floor caps the player has set manually. We never overwrite these.
        /// </summary>
        public HashSet<string> PlayerManualFloorOverrides = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Workshop (production building) IDs that unlocked their 4th recipe.
        /// </summary>
        public HashSet<int> FourthRecipeUnlockedWorkshops = new HashSet<int>();

        /// <summary>
        /// Camp Ids that unlocked auto-move.
        /// </summary>
        public HashSet<int> AutoMoveUnlockedCamps = new HashSet<int>();

        /// <summary>
        /// Camp Ids whose auto-move is paused.
        /// </summary>
        public HashSet<int> AutoMovePausedCamps = new HashSet<int>();

        /// <summary>
        /// Camp Ids that already received their cart upgrade.
        /// </summary>
        public HashSet<int> CartUpgradedCamps = new HashSet<int>();

        /// <summary>
        /// Hearth Ids selected as storm wards.
        /// </summary>
        public HashSet<int> StormWardHearths = new HashSet<int>();

        /// <summary>
        /// Storm ward Hearth Ids and how much hostility reduction has already been applied.
        /// </summary>
        public Dictionary<int, int> StormWardAppliedReductionByHearth =
            new Dictionary<int, int>();

        public HashSet<int> AutomatonStorages = new HashSet<int>();
        /// <summary>
        /// Grand Order waves treated as completed.
        /// </summary>
        public HashSet<int> CompletedGrandOrderWaves = new HashSet<int>();

        /// <summary>
        /// Clone recipe ID to vanilla recipe ID.
        /// </summary>
        public Dictionary<string, string> CloneToVanillaRecipeMap = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>Overtime progress banked for this settlement.</summary>
        public bool OvertimeInitialized;
        public int HighestGrandOrderWaveSpawned;
        public int OvertimeBankedBread;
        public int OvertimeBankedMachinery;
        public int OvertimeBankedArtifacts;
        public int OvertimeBankedEmbarkPoints;
        public int OvertimeBankedCycleVillagers;
        public int OvertimeBankedSealFragments;
        public int OvertimeBankedExp;
        public int OvertimeLevelsGained;
        /// <summary>Reputation progress accumulated past the cap.</summary>
        public float OvertimeExcessReputationProgress;
        public int OvertimeExcessReputationMilestones;
        public int OvertimeExcessReputationEmbarkPointsEarned;

        /// <summary>
        /// Normalize after deserialize so newly added HashSets are never null.
        /// </summary>
        public void Normalize()
        {
            if (SettlementFingerprint == null) SettlementFingerprint = string.Empty;
            // The string sets are rebuilt so each one always compares ordinally, whatever instance
            // the deserializer supplied. Any duplicates collapse.
            PlayerLockedRecipeLimits = PlayerLockedRecipeLimits != null
                ? new HashSet<string>(PlayerLockedRecipeLimits, StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
            PlayerLockedGlobalProductLimits = PlayerLockedGlobalProductLimits != null
                ? new HashSet<string>(PlayerLockedGlobalProductLimits, StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
            FloorPausedIngredients = FloorPausedIngredients != null
                ? new HashSet<string>(FloorPausedIngredients, StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
            PlayerManualFloorOverrides = PlayerManualFloorOverrides != null
                ? new HashSet<string>(PlayerManualFloorOverrides, StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
            if (FourthRecipeUnlockedWorkshops == null)
                FourthRecipeUnlockedWorkshops = new HashSet<int>();
            if (AutoMoveUnlockedCamps == null)
                AutoMoveUnlockedCamps = new HashSet<int>();
            if (AutoMovePausedCamps == null)
                AutoMovePausedCamps = new HashSet<int>();
            if (CartUpgradedCamps == null)
                CartUpgradedCamps = new HashSet<int>();
            if (StormWardHearths == null)
                StormWardHearths = new HashSet<int>();
            if (StormWardAppliedReductionByHearth == null)
                StormWardAppliedReductionByHearth = new Dictionary<int, int>();
            if (AutomatonStorages == null)
                AutomatonStorages = new HashSet<int>();
            if (CompletedGrandOrderWaves == null)
                CompletedGrandOrderWaves = new HashSet<int>();
            CloneToVanillaRecipeMap = CloneToVanillaRecipeMap != null
                ? new Dictionary<string, string>(CloneToVanillaRecipeMap, StringComparer.Ordinal)
                : new Dictionary<string, string>(StringComparer.Ordinal);

            // Migration: old saves only knew which Hearths were wards; give each one
            // the reduction the player's current config grants so compensation math is sane.
            int magnitude = Math.Abs(ModConfig.HearthStormWardHostilityReduction?.Value ?? 45);
            foreach (int hearthId in StormWardHearths)
            {
                // Hearths that already have an entry keep their recorded reduction. Only hearths
                // without one take the current magnitude.
                if (!StormWardAppliedReductionByHearth.ContainsKey(hearthId))
                    StormWardAppliedReductionByHearth[hearthId] = magnitude;
            }
            // Keep the set consistent with the reductions map.
            foreach (int hearthId in StormWardAppliedReductionByHearth.Keys)
                StormWardHearths.Add(hearthId);
        }
    }

    /// <summary>
    /// Holds a single settlement's data in memory for the whole process. It is replaced on every
    /// LoadForSession.
    /// </summary>
    public static class SettlementModState
    {
        private static SettlementModData _current = new SettlementModData();
        private static bool _dirty;

        public static SettlementModData Current => _current;

        /// <summary>
        /// Computes the current campaign settlement fingerprint from game state: the
        /// difficulty seed plus the biome name and map tile, which together uniquely
        /// identify a settlement.
        /// </summary>
        private static string ComputeCurrentSettlementFingerprint()
        {
            // Returns empty when no Conditions are available. Callers treat empty as "identity
            // unknown" and skip matching.
            var conditions = Svc.State?.Conditions;
            if (conditions == null)
                return string.Empty;
            // Example: seed 12345, biome "B", tile (3,7) gives "12345:B:3,7". A null biome gives
            // "12345::3,7".
            return $"{conditions.seed}:{conditions.biomeName ?? string.Empty}:{conditions.worldMapField.x},{conditions.worldMapField.y}";
        }

        /// <summary>
        /// Returns the currently loaded profile folder, or null if unavailable.
        /// </summary>
        public static string GetActiveProfileFolder()
        {
            try
            {
                if (Svc.Profiles != null)
                {
                    var folder = Svc.Profiles.GetProfileFolderPath();
                    // Exceptions and missing folders both yield null, which sends the caller to
                    // the config-folder fallback.
                    if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                        return folder;
                }
            }
            catch
            {
                // ignored - fall back below
            }
            return null;
        }

        /// <summary>
        /// Where per-settlement mod state is stored: preferably the active profile folder, else config folder.
        /// </summary>
        public static string GetStateFilePath()
        {
            var profileFolder = GetActiveProfileFolder();
            if (!string.IsNullOrEmpty(profileFolder))
                return Path.Combine(profileFolder, "ImperialLogistics_SettlementState.json");

            // The fallback file is one shared path, not per profile. The directory is created on
            // demand.
            var dir = Path.Combine(Paths.ConfigPath, "ATS_ImperialLogistics_State");
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            return Path.Combine(dir, "settlement_state_default.json");
        }

        /// <summary>
        /// Loads mod state for the current session. Call when embarking or continuing into a settlement.
        ///
        /// Settlements are identified by their profile (save) + campaign-world fingerprint
        /// (difficulty seed, biome name, map tile), not by biome or user time alone.
        /// </summary>
        public static void LoadForSession(bool isNewSettlement)
        {
            var fingerprint = ComputeCurrentSettlementFingerprint();
            if (isNewSettlement)
            {
                // A new settlement never reads the file. The empty state is written at once,
                // overwriting whatever the file held.
                _current = new SettlementModData { SettlementFingerprint = fingerprint };
                _dirty = false;
                FlushToDisk(force: true);
                return;
            }

            var path = GetStateFilePath();
            if (File.Exists(path))
            {
                try
                {
                    var json = File.ReadAllText(path);
                    // A file containing JSON "null" deserializes to null, so a fresh object is
                    // used in its place. Normalize runs either way.
                    _current = JsonConvert.DeserializeObject<SettlementModData>(json) ?? new SettlementModData();
                    _current.Normalize();

                    bool gameFinished = Svc.State?.GameObjectives is { finished: true };
                    // With no fingerprint available (no Conditions yet), the loaded data is kept
                    // as-is and not checked.
                    if (!string.IsNullOrEmpty(fingerprint))
                    {
                        // The file holds only one settlement. Entering a different one replaces
                        // its contents on disk right away, so the earlier settlement's state is
                        // lost.
                        if (!string.IsNullOrEmpty(_current.SettlementFingerprint) &&
                            !string.Equals(_current.SettlementFingerprint, fingerprint, StringComparison.Ordinal))
                        {
                            Plugin.Log.LogInfo($"Detected different settlement seed/coords than cached mod state; starting clean settlement state.");
                            _current = new SettlementModData { SettlementFingerprint = fingerprint };
                            FlushToDisk(force: true);
                            return;
                        }
                        else if (string.IsNullOrEmpty(_current.SettlementFingerprint))
                        {
                            // A file without a fingerprint but with overtime already started
                            // cannot be matched to this settlement, so it is replaced by a fresh
                            // state unless the game's objectives are finished. Otherwise the
                            // loaded data is kept and takes the current fingerprint.
                            if (_current.OvertimeInitialized && !gameFinished)
                            {
                                _current = new SettlementModData { SettlementFingerprint = fingerprint };
                                FlushToDisk(force: true);
                                return;
                            }
                            _current.SettlementFingerprint = fingerprint;
                            _dirty = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The fresh state stays in memory only. The unreadable file is left alone
                    // until the next flush overwrites it.
                    Plugin.Log.LogWarning("Failed to load settlement mod state, starting fresh: " + ex.Message);
                    _current = new SettlementModData { SettlementFingerprint = fingerprint };
                }
            }
            else
            {
                // No persisted file exists yet: start with empty per-settlement state so nothing
                // from a previous settlement still in memory carries over.
                _current = new SettlementModData { SettlementFingerprint = fingerprint };
            }

            _dirty = false;
        }

        /// <summary>
        /// Marks the state dirty only. The disk write happens when the game saves and the patches
        /// below call FlushToDisk.
        /// </summary>
        public static void Save()
        {
            // Only mark state dirty in memory. Do not hit disk here.
            _dirty = true;
        }

        /// <summary>
        /// Writes dirty mod state to disk. Called from save events instead of every small change.
        /// </summary>
        public static void FlushToDisk(bool force = true)
        {
            // force defaults to true, so the write is skipped only when a caller passes false and
            // nothing changed.
            if (!force && !_dirty) return;

            try
            {
                // Make sure the fingerprint is set: identity from campaign world state, never user time.
                if (string.IsNullOrEmpty(_current.SettlementFingerprint))
                {
                    var fp = ComputeCurrentSettlementFingerprint();
                    if (!string.IsNullOrEmpty(fp))
                        _current.SettlementFingerprint = fp;
                }

                var path = GetStateFilePath();
                var json = JsonConvert.SerializeObject(_current, Formatting.Indented);
                // Replaces the whole file. On failure the warning is logged and _dirty stays set.
                File.WriteAllText(path, json);
                _dirty = false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Failed to save settlement mod state: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Flush mod-state when the game persists settlement progress (StateService.SaveState / ForceSaveState).
    /// </summary>
    [HarmonyPatch]
    internal static class SettlementModStatePatches
    {
        /// <summary>
        /// Runs after the game's SaveState returns. The catch keeps any exception from escaping
        /// into the game's save call.
        /// </summary>
        [HarmonyPatch(typeof(StateService), nameof(StateService.SaveState))]
        [HarmonyPostfix]
        private static void StateService_SaveState_Postfix()
        {
            try
            {
                SettlementModState.FlushToDisk(force: true);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Error flushing mod state on SaveState: " + ex.Message);
            }
        }

        /// <summary>
        /// Same flush for the forced save path, which is a separate method and needs its own patch.
        /// </summary>
        [HarmonyPatch(typeof(StateService), nameof(StateService.ForceSaveState))]
        [HarmonyPostfix]
        private static void StateService_ForceSaveState_Postfix()
        {
            try
            {
                SettlementModState.FlushToDisk(force: true);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Error flushing mod state on ForceSaveState: " + ex.Message);
            }
        }
    }
}
