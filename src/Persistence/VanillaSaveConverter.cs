/*
 * Makes the active settlement's save data loadable without this mod by rewriting or removing every
 * reference to its content. Highway road models are renamed to a fallback road, recipe clones are
 * mapped back to base recipe names, and mod Grand Orders and Storm Ward perks are dropped. Control
 * enters through Harmony postfixes on the pause menu's Show and Close. Show disarms any pending
 * confirmation and draws an arm, confirm or cancel row, and confirming runs ExecuteVanillaRevert.
 * That method backs up the profile's .save files, edits the in-memory state, forces the saves to
 * disk and then scrubs the written JSON files with the same name predicates. Three static fields
 * are shared across redraws: _armedForConfirm, _lastStatusBanner and IsRevertLocked, and
 * OnSettlementEnded resets them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eremite.Buildings;
using Eremite.Model;
using Eremite.Model.Orders;
using Eremite.Model.State;
using Eremite.Services;
using Eremite.View.Popups;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using ATS_ImperialLogistics.Helpers;
using ATS_ImperialLogistics.UI;
using ATS_ImperialLogistics.Workshops;

namespace ATS_ImperialLogistics.Persistence
{
    /// <summary>
    /// Reverts an active Imperial playthrough to vanilla-compatible settlement save data so the same .save
    /// can be loaded without this mod installed. Works on the current settlement only.
    /// Each run strips recipe clones, Grand Order orders, highway references, and Storm Ward perks.
    /// Revert is locked until the settlement ends.
    /// </summary>
    public static class VanillaSaveConverter
    {
        /// <summary>
        /// Replacement name used wherever a highway reference is renamed rather than removed: road
        /// models, buildingsConstructed lists and storage operation owners, both in memory and in
        /// the JSON on disk.
        /// </summary>
        public const string VanillaRoadFallback = "Reinforced Road";

        /// <summary>
        /// Set by the arm button and cleared by Cancel, by the start of ExecuteVanillaRevert, by
        /// the menu Show and Close postfixes and by OnSettlementEnded; it picks which buttons
        /// RenderPauseMenuDock draws.
        /// </summary>
        private static bool _armedForConfirm;
        /// <summary>
        /// Read only while IsRevertLocked is true, as the label of the status button; null falls
        /// back to the default done label.
        /// </summary>
        private static string _lastStatusBanner;

        /// <summary>While true, vanilla convert is blocked until the run ends.</summary>
        public static bool IsRevertLocked { get; internal set; }

        /// <summary>Clears the revert lock and any pending confirmation once the settlement ends.</summary>
        public static void OnSettlementEnded()
        {
            // Resetting all three lets the next settlement's pause menu start again from the arm
            // button.
            IsRevertLocked = false;
            _armedForConfirm = false;
            _lastStatusBanner = null;
        }

        /// <summary>
        /// Suffix match, ignoring case: "X_Imperial_Highway" matches, "Imperial_Highway_X" does
        /// not. Null or empty gives false, so it can be passed straight to RemoveAll over lists
        /// that hold null entries.
        /// </summary>
        private static bool IsHighwayModelName(string name)
        {
            return !string.IsNullOrEmpty(name) && name.EndsWith("_Imperial_Highway", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches the mod's Grand Order prefix anywhere in the name, ignoring case; null or empty
        /// is never a match.
        /// </summary>
        private static bool IsModGrandOrderName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            return name.IndexOf("imperiallogistics_GrandOrder_", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Same substring rule as the Grand Order check, used for perk keys in memory and for
        /// property names in the JSON.
        /// </summary>
        private static bool IsModStormWardName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            return name.IndexOf("imperiallogistics_HearthStormWard", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Both conditions are required. The mod prefix is matched ignoring case, and one of the
        /// two markers is matched case-sensitively, so a prefixed name without either marker is not
        /// treated as a clone.
        /// </summary>
        private static bool IsModRecipeCloneName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            return name.IndexOf("imperiallogistics_", StringComparison.OrdinalIgnoreCase) >= 0
                && (name.IndexOf("_ImpG", StringComparison.Ordinal) >= 0
                    || name.IndexOf("_ImpBaseG1", StringComparison.Ordinal) >= 0);
        }

        /// <summary>
        /// Strips Imperial_Highway model references from the in-memory Meta/World save singletons and persists them.
        /// Safe to call repeatedly — no-op once references are gone.
        /// </summary>
        public static void SanitizeMetaAndWorldSavesInMemory()
        {
            try
            {
                // Tracks only MetaState edits, so the meta save is written just when something was
                // actually removed.
                bool changed = false;

                // Sanitize MetaState (Content: unlocked essential buildings / models)
                var metaContent = Svc.MetaState?.Content;
                if (metaContent != null)
                {
                    if (metaContent.essentialBuildings != null)
                    {
                        // RemoveAll returns the number of entries removed, so any positive count
                        // marks the meta state dirty.
                        int removed = metaContent.essentialBuildings.RemoveAll(b => IsHighwayModelName(b));
                        if (removed > 0) changed = true;
                    }
                    if (metaContent.buildings != null)
                    {
                        int removed = metaContent.buildings.RemoveAll(b => IsHighwayModelName(b));
                        if (removed > 0) changed = true;
                    }
                }

                if (changed)
                {
                    // Writes the meta state and then its game-won backup, the same pair of calls
                    // ExecuteVanillaRevert makes later.
                    Svc.MetaState.SaveState();
                    Svc.MetaState.SaveGameWonBackup();
                    Plugin.Log.LogInfo("Cleaned legacy Imperial_Highway references from MetaSave for vanilla compatibility.");
                }

                // WorldSave.Cycle.buildingsConstructed is list-of-strings (cycle summary).
                bool worldChanged = false;
                var cycleList = Svc.WorldState?.Cycle?.buildingsConstructed;
                if (cycleList != null)
                {
                    // Entries are replaced in place rather than removed, so the cycle list keeps
                    // its length and order.
                    for (int i = 0; i < cycleList.Count; i++)
                    {
                        if (IsHighwayModelName(cycleList[i]))
                        {
                            cycleList[i] = VanillaRoadFallback;
                            worldChanged = true;
                        }
                    }
                }

                if (worldChanged)
                {
                    Svc.WorldState.SaveState();
                    Plugin.Log.LogInfo("Normalized Imperial_Highway entries in WorldSave.Cycle for vanilla compatibility.");
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged as a warning and swallowed, so a caller such as
                // ExecuteVanillaRevert carries on to its own save calls.
                Plugin.Log.LogWarning("Error sanitizing MetaSave/WorldSave: " + ex.Message);
            }
        }

        /// <summary>Renders the vanilla revert controls into the pause-menu dock.</summary>
        public static void RenderPauseMenuDock(GameMenuPopup popup)
        {
            // Draws nothing without a popup or when Svc is not active.
            if (popup == null || !Svc.Active) return;

            RectTransform dock = ImperialUiHelper.GetOrCreatePanelHeaderDock(popup.transform, ImperialUiHelper.DefaultDockName);
            dock.gameObject.SetActive(true);

            // The dock is cleared on every call because the button delegates call this method
            // again, and without clearing each redraw would add another row.
            ImperialUiHelper.ClearChildren(dock);

            RectTransform row = ImperialUiHelper.CreateRow(dock, "VanillaRevertRow");

            // When locked, the row gets a single status button with no click handler, and the
            // method returns early. No arm button appears again until OnSettlementEnded clears the
            // lock.
            if (IsRevertLocked)
            {
                string doneLabel = string.IsNullOrEmpty(_lastStatusBanner)
                    ? "<color=#9BF09B>[Done] Reverted to Vanilla! Backup created \u2014 Exit Game & disable mod.</color>"
                    : _lastStatusBanner;
                ImperialUiHelper.CreateStyledButton(
                    row, "BtnVanillaRevertDone", doneLabel, false, null, 360f, 26f, 12);
                ImperialUiHelper.RefreshDockLayout(dock, null);
                return;
            }

            // Two-step flow: the first click only arms and redraws, so the revert itself is
            // reachable only from the confirm row.
            if (!_armedForConfirm)
            {
                ImperialUiHelper.CreateStyledButton(
                    row,
                    "BtnArmVanillaRevert",
                    "<color=#CCCCCC>Prepare Save for Vanilla (Uninstall Helper)...</color>",
                    true,
                    delegate
                    {
                        // Arms, plays the click sound and redraws the same popup, which swaps this
                        // button for Confirm and Cancel.
                        _armedForConfirm = true;
                        Svc.PlayClickSuccess();
                        RenderPauseMenuDock(popup);
                    },
                    290f, 24f, 11);
            }
            else
            {
                // The confirm handler does not redraw here, because ExecuteVanillaRevert redraws
                // the dock itself on both success and failure.
                ImperialUiHelper.CreateStyledButton(
                    row,
                    "BtnConfirmVanillaRevert",
                    "<color=#FFD966><b>Confirm Revert to Vanilla (Backs Up Saves)</b></color>",
                    true,
                    delegate { ExecuteVanillaRevert(popup); },
                    270f, 26f, 12);
                ImperialUiHelper.CreateStyledButton(
                    row,
                    "BtnCancelVanillaRevert",
                    "Cancel",
                    true,
                    delegate
                    {
                        // Disarming and redrawing brings the single arm button back.
                        _armedForConfirm = false;
                        Svc.PlayClickSuccess();
                        RenderPauseMenuDock(popup);
                    },
                    76f, 26f, 12);
            }

            ImperialUiHelper.RefreshDockLayout(dock, null);
        }

        /// <summary>
        /// Called from both the Show and Close postfixes, so an armed confirmation never carries
        /// over to the next time the menu opens.
        /// </summary>
        public static void DisarmOnMenuClose()
        {
            _armedForConfirm = false;
        }

        private static void ExecuteVanillaRevert(GameMenuPopup popup)
        {
            // Disarmed first, so after a failure the redraw shows the arm button rather than the
            // confirm row.
            _armedForConfirm = false;

            try
            {
                // The backup is taken before any state changes. CreateBackupFolder returns null
                // when the profile folder is missing, the run continues anyway, and the log then
                // reports "created" as the backup name.
                string profileDir = SettlementModState.GetActiveProfileFolder();
                string backupDir = CreateBackupFolder(profileDir);

                // Runs before any TryGetBaseVanillaRecipeName lookup below, in memory or in the
                // JSON scrub.
                WorkshopMasteryManager.SyncRecipeMapToState();

                // Lock revert before mutating state.
                IsRevertLocked = true;

                // These counters feed both the banner and the log; removedPerks appears only in
                // the log.
                int convertedRoads = 0;
                int convertedRecipes = 0;
                int removedOrders = 0;
                int removedPerks = 0;

                // 1) Roads: Imperial_Highway -> Reinforced Road
                List<RoadState> roads = Svc.State?.Buildings?.roads;
                // Null road entries are skipped; only roads whose model matches the highway suffix
                // are renamed and counted.
                if (roads != null)
                {
                    foreach (RoadState road in roads)
                    {
                        if (road == null || !IsHighwayModelName(road.model)) continue;
                        road.model = VanillaRoadFallback;
                        convertedRoads++;
                    }
                }

                ContentState content = Svc.State?.Content;
                if (content != null)
                {
                    // Unlike roads, highway entries in the content lists are removed rather than
                    // renamed; each list is handled only if it is not null.
                    content.buildings?.RemoveAll(b => IsHighwayModelName(b));
                    content.essentialBuildings?.RemoveAll(b => IsHighwayModelName(b));
                    content.replacedBuildings?.RemoveAll(b => IsHighwayModelName(b));
                }

                List<string> constructed = Svc.State?.Stats?.buildingsConstructed;
                if (constructed != null)
                {
                    for (int i = 0; i < constructed.Count; i++)
                    {
                        // Replaced in place, the same way as the world cycle list.
                        if (IsHighwayModelName(constructed[i])) constructed[i] = VanillaRoadFallback;
                    }
                }

                // Storage operations owned by a highway model get the fallback owner name,
                // matching the renamed roads.
                TrendsState trends = Svc.State?.Trends;
                if (trends != null)
                {
                    if (trends.queuedOperations != null)
                    {
                        foreach (StorageOperation op in trends.queuedOperations)
                        {
                            if (op != null && IsHighwayModelName(op.ownerModel))
                                op.ownerModel = VanillaRoadFallback;
                        }
                    }
                    if (trends.goodsOperations != null)
                    {
                        // goodsOperations maps keys to lists of operations. Only the operations
                        // inside are rewritten, the keys are left as they are, and null lists are
                        // skipped.
                        foreach (List<StorageOperation> ops in trends.goodsOperations.Values)
                        {
                            if (ops == null) continue;
                            foreach (StorageOperation op in ops)
                            {
                                if (op != null && IsHighwayModelName(op.ownerModel))
                                    op.ownerModel = VanillaRoadFallback;
                            }
                        }
                    }
                }

                // 2) Workshop recipe states + active production (clone models -> vanilla grandparent)
                List<WorkshopState> workshops = Svc.State?.Buildings?.workshops;
                if (workshops != null)
                {
                    foreach (WorkshopState ws in workshops)
                    {
                        if (ws == null) continue;

                        if (ws.recipes != null)
                        {
                            foreach (WorkshopRecipeState recipeState in ws.recipes)
                            {
                                // Only clone names are touched. A clone whose base name cannot be
                                // resolved keeps its clone model and is not counted.
                                if (recipeState == null || !IsModRecipeCloneName(recipeState.model)) continue;

                                if (WorkshopMasteryManager.TryGetBaseVanillaRecipeName(recipeState.model, out string baseName))
                                {
                                    // Ingredients are rebuilt from the base recipe's template
                                    // before the model is renamed, carrying over the player's
                                    // filter choices.
                                    RevertRecipeStateIngredients(recipeState, baseName);
                                    recipeState.model = baseName;
                                    convertedRecipes++;
                                }
                            }
                        }

                        if (ws.production != null)
                        {
                            foreach (WorkshopProductionState production in ws.production)
                            {
                                // Production entries differ from recipe states: a clone recipe
                                // that cannot be resolved is set to null rather than left as the
                                // clone name.
                                if (production == null || !IsModRecipeCloneName(production.recipe)) continue;
                                if (WorkshopMasteryManager.TryGetBaseVanillaRecipeName(production.recipe, out string baseName))
                                    production.recipe = baseName;
                                else
                                    production.recipe = null;
                            }
                        }
                    }
                }

                // 3) Remove mod Grand Order instances from settlement orders list
                List<OrderState> orders = Svc.State?.Orders?.currentOrders;
                if (orders != null)
                {
                    // Null orders are kept; the returned count is the number of Grand Orders
                    // removed.
                    removedOrders = orders.RemoveAll(o => o != null && IsModGrandOrderName(o.model));
                }

                // 4) Remove settlement-local Storm Ward perks
                var perks = Svc.State?.Effects?.perks;
                if (perks != null)
                {
                    // Matching keys are copied to a list first, so nothing is removed from the
                    // perks while its key collection is being enumerated.
                    var stormWardPerks = perks.Keys.Where(IsModStormWardName).ToList();
                    foreach (string key in stormWardPerks)
                    {
                        perks.Remove(key);
                        removedPerks++;
                    }
                }

                // Return any settlement-wide Storm Ward hostility previously removed.
                Dictionary<int, int> applied = SettlementModState.Current.StormWardAppliedReductionByHearth;
                if (applied != null && applied.Count > 0)
                {
                    int totalToRestore = 0;
                    foreach (int v in applied.Values)
                    {
                        if (v > 0) totalToRestore += v;
                    }
                    if (totalToRestore > 0)
                        Svc.Hostility?.AddEffectHostility(totalToRestore);
                    applied.Clear();
                    SettlementModState.Current.StormWardHearths.Clear();
                }

                // Normalize MetaSave (unlocked models / highway entries) before flushing slot saves
                SanitizeMetaAndWorldSavesInMemory();

                // The forced save happens only when Svc.State is the concrete StateService;
                // otherwise the slot state is not force-saved here.
                if (Svc.State is StateService stateService)
                    stateService.ForceSaveState();

                // The meta and world states are saved unconditionally, whereas
                // SanitizeMetaAndWorldSavesInMemory saves them only when it changed something.
                Svc.MetaState?.SaveState();
                Svc.MetaState?.SaveGameWonBackup();
                Svc.WorldState?.SaveState();

                // The disk scrub runs after every save call, so it works on the files just written
                // and catches mod references the in-memory passes did not reach.
                if (!string.IsNullOrEmpty(profileDir) && Directory.Exists(profileDir))
                    ScrubSaveJsonFilesOnDisk(profileDir);

                // backupName is used only in the log line below.
                string backupName = !string.IsNullOrEmpty(backupDir)
                    ? Path.GetFileName(backupDir)
                    : "created";
                // The success banner replaces the default done label on the redraw at the end of
                // this block.
                _lastStatusBanner =
                    $"<color=#9BF09B>[Done] Reverted ({convertedRoads} roads, {convertedRecipes} recipes, "
                    + $"{removedOrders} orders) — Exit Game & disable mod!</color>";

                Plugin.Log.LogInfo(
                    $"[VanillaSaveConverter] Reverted active settlement to vanilla cleanly " +
                    $"(roads={convertedRoads}, recipes={convertedRecipes}, orders={removedOrders}, perks={removedPerks}, " +
                    $"backup='{backupName}').");

                Svc.PlayClickSuccess();
                // IsRevertLocked is still true here, so the redraw shows the banner as a status
                // button with no click handler.
                RenderPauseMenuDock(popup);
            }
            catch (Exception ex)
            {
                // The lock is released so the arm button comes back on the redraw. Any in-memory
                // changes made before the exception stay as they are.
                IsRevertLocked = false;
                Plugin.Log.LogError($"[VanillaSaveConverter] Failed reverting save to vanilla: {ex}");
                Svc.PlayClickFail();
                _lastStatusBanner = "<color=#FF8888>Revert failed — check BepInEx LogOutput.log.</color>";
                RenderPauseMenuDock(popup);
            }
        }

        /// <summary>
        /// Keeps the player's current ingredient filter choices when swapping clone -> base model.
        /// </summary>
        private static void RevertRecipeStateIngredients(WorkshopRecipeState recipeState, string vanillaModelName)
        {
            // Returns early without a recipe service or a base name, leaving the clone's
            // ingredient arrays untouched.
            if (Svc.Recipes == null || string.IsNullOrEmpty(vanillaModelName)) return;

            try
            {
                // A fresh ingredient layout is built from the base recipe's template, and the
                // player's allowed and priority flags are then copied onto it by good name.
                IngredientState[][] oldIngredients = recipeState.ingredients;
                WorkshopRecipeState templateState = Svc.Recipes.CreateWorkshopRecipeState(vanillaModelName);
                IngredientState[][] newIngredients = templateState?.ingredients;

                if (oldIngredients != null && newIngredients != null)
                {
                    // Groups are paired by index, and any extra groups on either side are skipped.
                    // For example, 3 old groups and 2 new ones copy 2, and the third old group is
                    // lost once the new array replaces the old one.
                    int groupsToCopy = Math.Min(oldIngredients.Length, newIngredients.Length);
                    for (int g = 0; g < groupsToCopy; g++)
                    {
                        if (oldIngredients[g] == null || newIngredients[g] == null) continue;

                        // Lookup per group by good name, compared ordinally; when a name appears
                        // twice, the later entry wins.
                        var oldLookup = new Dictionary<string, IngredientState>(StringComparer.Ordinal);
                        foreach (IngredientState oldIng in oldIngredients[g])
                        {
                            if (oldIng != null && !string.IsNullOrEmpty(oldIng.good.name))
                                oldLookup[oldIng.good.name] = oldIng;
                        }

                        bool hasActive = false;
                        foreach (IngredientState newIng in newIngredients[g])
                        {
                            // Goods that appear only in the template keep the template's default
                            // allowed and priority values.
                            if (newIng != null && oldLookup.TryGetValue(newIng.good.name, out IngredientState oldIng))
                            {
                                newIng.allowed = oldIng.allowed;
                                newIng.priority = oldIng.priority;
                            }
                            if (newIng != null && newIng.allowed) hasActive = true;
                        }

                        // Keep at least one ingredient allowed per group — force first if empty.
                        if (!hasActive && newIngredients[g].Length > 0 && newIngredients[g][0] != null)
                            newIngredients[g][0].allowed = true;
                    }
                    // The arrays are swapped only when both old and new exist; otherwise the
                    // recipe keeps its old ingredients.
                    recipeState.ingredients = newIngredients;
                }
            }
            catch
            {
                // Preserve existing ingredients rather than crashing the revert path
            }
        }

        private static string CreateBackupFolder(string profileDir)
        {
            // With no profile folder, nothing is copied and null is returned, and the caller goes
            // on without a backup.
            if (string.IsNullOrEmpty(profileDir) || !Directory.Exists(profileDir)) return null;

            // The name has one-second resolution, so two runs in the same second share a folder,
            // and overwrite:true replaces the earlier copies.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string backupDir = Path.Combine(profileDir, $"VanillaRevertBackup_{stamp}");
            Directory.CreateDirectory(backupDir);

            // Only top-level *.save files are copied, so earlier backup subfolders are not nested
            // into the new one.
            foreach (string f in Directory.GetFiles(profileDir, "*.save"))
                File.Copy(f, Path.Combine(backupDir, Path.GetFileName(f)), overwrite: true);

            // The mod's own state file, taken from SettlementModState, is copied into the same
            // backup folder when it exists.
            string modFile = SettlementModState.GetStateFilePath();
            if (File.Exists(modFile))
                File.Copy(modFile, Path.Combine(backupDir, Path.GetFileName(modFile)), overwrite: true);

            return backupDir;
        }

        /// <summary>Second-pass JSON scrub on disk after game save.</summary>
        private static void ScrubSaveJsonFilesOnDisk(string profileDir)
        {
            // Only these fixed file names are scrubbed; other files in the profile folder are left
            // alone.
            string[] fileNames =
            {
                "Save.save",
                "Save_Backup.save",
                "MetaSave.save",
                "MetaSave_Backup.save",
                "MetaSave_GameWonBackup.save",
                "MetaSave_GameWonBackup_Backup.save",
                "WorldSave.save",
                "WorldSave_Backup.save"
            };

            foreach (string fileName in fileNames)
            {
                string path = Path.Combine(profileDir, fileName);
                if (!File.Exists(path)) continue;
                try
                {
                    string json = File.ReadAllText(path);
                    // A cheap text check skips parsing and rewriting for any file with no mod
                    // prefix in it. A file holding only highway names, with no prefix, is also
                    // skipped.
                    if (json.IndexOf("imperiallogistics_", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    JObject root = JObject.Parse(json);
                    // The file is rewritten, indented, only when ScrubJsonRoot reports a change.
                    if (ScrubJsonRoot(root))
                        File.WriteAllText(path, root.ToString(Formatting.Indented));
                }
                catch (Exception ex)
                {
                    // A failure on one file is logged as a warning, and the loop moves on to the
                    // next file.
                    Plugin.Log.LogWarning($"[VanillaSaveConverter] Could not scrub '{fileName}': {ex.Message}");
                }
            }
        }

        private static bool ScrubJsonRoot(JObject root)
        {
            bool changed = false;

            // Each section is handled only when it is present with the expected JSON type, so one
            // routine serves the settlement, meta and world files despite their different shapes.
            if (root["content"] is JObject content)
            {
                changed |= RemoveMatchingStrings(content["buildings"] as JArray, IsHighwayModelName);
                changed |= RemoveMatchingStrings(content["essentialBuildings"] as JArray, IsHighwayModelName);
                changed |= RemoveMatchingStrings(content["replacedBuildings"] as JArray, IsHighwayModelName);
            }

            if (root["cycle"] is JObject cycle)
            {
                changed |= ReplaceMatchingStrings(
                    cycle["buildingsConstructed"] as JArray, IsHighwayModelName, VanillaRoadFallback);
            }

            if (root["stats"] is JObject stats)
            {
                changed |= ReplaceMatchingStrings(
                    stats["buildingsConstructed"] as JArray, IsHighwayModelName, VanillaRoadFallback);
            }

            if (root["buildings"] is JObject buildings)
            {
                if (buildings["roads"] is JArray roads)
                {
                    foreach (JObject road in roads.OfType<JObject>())
                    {
                        if (IsHighwayModelName(road["model"]?.Value<string>()))
                        {
                            road["model"] = VanillaRoadFallback;
                            changed = true;
                        }
                    }
                }

                if (buildings["workshops"] is JArray workshops)
                {
                    foreach (JObject ws in workshops.OfType<JObject>())
                    {
                        if (ws["recipes"] is JArray recipes)
                        {
                            foreach (JObject recipe in recipes.OfType<JObject>())
                            {
                                string model = recipe["model"]?.Value<string>();
                                // The JSON pass renames the recipe model but leaves the
                                // ingredients alone; unresolved clones keep their names, as in
                                // memory.
                                if (IsModRecipeCloneName(model)
                                    && WorkshopMasteryManager.TryGetBaseVanillaRecipeName(model, out string baseName))
                                {
                                    recipe["model"] = baseName;
                                    changed = true;
                                }
                            }
                        }
                        if (ws["production"] is JArray production)
                        {
                            foreach (JObject prod in production.OfType<JObject>())
                            {
                                string recipeName = prod["recipe"]?.Value<string>();
                                if (!IsModRecipeCloneName(recipeName)) continue;
                                if (WorkshopMasteryManager.TryGetBaseVanillaRecipeName(recipeName, out string baseName))
                                    prod["recipe"] = baseName;
                                else
                                    prod["recipe"] = JValue.CreateNull();
                                // Marked changed on both branches, because either a base name or
                                // null replaced the clone.
                                changed = true;
                            }
                        }
                    }
                }
            }

            if (root["trends"] is JObject trends)
            {
                if (trends["queuedOperations"] is JArray queuedOps)
                {
                    foreach (JObject op in queuedOps.OfType<JObject>())
                    {
                        if (IsHighwayModelName(op["ownerModel"]?.Value<string>()))
                        {
                            op["ownerModel"] = VanillaRoadFallback;
                            changed = true;
                        }
                    }
                }

                if (trends["goodsOperations"] is JObject goodsOps)
                {
                    foreach (JProperty prop in goodsOps.Properties())
                    {
                        // Properties whose value is not an array are skipped.
                        if (!(prop.Value is JArray arr)) continue;
                        foreach (JObject op in arr.OfType<JObject>())
                        {
                            if (IsHighwayModelName(op["ownerModel"]?.Value<string>()))
                            {
                                op["ownerModel"] = VanillaRoadFallback;
                                changed = true;
                            }
                        }
                    }
                }
            }

            if (root["orders"] is JObject orders && orders["currentOrders"] is JArray currentOrders)
            {
                // Iterates backwards so RemoveAt does not shift indices that have not been visited
                // yet.
                for (int i = currentOrders.Count - 1; i >= 0; i--)
                {
                    if (currentOrders[i] is JObject order && IsModGrandOrderName(order["model"]?.Value<string>()))
                    {
                        currentOrders.RemoveAt(i);
                        changed = true;
                    }
                }
            }

            if (root["effects"] is JObject effects && effects["perks"] is JObject perksObj)
            {
                // Names are collected into a list before removal, so perksObj is not modified
                // while its properties are being enumerated.
                var stormWardKeys = perksObj.Properties()
                    .Where(p => IsModStormWardName(p.Name))
                    .Select(p => p.Name)
                    .ToList();
                foreach (string key in stormWardKeys)
                {
                    perksObj.Remove(key);
                    changed = true;
                }
            }

            // Each section ORs into changed, so any single edit triggers a rewrite of the file.
            return changed;
        }

        /// <summary>
        /// Removes matching string elements and ignores tokens of other types. Iterates backwards
        /// because of RemoveAt; for example ["A_Imperial_Highway", "B"] becomes ["B"] and returns
        /// true.
        /// </summary>
        private static bool RemoveMatchingStrings(JArray arr, Func<string, bool> predicate)
        {
            if (arr == null) return false;
            bool changed = false;
            for (int i = arr.Count - 1; i >= 0; i--)
            {
                if (arr[i].Type == JTokenType.String && predicate(arr[i].Value<string>()))
                {
                    arr.RemoveAt(i);
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Replaces matching strings in place. A forward loop works because the count never
        /// changes, and the string converts implicitly to a JSON token.
        /// </summary>
        private static bool ReplaceMatchingStrings(JArray arr, Func<string, bool> predicate, string replacement)
        {
            if (arr == null) return false;
            bool changed = false;
            for (int i = 0; i < arr.Count; i++)
            {
                if (arr[i].Type == JTokenType.String && predicate(arr[i].Value<string>()))
                {
                    arr[i] = replacement;
                    changed = true;
                }
            }
            return changed;
        }
    }

    /// <summary>Harmony hooks for the pause-menu Vanilla Revert dock.</summary>
    [HarmonyPatch]
    internal static class VanillaSaveConverterPatches
    {
        /// <summary>
        /// Runs after the popup's Show. It disarms first, so each opening starts from the arm
        /// button or from the locked status button, and any exception is only logged, so the menu
        /// still opens.
        /// </summary>
        [HarmonyPatch(typeof(GameMenuPopup), "Show")]
        [HarmonyPostfix]
        private static void GameMenuPopup_Show_Postfix(GameMenuPopup __instance)
        {
            try
            {
                VanillaSaveConverter.DisarmOnMenuClose();
                VanillaSaveConverter.RenderPauseMenuDock(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Error rendering Pause Menu Vanilla Revert dock: " + ex.Message);
            }
        }

        /// <summary>
        /// Closing only disarms; the dock is rebuilt the next time Show runs.
        /// </summary>
        [HarmonyPatch(typeof(GameMenuPopup), "Close")]
        [HarmonyPostfix]
        private static void GameMenuPopup_Close_Postfix()
        {
            VanillaSaveConverter.DisarmOnMenuClose();
        }
    }
}
