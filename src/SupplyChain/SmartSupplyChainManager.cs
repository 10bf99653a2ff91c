/*
 * Runs once per tick to steer workshop recipes in an active settlement, using three passes. It
 * sets production limits for a fixed list of intermediate goods from how many active recipe slots
 * consume them. It disables raw food and burnable ingredients in recipe slots when their combined
 * warehouse stock falls to a configured floor, and re-enables them once stock recovers. It ranks
 * the allowed ingredients in each slot so the ones with the most surplus get the highest priority.
 * Paused ingredients, player overrides and player-locked limits persist in
 * SettlementModState.Current and are saved whenever they change. Callback methods, fed by game
 * hooks, record player edits so that later ticks leave those recipes alone.
 */
using System;
using System.Collections.Generic;
using ATS_API.Helpers;
using ATS_ImperialLogistics.Helpers;
using ATS_ImperialLogistics.Persistence;
using Eremite.Buildings;
using Eremite.Model;
using Eremite.Services.World;
using Eremite.WorldMap;

namespace ATS_ImperialLogistics.SupplyChain
{
    /// <summary>
    /// Core manager for Smart Supply Chains & Resource Guarding.
    /// </summary>
    public static class SmartSupplyChainManager
    {
        // Flag to bypass OnManualLimitChanged tracking during automatic limit adjustments
        private static bool _isAutoUpdatingLimit = false;
        /// <summary>
        /// While true, the limit callbacks ignore reports of a limit of zero or below, so defaults
        /// applied during a saved-limit load are not recorded as player locks.
        /// </summary>
        private static bool _isLoadingSavedLimits = false;

        // Opt-in marker for recipe products that should receive automatic intermediate caps.
        private static HashSet<string> _intermediateGoods;

        // Pre-computed sets of food and fuel goods from the current game config
        private static HashSet<string> _rawEdibleFoods;
        /// <summary>
        /// Both sets are filled by EnsureInitialized and read by Tick, AssignSurplusPriorities and
        /// CalculateTotalStock; a good that is both eatable and burnable lands in both sets.
        /// </summary>
        private static HashSet<string> _burnableFuels;

        /// <summary>
        /// Populates the good sets from the current game config. Safe to call multiple times.
        /// </summary>
        public static void EnsureInitialized(bool forceRefreshGoods = false)
        {
            // Without a game config no set can be built, so every set stays null until a later
            // call finds the config; Tick checks the config before it calls this.
            if (Svc.Cfg == null) return;

            // The intermediate list is fixed and is built only once; forceRefreshGoods does not
            // rebuild it.
            if (_intermediateGoods == null)
            {
                _intermediateGoods = new HashSet<string>(StringComparer.Ordinal)
                {
                    GoodsTypes.Bonemeal.ToName(),
                    GoodsTypes.BoneSharpener.ToName(),
                    GoodsTypes.Brick.ToName(),
                    GoodsTypes.CopperIngot.ToName(),
                    GoodsTypes.Concrete.ToName(),
                    GoodsTypes.ElectricalComponent.ToName(),
                    GoodsTypes.SawTooth.ToName(),
                    GoodsTypes.SteelTeeth.ToName(),
                    GoodsTypes.Tool.ToName(),
                    GoodsTypes.Paving.ToName(),
                    GoodsTypes.Planks.ToName()
                };
            }

            // The food and fuel sets are replaced rather than cleared, so a forced refresh drops
            // every entry from a previous config before the sets are rebuilt.
            if ((_rawEdibleFoods == null || _burnableFuels == null) || forceRefreshGoods)
            {
                _rawEdibleFoods = new HashSet<string>(StringComparer.Ordinal);
                _burnableFuels = new HashSet<string>(StringComparer.Ordinal);

                if (Svc.Cfg.Goods != null)
                {
                    foreach (var good in Svc.Cfg.Goods)
                    {
                        if (good == null || string.IsNullOrEmpty(good.Name)) continue;

                        // A category whose name contains "Complex" in any letter case marks the
                        // good as complex, which keeps it out of the raw food set.
                        bool isComplex = good.category != null && good.category.Name != null && good.category.Name.IndexOf("Complex", StringComparison.OrdinalIgnoreCase) >= 0;
                        
                        // Only protect raw/basic foods (e.g. "Tasty Fish", "Nut", "Fruit")
                        // Strip out processed/cooked foods (e.g. "Processed Fish", "Cooked Meat", "Pasta", "Juice") to avoid starvation.
                        if (good.eatable && !isComplex && good.Name.IndexOf("Processed", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            _rawEdibleFoods.Add(good.Name);
                        }

                        // The fuel test is separate from the food test, so a good can count toward
                        // both the food total and the fuel total.
                        if (good.canBeBurned)
                        {
                            _burnableFuels.Add(good.Name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forces the food and fuel sets to be rebuilt from the new settlement's config instead of
        /// reusing sets built for an earlier one.
        /// </summary>
        public static void OnSettlementStarted()
        {
            EnsureInitialized(forceRefreshGoods: true);
        }

        /// <summary>
        /// Each pass runs steps in a fixed order: stock totals, guard thresholds, consumer counts,
        /// then for each recipe the intermediate cap, the restore check, the pause check and the
        /// ranking. Changes are saved once at the end.
        /// </summary>
        public static void Tick()
        {
            // Only run in an active settlement
            if (Svc.Buildings?.Workshops == null || Svc.Buildings.Storages == null || Svc.Buildings.Storages.Count == 0 || Svc.Storage == null || Svc.Cfg == null) return;

            var modState = SettlementModState.Current;

            // Safety net: if smart supply chains are disabled, fully restore constraints
            if (!ModConfig.EnableSmartSupplyChains.Value)
            {
                // Turning the master switch off re-enables only the ingredients this manager
                // paused and clears all overrides; when nothing is recorded, it does no work.
                if (modState.FloorPausedIngredients.Count > 0 || modState.PlayerManualFloorOverrides.Count > 0)
                {
                    RestoreAllFloorPausedIngredients(Svc.Buildings.Workshops.Values, modState);
                }
                return;
            }

            // Ensure good sets are populated
            EnsureInitialized();

            var workshops = Svc.Buildings.Workshops.Values;

            // 1. Compute robust total stock
            int foodStock = CalculateTotalStock(_rawEdibleFoods);
            // Totals add up the main-storage amount of every good in the set, so stock of a single
            // plentiful fuel can lift the guard for all fuels.
            int fuelStock = CalculateTotalStock(_burnableFuels);

            // 2. Determine ingredient safety constraints (Floors with 5-point hysteresis)
            bool shouldGuardFood = ModConfig.EnableReserveFloors.Value && foodStock <= ModConfig.RawFoodSafetyFloor.Value;
            // The guard starts at or below the floor and lifts only at the floor plus 5. With a
            // floor of 20, stock of 20 pauses, and stock from 21 to 24 neither pauses nor resumes.
            // Stock of 25 resumes. With reserve floors off, the guard never starts and always
            // lifts.
            bool canLiftFoodGuard = !ModConfig.EnableReserveFloors.Value || foodStock >= ModConfig.RawFoodSafetyFloor.Value + 5;

            bool shouldGuardFuel = ModConfig.EnableReserveFloors.Value && fuelStock <= ModConfig.FuelSafetyFloor.Value;
            bool canLiftFuelGuard = !ModConfig.EnableReserveFloors.Value || fuelStock >= ModConfig.FuelSafetyFloor.Value + 5;

            // 3. Count anchored downstream consumers ONCE for this tick
            Dictionary<string, int> consumerCounts = null;
            // The counts are built once per tick and shared by every recipe; a null result turns
            // off the whole intermediate-cap block below.
            if (ModConfig.EnableSmartIntermediateCaps.Value)
            {
                consumerCounts = CountDownstreamConsumers(workshops);
            }

            bool dirty = false;
            // This is snapshotted before the loop and set to true again when a pause is added, so
            // later slots in the same tick also run the restore check.
            bool hasPausedEntries = modState.FloorPausedIngredients.Count > 0 || modState.PlayerManualFloorOverrides.Count > 0;

            // 4. Run the monitoring logic loop
            foreach (var workshop in workshops)
            {
                // Workshops that are null, have no recipe states or are not finished are skipped
                // for every pass, including ranking.
                if (workshop == null) continue;

                // Only finished workshops with recipe states
                if (workshop.state?.recipes == null || !workshop.IsFinished()) continue;

                // Each recipe state is handled on its own, so one workshop can have its limit
                // capped on one product while ingredients are paused on another.
                foreach (var recipeState in workshop.state.recipes)
                {
                    // Recipes without a product name are skipped because every key and lookup
                    // below depends on that name.
                    if (recipeState == null || string.IsNullOrEmpty(recipeState.productName)) continue;

                    // ---------------------------------------------------------
                    // Smart Intermediate Caps
                    // ---------------------------------------------------------
                    if (consumerCounts != null && _intermediateGoods.Contains(recipeState.productName))
                    {
                        // Respect manual overrides unless user gave up manual control
                        bool userChangedVanillaUi = modState.PlayerLockedGlobalProductLimits.Contains(recipeState.productName) || 
                                                    (Svc.Workshops != null && Svc.Workshops.GetGlobalLimitFor(recipeState.productName) > 0);
                        
                        // The lock key covers one product in one workshop, matching the key that
                        // OnManualLimitChanged adds when the player edits that recipe's limit.
                        string limitKey = SmartSupplyChainManager.GetLimitLockKey(workshop.Id, recipeState.productName);
                        bool userChangedRecipeUi = modState.PlayerLockedRecipeLimits.Contains(limitKey);

                        // Any player lock, or a global limit above zero in the game's workshop
                        // service, leaves the recipe's limit entirely to the player.
                        if (!userChangedVanillaUi && !userChangedRecipeUi)
                        {
                            consumerCounts.TryGetValue(recipeState.productName, out int anchoredConsumers);
                            // The cap is the base plus a share per consumer. With a base of 10, 5
                            // per consumer and 3 consuming slots, the cap is 25. With no
                            // consumers, TryGetValue leaves 0 and the cap is the base of 10.
                            int dynamicCap = ModConfig.IntermediateBaseCap.Value + (anchoredConsumers * ModConfig.IntermediateCapPerConsumer.Value);

                            // Only write back if limit changed or was local
                            if (recipeState.limit != dynamicCap || recipeState.isLimitLocal)
                            {
                                // The flag makes OnManualLimitChanged, which is hooked onto
                                // ChangeLimitFor, ignore this write, so the automatic cap never
                                // locks itself. The finally block clears the flag even if the call
                                // throws.
                                _isAutoUpdatingLimit = true;
                                try
                                {
                                    // Writing with isLocalChange false also replaces a
                                    // workshop-local limit, which is why a local limit forces a
                                    // write even when the value already matches.
                                    workshop.ChangeLimitFor(recipeState, dynamicCap, isLocalChange: false);
                                }
                                finally
                                {
                                    _isAutoUpdatingLimit = false;
                                }
                            }
                        }
                    }

                    // ---------------------------------------------------------
                    // Guarded Ingredient Sets & Ranked Allocation
                    // ---------------------------------------------------------
                    if (!recipeState.active || recipeState.ingredients == null) continue;

                    // Look up product info once per recipe
                    var productGood = Svc.Cfg.ContainsGood(recipeState.productName) ? Svc.Cfg.GetGood(recipeState.productName) : null;
                    // If the recipe produces food itself, food guarding is skipped for its
                    // ingredients, so a cooking chain is not starved of its own inputs.
                    bool producesEdibleGood = productGood != null && productGood.eatable;
                    bool producesBurnableGood = productGood != null && productGood.canBeBurned;

                    for (int i = 0; i < recipeState.ingredients.Length; i++)
                    {
                        var ingredientSet = recipeState.ingredients[i];
                        if (ingredientSet == null || ingredientSet.Length == 0) continue;

                        // Restore pass: an ingredient this manager paused is re-enabled when none
                        // of its guarded categories still needs holding back.
                        if (hasPausedEntries)
                        {
                            // Restore protection when the underlying resource category is actively running normally
                            for (int j = 0; j < ingredientSet.Length; j++)
                            {
                                var ing = ingredientSet[j];
                                if (ing == null) continue;

                                bool isEdible = _rawEdibleFoods.Contains(ing.good.name);
                                bool isBurnable = _burnableFuels.Contains(ing.good.name);

                                // An ingredient qualifies when, for each of food and fuel, it is
                                // not in that set, the recipe produces that category, or stock has
                                // reached the lift threshold. A raw food used in a non-food recipe
                                // therefore waits for the food total to reach the floor plus 5.
                                if ((!isEdible || producesEdibleGood || canLiftFoodGuard) && (!isBurnable || producesBurnableGood || canLiftFuelGuard))
                                {
                                    string newKey = GetFloorPauseKey(workshop.Id, recipeState.productName, i, ing.good.name);
                                    // The older key form uses the recipe model instead of the
                                    // product name; both forms are checked so pauses recorded
                                    // under either key are still found.
                                    string oldKey = GetLegacyFloorPauseKey(workshop.Id, recipeState.model, i, ing.good.name);
                                    
                                    // The non-short-circuit | removes both key forms in one pass.
                                    // Only a recorded pause turns the ingredient back on, so
                                    // ingredients the player disabled stay disabled.
                                    if (modState.FloorPausedIngredients.Remove(newKey) | modState.FloorPausedIngredients.Remove(oldKey))
                                    {
                                        ing.allowed = true; // Resume normally
                                        dirty = true;
                                    }
                                    // The player's override is dropped once the guard lifts, so it
                                    // only protects the ingredient during the current low-stock
                                    // period.
                                    if (modState.PlayerManualFloorOverrides.Remove(newKey))
                                    {
                                        dirty = true;
                                    }
                                }
                            }
                        }

                        // Gating logic: ensure at least one valid allowed ingredient is in stock.
                        // If stock is below floors, set guarded ingredients to allowed = false.
                        bool hasStockedValidInSet = false;
                        // The set counts as usable if any allowed ingredient that is not currently
                        // guarded has at least one recipe unit in main storage. Guarded
                        // ingredients are excluded from this check.
                        for (int j = 0; j < ingredientSet.Length; j++)
                        {
                            var ing = ingredientSet[j];
                            if (ing == null || !ing.allowed) continue;

                            if (!producesEdibleGood && shouldGuardFood && _rawEdibleFoods.Contains(ing.good.name)) continue;
                            if (!producesBurnableGood && shouldGuardFuel && _burnableFuels.Contains(ing.good.name)) continue;

                            if (Svc.Storage.Main.GetAmount(ing.good.name) >= ing.good.amount)
                            {
                                hasStockedValidInSet = true;
                                break;
                            }
                        }

                        // Guarded ingredients are paused only when no unguarded alternative is
                        // stocked. If an alternative exists, they stay allowed and are only ranked
                        // down below.
                        if (!hasStockedValidInSet && ModConfig.EnableReserveFloors.Value && (shouldGuardFood || shouldGuardFuel))
                        {
                            for (int j = 0; j < ingredientSet.Length; j++)
                            {
                                var ing = ingredientSet[j];
                                if (ing == null || !ing.allowed) continue;

                                bool isEdible = !producesEdibleGood && shouldGuardFood && _rawEdibleFoods.Contains(ing.good.name);
                                bool isBurnable = !producesBurnableGood && shouldGuardFuel && _burnableFuels.Contains(ing.good.name);

                                if (isEdible || isBurnable)
                                {
                                    string newKey = GetFloorPauseKey(workshop.Id, recipeState.productName, i, ing.good.name);
                                    // An ingredient the player re-enabled by hand during this
                                    // guard period is left alone.
                                    if (modState.PlayerManualFloorOverrides.Contains(newKey)) continue;

                                    ing.allowed = false;
                                    modState.FloorPausedIngredients.Add(newKey);
                                    // The pause is recorded under the current key form only; the
                                    // restore pass and the manual toggle later remove it from that
                                    // key.
                                    hasPausedEntries = true;
                                    dirty = true;
                                    // Guarded stock already moved into the workshop is sent back
                                    // to main storage, so the pause also frees that stock for
                                    // other uses.
                                    ReturnUnusedBufferedIngredientToWarehouse(workshop, ing.good.name);
                                }
                            }
                        }

                        // --------------------------------------------------------
                        // Ranked Allocation
                        // --------------------------------------------------------
                        if (ModConfig.EnableSurplusIngredientPriority.Value && ingredientSet.Length > 1)
                        {
                            // Ranking needs at least two entries to compare; single-ingredient
                            // slots keep their existing priority.
                            AssignSurplusPriorities(ingredientSet, producesEdibleGood, shouldGuardFood, producesBurnableGood, shouldGuardFuel);
                        }
                    }
                }
            }

            // ---------------------------------------------------------
            // Save state if modified
            // ---------------------------------------------------------
            if (dirty)
            {
                // Saving happens once per tick and only after a pause, resume or override removal;
                // cap writes alone do not trigger a save.
                SettlementModState.Save();
            }
        }

        /// <summary>
        /// Safely unlocks and resumes paused guarded ingredients when the master switch is turned OFF.
        /// </summary>
        private static void RestoreAllFloorPausedIngredients(IEnumerable<Workshop> workshops, SettlementModData modState)
        {
            // Every recipe is visited, including inactive ones and unfinished workshops, so no
            // recorded pause is missed.
            foreach (var workshop in workshops)
            {
                if (workshop?.state?.recipes == null) continue;
                foreach (var recipeState in workshop.state.recipes)
                {
                    if (recipeState?.ingredients == null) continue;
                    for (int i = 0; i < recipeState.ingredients.Length; i++)
                    {
                        var ingredientSet = recipeState.ingredients[i];
                        if (ingredientSet == null) continue;
                        for (int j = 0; j < ingredientSet.Length; j++)
                        {
                            var ing = ingredientSet[j];
                            if (ing == null) continue;
                            
                            string newKey = GetFloorPauseKey(workshop.Id, recipeState.productName, i, ing.good.name);
                            string oldKey = GetLegacyFloorPauseKey(workshop.Id, recipeState.model, i, ing.good.name);
                            
                            // Only ingredients recorded under either key form are switched back
                            // on; others keep their current allowed state.
                            if (modState.FloorPausedIngredients.Contains(newKey) || modState.FloorPausedIngredients.Contains(oldKey))
                            {
                                ing.allowed = true;
                            }
                        }
                    }
                }
            }
            // Both sets are cleared and saved even if some recorded keys matched no current
            // workshop, so stale entries are dropped too.
            modState.FloorPausedIngredients.Clear();
            modState.PlayerManualFloorOverrides.Clear();
            SettlementModState.Save();
        }

        /// <summary>
        /// Returns any unused floor-guarded ingredient currently sitting in the workshop's hidden input buffer
        /// back to the settlement warehouse/main storage. Skips returning it if any active recipe still allows it.
        /// </summary>
        private static void ReturnUnusedBufferedIngredientToWarehouse(Workshop ws, string goodName)
        {
            // Does nothing when the workshop has no ingredient storage, there is no storage
            // service, or the good name is empty.
            if (ws?.IngredientsStorage?.goods == null || Svc.Storage == null || string.IsNullOrEmpty(goodName)) return;

            int amount = ws.IngredientsStorage.goods.GetAmount(goodName);
            // Zero or a negative amount means nothing is buffered to return.
            if (amount <= 0) return;

            // Safety check: skip returning if any active recipe still allows this ingredient
            if (ws.state?.recipes != null)
            {
                // If any active recipe in this workshop still allows the good, for example in
                // another slot, the buffered stock stays so that recipe can use it.
                foreach (var recipe in ws.state.recipes)
                {
                    if (recipe == null || !recipe.active || recipe.ingredients == null) continue;
                    for (int i = 0; i < recipe.ingredients.Length; i++)
                    {
                        var set = recipe.ingredients[i];
                        if (set == null) continue;
                        for (int j = 0; j < set.Length; j++)
                        {
                            var ing = set[j];
                            if (ing != null && ing.allowed && string.Equals(ing.good.name, goodName, StringComparison.Ordinal))
                            {
                                return;
                            }
                        }
                    }
                }
            }

            // Safe to return to settlement warehouse/main storage to free workshop slot space
            var goodToStore = new Eremite.Model.Good(goodName, amount);
            // The goods are first stored in main storage as a move from this workshop, then
            // removed from the workshop's buffer, both in the same amount.
            Svc.Storage.Store(goodToStore, ws.ModelName, ws.Id, Eremite.Model.StorageOperationType.MoveFromWorkshop);
            ws.IngredientsStorage.goods.Remove(goodToStore);
        }

        // Reusable scratch lists for ranked ingredient resolution
        private static readonly List<(IngredientState ing, float score)> ScratchRanked = new List<(IngredientState, float)>(12);

        /// <summary>
        /// Calculates relative resource scores for every allowed ingredient in a set and assigns priorities (surplus-aware).
        /// </summary>
        private static void AssignSurplusPriorities(IngredientState[] set, bool producesFood, bool protectFood, bool producesFuel, bool protectFuel)
        {
            // The shared list is cleared on each call and is only valid until the next call.
            ScratchRanked.Clear();

            for (int i = 0; i < set.Length; i++)
            {
                var ing = set[i];
                if (ing == null || !ing.allowed) continue;

                int stock = Svc.Storage.Main.GetAmount(ing.good.name);
                int perUnitCost = Math.Max(1, ing.good.amount);
                // The score is how many crafts the current stock covers: stock 30 with 3 per craft
                // gives 10. The cost is clamped to at least 1 so a zero amount cannot divide by
                // zero.
                float ratio = (float)stock / perUnitCost;

                // If protecting food/fuel, bury it in strictly separate bucket if stock is below safe floor
                if ((!producesFood && protectFood && _rawEdibleFoods.Contains(ing.good.name)) ||
                    (!producesFuel && protectFuel && _burnableFuels.Contains(ing.good.name)))
                {
                    // Subtracting 10000 puts guarded ingredients below unguarded ones unless their
                    // coverage differs by more than that amount.
                    ratio -= 10000f;
                }

                ScratchRanked.Add((ing, ratio));
            }

            // Fallback: if no valid ingredients, leave priorities untouched to honor Auto-Fill
            if (ScratchRanked.Count <= 1)
            {
                // With no allowed ingredients, priorities are left unchanged. With exactly one, it
                // is set to 3.
                if (ScratchRanked.Count == 1)
                {
                    ScratchRanked[0].ing.priority = 3; // P3: use only leftover capacity
                }
                return;
            }

            // Sort descending by ratio (highest surplus first)
            ScratchRanked.Sort((a, b) => b.score.CompareTo(a.score));

            // Assign from the top of the vanilla bar (3) downwards, never below 0
            const int maxPriority = 3;

            // After the descending sort, priorities step down from 3 and stop at 0. Five
            // ingredients get 3, 2, 1, 0 and 0. Ties keep no guaranteed order because List.Sort is
            // not stable.
            for (int i = 0; i < ScratchRanked.Count; i++)
            {
                ScratchRanked[i].ing.priority = Math.Max(0, maxPriority - i);
            }
        }

        /// <summary>
        /// Counts how many active, non-sleeping recipe slots reference each intermediate good.
        /// </summary>
        private static Dictionary<string, int> CountDownstreamConsumers(IEnumerable<Workshop> workshops)
        {
            // The returned dictionary is this shared scratch instance, so callers must finish with
            // it before the next call.
            ScratchConsumerCounts.Clear();

            foreach (var workshop in workshops)
            {
                if (workshop == null) continue;
                // Sleeping or unfinished workshops do not count as consumers, so pausing a
                // consumer lowers the cap on the next tick.
                if (workshop.state?.recipes == null || !workshop.IsFinished() || workshop.BuildingState.isSleeping)
                {
                    continue;
                }

                foreach (var recipeState in workshop.state.recipes)
                {
                    if (recipeState == null || !recipeState.active || recipeState.ingredients == null) continue;

                    for (int i = 0; i < recipeState.ingredients.Length; i++)
                    {
                        var set = recipeState.ingredients[i];
                        if (set == null) continue;

                        // Deduplicating per slot means a good listed twice in one slot counts
                        // once, while the same good in two slots of one recipe counts twice.
                        ScratchCountedInSlot.Clear();
                        for (int j = 0; j < set.Length; j++)
                        {
                            var ing = set[j];
                            if (ing == null || !ing.allowed) continue;
                            if (!_intermediateGoods.Contains(ing.good.name)) continue;

                            ScratchCountedInSlot.Add(ing.good.name);
                        }

                        foreach (var productName in ScratchCountedInSlot)
                        {
                            ScratchConsumerCounts.TryGetValue(productName, out int count);
                            ScratchConsumerCounts[productName] = count + 1;
                        }
                    }
                }
            }

            // Goods with no consumer are absent from the result rather than mapped to zero.
            return ScratchConsumerCounts;
        }

        /// <summary>
        /// Both scratch collections use ordinal comparison to match the good-name sets.
        /// </summary>
        private static readonly HashSet<string> ScratchCountedInSlot = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> ScratchConsumerCounts = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Calculates total stock of goods belonging to a given set from the shared MainStorage.
        /// </summary>
        private static int CalculateTotalStock(HashSet<string> goodsSet)
        {
            // The sum is plain int addition over main storage only; goods in workshop buffers are
            // not counted.
            int total = 0;
            foreach (var goodName in goodsSet)
            {
                total += Svc.Storage.Main.GetAmount(goodName);
            }
            return total;
        }

        /// <summary>
        /// Generates a unique lock key for a per-recipe limit override (scoped purely by workshopId + productName).
        /// </summary>
        public static string GetLimitLockKey(int workshopId, string productName)
        {
            // Workshop 12 and product P give "12:P", the key stored in PlayerLockedRecipeLimits.
            return $"{workshopId}:{productName}";
        }

        // --- Floor pause key helpers ---

        public static string GetFloorPauseKey(int workshopId, string productName, int setIndex, string goodName)
        {
            // Workshop 12, product P, slot 0 and good G give "12:P:0:G", so the same good in
            // different slots or recipes is paused separately.
            return $"{workshopId}:{productName}:{setIndex}:{goodName}";
        }

        /// <summary>
        /// Same layout as the current key but with the recipe model in place of the product name,
        /// used only to find and remove older entries.
        /// </summary>
        private static string GetLegacyFloorPauseKey(int workshopId, string recipeModel, int setIndex, string goodName)
        {
            return $"{workshopId}:{recipeModel}:{setIndex}:{goodName}";
        }

        /// <summary>
        /// Observes manual recipe production limit changes and locks automatic tracking if the player manually set it.
        /// </summary>
        public static void OnManualLimitChanged(Workshop workshop, WorkshopRecipeState recipe, int amount, bool isLocalChange)
        {
            // Writes made by Tick itself are ignored via the flag, so only player edits lock a
            // recipe.
            if (_isAutoUpdatingLimit || workshop == null || recipe == null || string.IsNullOrEmpty(recipe.productName)) return;

            // Bypass if we are loading saved limits and received a default 0 limit from vanilla WorkshopsService
            if (_isLoadingSavedLimits && amount <= 0) return;

            // The lock key is always added; a change the game marks as not local also locks the
            // product globally, so every workshop's cap for it stops.
            bool changed = false;
            string lockKey = GetLimitLockKey(workshop.Id, recipe.productName);
            if (SettlementModState.Current.PlayerLockedRecipeLimits.Add(lockKey)) changed = true;

            if (!isLocalChange)
            {
                if (SettlementModState.Current.PlayerLockedGlobalProductLimits.Add(recipe.productName)) changed = true;
            }

            // Saves only if one of the sets actually gained an entry.
            if (changed) SettlementModState.Save();
        }

        /// <summary>
        /// Observes manual settings of global production limits in the Workshops Manager window.
        /// </summary>
        public static void OnGlobalLimitSet(string goodName, int limit)
        {
            // Ignores the manager's own writes and empty good names.
            if (_isAutoUpdatingLimit || string.IsNullOrEmpty(goodName)) return;

            // Bypass if we are loading saved limits and received a default 0 limit
            if (_isLoadingSavedLimits && limit <= 0) return;

            // A global lock stops automatic caps for this product in every workshop.
            if (SettlementModState.Current.PlayerLockedGlobalProductLimits.Add(goodName))
            {
                SettlementModState.Save();
            }
        }

        /// <summary>
        /// Called around the game's saved-limit load so default zero limits applied there are not
        /// taken as player edits.
        /// </summary>
        public static void SetLoadingSavedLimits(bool loading)
        {
            _isLoadingSavedLimits = loading;
        }

        /// <summary>
        /// Observes manual toggling of an ingredient in a workshop recipe slot and locks/unlocks floor overrides.
        /// </summary>
        public static void OnManualIngredientToggled(Workshop workshop, WorkshopRecipeState recipe, IngredientState toggledIng)
        {
            // A missing workshop or recipe ingredient data leaves state unchanged.
            if (workshop == null || recipe?.ingredients == null) return;

            var modState = SettlementModState.Current;
            bool changed = false;
            for (int i = 0; i < recipe.ingredients.Length; i++)
            {
                var ingredientSet = recipe.ingredients[i];
                if (ingredientSet == null) continue;
                for (int j = 0; j < ingredientSet.Length; j++)
                {
                    var ing = ingredientSet[j];
                    if (ing == null) continue;
                    // With a null toggled ingredient every ingredient of the recipe is treated as
                    // toggled; otherwise only the matching instance is.
                    if (toggledIng != null && ing != toggledIng) continue;

                    string newKey = GetFloorPauseKey(workshop.Id, recipe.productName, i, ing.good.name);
                    string oldKey = GetLegacyFloorPauseKey(workshop.Id, recipe.model, i, ing.good.name);

                    // Any recorded pause is cleared in both key forms, so the guard no longer
                    // claims an ingredient the player has touched.
                    if (modState.FloorPausedIngredients.Remove(newKey) | modState.FloorPausedIngredients.Remove(oldKey))
                    {
                        changed = true;
                    }

                    // Re-enabling adds an override that stops Tick from pausing the ingredient
                    // again; disabling removes it, and a later low-stock tick may pause it as
                    // usual.
                    if (ing.allowed)
                    {
                        if (modState.PlayerManualFloorOverrides.Add(newKey))
                        {
                            changed = true;
                        }
                    }
                    else
                    {
                        if (modState.PlayerManualFloorOverrides.Remove(newKey))
                        {
                            changed = true;
                        }
                    }
                }
            }

            // Saves only when a pause or override actually changed.
            if (changed)
            {
                SettlementModState.Save();
            }
        }
    }
}
