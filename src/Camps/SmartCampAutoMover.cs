/*
 * Relocates finished woodcutter camps and gatherer huts to new grid fields when their reachable
 * resources run out, and builds the panel controls that unlock, pause, force and upgrade this
 * behaviour. Tick passes each camp and hut through CanConsiderAutoMove, then to a per-type
 * evaluator. The evaluator collects matching resources, decides whether a move is warranted, and
 * asks TryFindBestRelocationField for the best-scoring valid field. ExecuteSafeRelocation applies
 * the move and records a per-building timestamp in the shared cooldown dictionary, which
 * OnSettlementStarted clears. Unlock, pause and cart state live in SettlementModState.Current and
 * are saved after each button action.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Eremite.Buildings;
using Eremite.Buildings.UI;
using Eremite.MapObjects;
using Eremite.Services;
using ATS_ImperialLogistics.Helpers;
using ATS_ImperialLogistics.UI;
using ATS_ImperialLogistics.Persistence;

namespace ATS_ImperialLogistics.Camps
{
    public static class SmartCampAutoMover
    {
        /// <summary>
        /// Keyed by building Id, this holds the Time.unscaledTime of the last relocation, whether
        /// automatic or manual. CanConsiderAutoMove reads it to enforce the cooldown.
        /// </summary>
        private static readonly Dictionary<int, float> LastMoveUnscaledTime = new Dictionary<int, float>();
        /// <summary>
        /// Measured in unscaled seconds, so game speed does not change it. For example, a camp
        /// moved at 100s can next be moved automatically at 118s.
        /// </summary>
        private const float MoveCooldownSeconds = 18f;
        /// <summary>
        /// Passed to Map.CanPlaceOnGrid in IsValidCampPlacement as the set of grid checks a
        /// candidate field must pass.
        /// </summary>
        private const GridCheck CampPlacementCheck = (GridCheck)14;

        /// <summary>
        /// Forgets every cooldown timestamp, so Ids recorded in an earlier settlement cannot hold
        /// back moves in the new one.
        /// </summary>
        public static void OnSettlementStarted()
        {
            LastMoveUnscaledTime.Clear();
        }

        /// <summary>
        /// This check and the two below return false for a null building. Otherwise they test
        /// membership of the building Id in the current settlement's saved sets.
        /// </summary>
        public static bool IsUnlocked(Building building)
        {
            if (building == null) return false;
            return SettlementModState.Current.AutoMoveUnlockedCamps.Contains(building.Id);
        }

        public static bool IsPaused(Building building)
        {
            if (building == null) return false;
            return SettlementModState.Current.AutoMovePausedCamps.Contains(building.Id);
        }

        public static bool HasCartUpgrade(Building building)
        {
            if (building == null) return false;
            return SettlementModState.Current.CartUpgradedCamps.Contains(building.Id);
        }

        /// <summary>
        /// Woodcutter and gatherer unlocks are priced from separate config values, and each is a
        /// single build-pack cost.
        /// </summary>
        public static List<GoodCost> GetUnlockCost(bool isWoodcutter)
        {
            int buildPacks = isWoodcutter ? ModConfig.WoodcutterAutoMoveBuildPacks.Value : ModConfig.GathererAutoMoveBuildPacks.Value;
            return new List<GoodCost> { EconomyHelper.BuildPacks(buildPacks) };
        }

        /// <summary>
        /// A two-entry cost of trade packs plus wildfire essence, with both amounts read from
        /// config. RenderCampDock checks whether it is affordable and spends it.
        /// </summary>
        public static List<GoodCost> GetCartUpgradeCost()
        {
            return new List<GoodCost>
            {
                EconomyHelper.TradePacks(ModConfig.CampCartUpgradeTradePacks.Value),
                EconomyHelper.WildfireEssence(ModConfig.CampCartUpgradeWildfireEssence.Value)
            };
        }

        /// <summary>
        /// Returns early when the feature is off, the game is paused (timeScale zero), a required
        /// service is missing, or the player is in building-moving mode. Because of that last
        /// check, an automatic move never runs while a manual move is in progress.
        /// </summary>
        public static void Tick()
        {
            if (!ModConfig.EnableCampAutoMove.Value) return;
            if (Time.timeScale <= 0f) return; // Disable auto-scouting when game is paused

            var buildingsService = Svc.Buildings;
            if (buildingsService == null || Svc.Map == null || Svc.Construction == null) return;

            if (Svc.Mode?.BuildingMovingMode != null && Svc.Mode.BuildingMovingMode.Value) return;

            // One timestamp is shared by every building evaluated in this call, and it is also
            // what ExecuteSafeRelocation stores.
            float now = Time.unscaledTime;

            // 1. Evaluate Woodcutter Camps
            if (buildingsService.Camps != null)
            {
                foreach (var camp in buildingsService.Camps.Values)
                {
                    if (!CanConsiderAutoMove(camp, now)) continue;
                    TryEvaluateWoodcutterCamp(camp, now, manualForce: false);
                }
            }

            // 2. Evaluate Gatherer Huts
            if (buildingsService.GathererHuts != null)
            {
                foreach (var hut in buildingsService.GathererHuts.Values)
                {
                    if (!CanConsiderAutoMove(hut, now)) continue;
                    TryEvaluateGathererHut(hut, now, manualForce: false);
                }
            }
        }

        /// <summary>
        /// The building must be finished, awake, not lifted, unlocked, not paused, staffed by at
        /// least one worker, outside its cooldown, and have every worker idle. Requiring idle
        /// workers means a camp that is still busy harvesting is never moved automatically.
        /// </summary>
        private static bool CanConsiderAutoMove(ProductionBuilding building, float now)
        {
            if (building == null || !building.IsFinished() || building.BuildingState == null) return false;
            if (building.BuildingState.isSleeping || building.BuildingState.lifted) return false;
            if (!IsUnlocked(building) || IsPaused(building)) return false;
            if (building.CountWorkers() <= 0) return false;

            // Cooldown check
            if (LastMoveUnscaledTime.TryGetValue(building.Id, out float last) && (now - last) < MoveCooldownSeconds)
                return false;

            // Only proceed if all workers are idling
            if (!building.AllWorkersIdling()) return false;

            return true;
        }

        #region Woodcutter Camp Automation

        /// <summary>
        /// Returns true only when the camp was actually moved. It counts valid trees that
        /// Resources.InDistance accepts and finds the closest of them by center distance. Without
        /// manualForce, it moves only when no tree is in range or the closest one lies beyond
        /// maxDistance times the fringe ratio. For example, with maxDistance 10 and ratio 0.7, a
        /// closest tree at 8 triggers a move but one at 6 does not.
        /// </summary>
        public static bool TryEvaluateWoodcutterCamp(Camp camp, float now, bool manualForce)
        {
            // These readiness checks are repeated here because the manual button calls this method
            // without going through CanConsiderAutoMove.
            if (camp?.model == null || camp.state == null || !camp.IsFinished() || camp.BuildingState.lifted) return false;
            if (Svc.Resources?.AvailableResources == null) return false;

            var trees = CollectValidTreesForCamp(camp);
            if (trees.Count == 0) return false;

            float maxDist = camp.model.maxDistance;
            // A building's center is its field plus half its size. Tree centers below add 0.5
            // because each tree occupies a single tile.
            Vector2 origin = GetBuildingCenter2D(camp.Field, camp.Size);

            int inRangeCount = 0;
            float closestDistInRange = float.MaxValue;

            foreach (var tree in trees)
            {
                if (Svc.Resources.InDistance(camp, tree))
                {
                    inRangeCount++;
                    Vector2 treePos = new Vector2(tree.Field.x + 0.5f, tree.Field.y + 0.5f);
                    float dist = Vector2.Distance(origin, treePos);
                    if (dist < closestDistInRange) closestDistInRange = dist;
                }
            }

            bool hasNoneInRange = (inRangeCount == 0);
            bool isFringeTrigger = (inRangeCount > 0 && closestDistInRange > maxDist * ModConfig.WoodcutterFringeRelocateRatio.Value);

            if (!manualForce && !hasNoneInRange && !isFringeTrigger)
                return false;

            // Every valid tree becomes a target, whether in range or not, so candidate fields are
            // scored against the whole set. The current in-range count and closest distance are
            // passed on, so a candidate must beat the current position while trees remain in
            // range.
            var targetCenters = new List<Vector2>(trees.Count);
            foreach (var tree in trees)
            {
                targetCenters.Add(new Vector2(tree.Field.x + 0.5f, tree.Field.y + 0.5f));
            }

            if (TryFindBestRelocationField(camp, targetCenters, maxDist, inRangeCount, closestDistInRange, out Vector2Int bestField))
            {
                ExecuteSafeRelocation(camp, bestField, now);
                return true;
            }
            return false;
        }

        #endregion

        #region Gatherer Hut Automation

        /// <summary>
        /// The gatherer variant has no fringe rule. Without manualForce it leaves the hut alone as
        /// soon as any single valid deposit is in range. Passing zero and float.MaxValue as the
        /// current stats turns off the must-beat-current filter in TryFindBestRelocationField.
        /// </summary>
        public static bool TryEvaluateGathererHut(GathererHut hut, float now, bool manualForce)
        {
            if (hut?.model == null || hut.state == null || !hut.IsFinished() || hut.BuildingState.lifted) return false;
            if (Svc.Deposits?.AvailableDeposits == null) return false;

            var deposits = CollectValidDepositsForHut(hut);
            if (deposits.Count == 0) return false;

            if (!manualForce)
            {
                foreach (var dep in deposits)
                {
                    if (Svc.Deposits.InDistance(hut, dep)) return false;
                }
            }

            var targetCenters = new List<Vector2>(deposits.Count);
            foreach (var dep in deposits)
            {
                // Deposits can cover more than one tile, so the target is the center of the
                // deposit's own footprint.
                targetCenters.Add(new Vector2(dep.Field.x + (dep.Size.x * 0.5f), dep.Field.y + (dep.Size.y * 0.5f)));
            }

            float maxDist = hut.model.maxDistance;
            if (TryFindBestRelocationField(hut, targetCenters, maxDist, 0, float.MaxValue, out Vector2Int bestField))
            {
                ExecuteSafeRelocation(hut, bestField, now);
                return true;
            }
            return false;
        }

        #endregion

        #region Resource Scanning

        /// <summary>
        /// Collects trees whose good matches any active recipe's produced good, filtered by the
        /// camp's glade mode. The HashSet drops trees that appear under more than one recipe.
        /// </summary>
        private static List<NaturalResource> CollectValidTreesForCamp(Camp camp)
        {
            var trees = new List<NaturalResource>();
            var campMode = camp.state.mode;
            // These three flags come from the camp mode and are applied per tree below: marked
            // trees only, glade-edge trees only, or no glade-edge trees.
            bool gladeMarkedOnly = (campMode == CampMode.GladeMarkedOnly || campMode == CampMode.GladeMarkedAndEdges);
            bool gladeEdgesOnly = (campMode == CampMode.GladeEdgesOnly || campMode == CampMode.GladeMarkedAndEdges);
            // GladeMarkedAndEdges sets both the marked and edge flags, so such a camp keeps only
            // trees that are both marked and on a glade edge.
            bool skipGladeEdges = (campMode == CampMode.OutsideGladeOnly);

            var seen = new HashSet<NaturalResource>();
            if (camp.state.recipes != null)
            {
                for (int i = 0; i < camp.state.recipes.Count; i++)
                {
                    var rState = camp.state.recipes[i];
                    if (rState == null || !rState.active) continue;

                    var rModel = camp.GetRecipeModel(rState);
                    var good = rModel?.refGood;
                    if (good == null || string.IsNullOrEmpty(good.Name)) continue;

                    // Available resources are keyed by the good's Name. Goods with no entry are
                    // skipped.
                    if (!Svc.Resources.AvailableResources.TryGetValue(good.Name, out var resourceList) || resourceList == null)
                        continue;

                    for (int r = 0; r < resourceList.Count; r++)
                    {
                        var nr = resourceList[r];
                        if (nr == null || nr.State == null) continue;

                        if (!nr.CanBeGathered()) continue;
                        if (!nr.State.isAvailable) continue;

                        if (gladeMarkedOnly && !nr.IsMarked()) continue;
                        if (gladeEdgesOnly && !nr.State.isGladeEdge) continue;
                        if (skipGladeEdges && nr.State.isGladeEdge) continue;

                        if (seen.Add(nr))
                        {
                            trees.Add(nr);
                        }
                    }
                }
            }
            return trees;
        }

        /// <summary>
        /// Unlike trees, deposits are not looked up by good. Every available deposit list is
        /// scanned, and a deposit is kept when CanBeGathered accepts it for at least one active
        /// recipe model. Inactive, unavailable and exhausted deposits (chargesLeft zero or less)
        /// are excluded, and duplicates are removed by the deposit state's id.
        /// </summary>
        private static List<ResourceDeposit> CollectValidDepositsForHut(GathererHut hut)
        {
            var deposits = new List<ResourceDeposit>();
            if (hut.state.recipes == null) return deposits;

            var recipeModels = new List<GathererHutRecipeModel>();
            for (int i = 0; i < hut.state.recipes.Count; i++)
            {
                var recipeState = hut.state.recipes[i];
                if (recipeState == null || !recipeState.active) continue;
                var recipeModel = hut.GetRecipeModel(recipeState);
                if (recipeModel != null) recipeModels.Add(recipeModel);
            }

            // With no active recipe, no deposit can match, so the scan over all deposits is
            // skipped.
            if (recipeModels.Count == 0) return deposits;

            var seen = new HashSet<int>();
            foreach (var kvp in Svc.Deposits.AvailableDeposits)
            {
                var depositList = kvp.Value;
                if (depositList == null) continue;

                for (int i = 0; i < depositList.Count; i++)
                {
                    var dep = depositList[i];
                    if (dep == null || dep.State == null || !dep.IsActive()) continue;
                    if (dep.State.chargesLeft <= 0 || !dep.State.isAvailable) continue;

                    bool matchesAnyRecipe = false;
                    for (int r = 0; r < recipeModels.Count; r++)
                    {
                        if (dep.CanBeGathered(recipeModels[r]))
                        {
                            matchesAnyRecipe = true;
                            break;
                        }
                    }

                    if (matchesAnyRecipe && seen.Add(dep.State.id))
                    {
                        deposits.Add(dep);
                    }
                }
            }
            return deposits;
        }

        #endregion

        #region Decision & Score Evaluation (AABB Mask + Storage AABB Anchoring + Walkable Connectivity)

        /// <summary>
        /// Returns true with bestField set to the highest-scoring valid candidate. When no
        /// candidate qualifies, it returns false and bestField stays at the building's current
        /// field. Targets are sorted by distance to the nearest finished storage, and only the
        /// first ones seed the search, but every target still counts toward each candidate's score.
        /// </summary>
        private static bool TryFindBestRelocationField(ProductionBuilding building, List<Vector2> targetCenters, float maxDistance, int currentInRangeCount, float currentClosestDist, out Vector2Int bestField)
        {
            bestField = building.Field;

            Vector2 currentOriginCenter = GetBuildingCenter2D(building.Field, building.Size);

            // 1. Gather dynamic storage centers to prevent transport orphaning
            var storageCenters = new List<Vector2>();
            if (Svc.Buildings.Storages != null)
            {
                foreach (var storage in Svc.Buildings.Storages.Values)
                {
                    if (storage != null && storage.IsFinished())
                    {
                        storageCenters.Add(GetBuildingCenter2D(storage.Field, storage.Size));
                    }
                }
            }

            // 2. Fetch the walkability connectivity component ID around the main warehouse
            uint? refWalkableArea = GetMainWarehouseWalkableArea(building);

            // Sort target resource tiles by their distance to the nearest storage to evaluate priority clusters first
            targetCenters.Sort((a, b) => GetMinDist(a, storageCenters, currentOriginCenter).CompareTo(GetMinDist(b, storageCenters, currentOriginCenter)));

            // At most 45 targets seed the search, and each seed scans a square of (2 * pad + 1)
            // squared fields around its rounded center.
            int tilesToScan = Mathf.Min(targetCenters.Count, 45);
            // The padding is 60% of maxDistance, floored and clamped to 3..8. For example,
            // maxDistance 10 gives 6, a 13x13 square of 169 fields per seed, while maxDistance 20
            // is capped at 8.
            int pad = Mathf.Clamp(Mathf.FloorToInt(maxDistance * 0.6f), 3, 8);
            // A target counts for a candidate when its center lies within maxDistance minus half a
            // tile, but never less than 2; maxDistance 10 gives 9.5. This uses plain center
            // distance, not the Resources.InDistance test applied to the current position.
            float allowedOverhang = Mathf.Max(2.0f, maxDistance - 0.5f);

            // Seed squares overlap, so this set keeps any field from being validated or scored
            // twice.
            var evaluated = new HashSet<Vector2Int>();
            float bestScore = float.NegativeInfinity;
            bool foundValid = false;

            for (int i = 0; i < tilesToScan; i++)
            {
                Vector2 targetCenter = targetCenters[i];
                int baseX = Mathf.RoundToInt(targetCenter.x);
                int baseY = Mathf.RoundToInt(targetCenter.y);

                for (int dx = -pad; dx <= pad; dx++)
                {
                    for (int dy = -pad; dy <= pad; dy++)
                    {
                        var candidate = new Vector2Int(baseX + dx, baseY + dy);
                        // The current field is never a candidate.
                        if (candidate == building.Field) continue;
                        if (!evaluated.Add(candidate)) continue;

                        if (!IsValidCampPlacement(building, candidate, refWalkableArea)) continue;

                        Vector2 candidateCenter = GetBuildingCenter2D(candidate, building.Size);

                        int candidateCount = 0;
                        float candidateClosestDist = float.MaxValue;

                        for (int t = 0; t < targetCenters.Count; t++)
                        {
                            float d = Vector2.Distance(candidateCenter, targetCenters[t]);
                            if (d <= allowedOverhang)
                            {
                                candidateCount++;
                                if (d < candidateClosestDist) candidateClosestDist = d;
                            }
                        }

                        if (candidateCount == 0) continue;

                        // While trees are still in range, a candidate must bring the nearest
                        // target at least 1.5 tiles closer. For example, a current closest
                        // distance of 8 requires a candidate closest distance under 6.5.
                        if (currentInRangeCount > 0)
                        {
                            if (candidateClosestDist >= currentClosestDist - 1.5f) continue;
                        }

                        // Evaluate Storage Anchoring + Road Gravity
                        float storageDist = GetMinDist(candidateCenter, storageCenters, currentOriginCenter);
                        float distFromCurrent = Vector2.Distance(currentOriginCenter, candidateCenter);

                        // The score rewards the target count (capped at 14, worth 10 each) and
                        // penalizes the closest target distance, the nearest storage distance and
                        // the travel from the current spot. For example, 10 targets, closest 2,
                        // storage 20 and move 15 give 100 - 9 - 27 - 3.75 = 60.25.
                        float score = (Mathf.Min(candidateCount, 14) * 10.0f)
                                      - (candidateClosestDist * 4.5f)
                                      - (storageDist * 1.35f)
                                      - (distFromCurrent * 0.25f);

                        if (score > bestScore)
                        {
                            bestScore = score;
                            bestField = candidate;
                            foundValid = true;
                        }
                    }
                }
            }

            return foundValid;
        }

        /// <summary>
        /// The whole footprint must lie on the map and the candidate must pass IsNotOnGlade and
        /// CanPlaceOnGrid with the building's current rotation and mirroring. When a reference
        /// walkable area is known, at least one tile in the ring around the footprint must belong
        /// to that area. When it is null, the connectivity test is skipped.
        /// </summary>
        private static bool IsValidCampPlacement(ProductionBuilding building, Vector2Int candidate, uint? refWalkableArea)
        {
            var size = building.Size;

            for (int ox = 0; ox < size.x; ox++)
            {
                for (int oy = 0; oy < size.y; oy++)
                {
                    if (!Svc.Map.InBounds(candidate.x + ox, candidate.y + oy)) return false;
                }
            }

            if (!Svc.Construction.IsNotOnGlade(candidate, size)) return false;

            if (!Svc.Map.CanPlaceOnGrid(building, candidate, building.Rotation, building.IsMirrored, CampPlacementCheck)) return false;

            if (refWalkableArea.HasValue)
            {
                if (!HasConnectedPerimeterTile(candidate, size, refWalkableArea.Value)) return false;
            }

            return true;
        }

        #endregion

        #region Navigation Connectivity Reflection (ILRepack Safe via Reflection Cache)

        /// <summary>
        /// These fields cache the roads service's node lookup and the node's properties, resolved
        /// by name at run time. If any of them is left null, TryGetTileArea always fails and
        /// connectivity filtering turns off.
        /// </summary>
        private static System.Reflection.MethodInfo _roadsGetNodeMethod;
        private static System.Reflection.PropertyInfo _nodeWalkableProp;
        private static System.Reflection.PropertyInfo _nodeAreaProp;
        private static bool _navReflectionInitialized = false;

        /// <summary>
        /// Resolution is attempted once per process, even if it fails, because the flag is set
        /// before the attempt. A failure is logged as a warning.
        /// </summary>
        private static void EnsureNavReflection()
        {
            if (_navReflectionInitialized) return;
            _navReflectionInitialized = true;

            try
            {
                _roadsGetNodeMethod = AccessTools.Method(typeof(RoadsService), "GetNode", new Type[] { typeof(int), typeof(int) });
                if (_roadsGetNodeMethod != null)
                {
                    var nodeType = _roadsGetNodeMethod.ReturnType;
                    _nodeWalkableProp = AccessTools.Property(nodeType, "Walkable");
                    _nodeAreaProp = AccessTools.Property(nodeType, "Area");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Navigation connectivity reflection unavailable: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the node at a tile through the cached reflection members. It succeeds only for a
        /// walkable node with a nonzero area. Out-of-bounds tiles, missing services, a null node
        /// and any exception all yield false.
        /// </summary>
        private static bool TryGetTileArea(int x, int y, out uint area)
        {
            area = 0;
            if (_roadsGetNodeMethod == null || _nodeWalkableProp == null || _nodeAreaProp == null) return false;

            var roadsService = Svc.Roads;
            if (roadsService == null) return false;

            var map = Svc.Map;
            if (map == null || !map.InBounds(x, y)) return false;

            try
            {
                object node = _roadsGetNodeMethod.Invoke(roadsService, new object[] { x, y });
                if (node == null) return false;

                bool walkable = (bool)_nodeWalkableProp.GetValue(node, null);
                if (!walkable) return false;

                uint nodeArea = (uint)_nodeAreaProp.GetValue(node, null);
                if (nodeArea == 0) return false;

                area = nodeArea;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the main storage when storages exist and a main one is set, otherwise the given
        /// building. It returns the area of the first ring tile that reports one, scanning x from
        /// -1 and then y. It returns null when reflection or the roads service is unavailable or no
        /// ring tile is walkable, which disables the connectivity filter.
        /// </summary>
        private static uint? GetMainWarehouseWalkableArea(ProductionBuilding fallbackBuilding)
        {
            EnsureNavReflection();
            if (_roadsGetNodeMethod == null) return null;

            if (Svc.Roads == null) return null;

            Building mainObj = (Svc.Buildings?.Storages != null && Svc.Buildings.Storages.Count > 0 && Svc.Storage?.Main != null)
                ? Svc.Storage.Main
                : fallbackBuilding;

            if (mainObj == null) return null;

            var field = mainObj.Field;
            var size = mainObj.Size;

            // The ring is the one-tile border outside the footprint. For a 2x2 building, x and y
            // each run from -1 to 2, giving 16 positions, of which 12 lie on the perimeter.
            for (int x = -1; x <= size.x; x++)
            {
                for (int y = -1; y <= size.y; y++)
                {
                    bool isPerimeter = (x < 0 || x >= size.x || y < 0 || y >= size.y);
                    if (!isPerimeter) continue;

                    if (TryGetTileArea(field.x + x, field.y + y, out uint area))
                    {
                        return area;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the same ring walk as GetMainWarehouseWalkableArea, around the candidate footprint,
        /// and returns true as soon as any ring tile reports targetArea.
        /// </summary>
        private static bool HasConnectedPerimeterTile(Vector2Int candidate, Vector2Int size, uint targetArea)
        {
            for (int x = -1; x <= size.x; x++)
            {
                for (int y = -1; y <= size.y; y++)
                {
                    bool isPerimeter = (x < 0 || x >= size.x || y < 0 || y >= size.y);
                    if (!isPerimeter) continue;

                    if (TryGetTileArea(candidate.x + x, candidate.y + y, out uint area))
                    {
                        if (area == targetArea) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The cooldown timestamp is recorded first. Then each assigned worker's current task is
        /// stopped and the move-started events are raised. RemoveFromGrid runs before SetPosition
        /// and PlaceOnGrid after it, so the grid is cleared at the old field and filled at the new
        /// one. The view is updated, the move-finished events are raised, and news is optionally
        /// posted.
        /// </summary>
        private static void ExecuteSafeRelocation(ProductionBuilding building, Vector2Int targetField, float now)
        {
            LastMoveUnscaledTime[building.Id] = now;

            if (building.Workers != null && Svc.Actors != null)
            {
                for (int i = 0; i < building.Workers.Length; i++)
                {
                    // Worker slots holding an id of zero or less are skipped. An exception while
                    // stopping one worker is swallowed, so the move still goes ahead.
                    int wid = building.Workers[i];
                    if (wid > 0)
                    {
                        try { Svc.Actors.GetActor(wid)?.StopCurrentTask(); } catch { }
                    }
                }
            }

            Svc.Blackboard?.BuildingMoveStartedCopy?.OnNext(building);
            Svc.Blackboard?.BuildingMoveStarted?.OnNext(building);

            Svc.Map.RemoveFromGrid(building);
            var oldPos = building.Position;
            // Field x maps to world X and field y to world Z, and the building keeps its current
            // height.
            building.SetPosition(new Vector3(targetField.x, oldPos.y, targetField.y));
            Svc.Map.PlaceOnGrid(building);

            var view = building.BuildingView;
            if (view != null)
            {
                view.ShowMoved(targetField, building.Size);
            }
            building.BuildingMoved();

            Svc.Blackboard?.BuildingMoveFinishedCopy?.OnNext(building);
            Svc.Blackboard?.BuildingMoveFinished?.OnNext(building);

            if (ModConfig.NotifyOnCampAutoMove.Value && Svc.News != null)
            {
                string title = $"{building.DisplayName} relocated to fresh resources";
                string desc = "Smart Auto-Move repositioned the camp near valid targets while respecting your glade rules.";
                Svc.News.PublishNews(title, desc, ATS_ImperialLogistics.Services.SmartNewsService.Success, building.BuildingModel?.icon);
            }
        }

        #endregion

        #region UI Rendering & Interactive Actions

        /// <summary>
        /// Rebuilds the dock in the panel header from scratch on every call. The dock is hidden
        /// when the feature is off or the building is unfinished. Otherwise its children are
        /// cleared and two rows are added. Each button that changes state saves SettlementModState
        /// and calls this method again, so labels and affordability reflect the new state.
        /// </summary>
        public static void RenderCampDock(BuildingPanel panel, ProductionBuilding building, bool isWoodcutter)
        {
            if (panel == null) return;

            // Explicit completion check to prevent running resources scan on unfinished sites
            if (!ModConfig.EnableCampAutoMove.Value || building == null || !building.IsFinished())
            {
                ImperialUiHelper.HideDock(panel.transform, ImperialUiHelper.DefaultDockName);
                return;
            }

            // We build our controls into the dock attached to the panel header
            var container = ImperialUiHelper.GetOrCreatePanelHeaderDock(panel.transform, ImperialUiHelper.DefaultDockName);

            container.gameObject.SetActive(true);
            ImperialUiHelper.ClearChildren(container);

            var row1 = ImperialUiHelper.CreateRow(container, "AutoMoveRow");

            // A locked building shows only the unlock button, disabled when the cost cannot be
            // afforded. A successful unlock also clears any paused mark, so the camp starts
            // active.
            if (!IsUnlocked(building))
            {
                var costs = GetUnlockCost(isWoodcutter);
                bool canAfford = EconomyHelper.CanAfford(costs);
                string costSummary = EconomyHelper.FormatCostSummary(costs);

                string btnLabel = $"<b>Unlock Smart Auto-Move</b>  [{costSummary}]";
                ImperialUiHelper.CreateStyledButton(row1, "BtnUnlockAutoMove", btnLabel, canAfford, () =>
                {
                    bool success = EconomyHelper.TrySpend(building.ModelName, building.Id, costs);
                    if (success)
                    {
                        var state = SettlementModState.Current;
                        state.AutoMoveUnlockedCamps.Add(building.Id);
                        state.AutoMovePausedCamps.Remove(building.Id);
                        SettlementModState.Save();
                        Svc.PlayClickSuccess();
                        RenderCampDock(panel, building, isWoodcutter);
                    }
                    else
                    {
                        Svc.PlayClickFail();
                        RenderCampDock(panel, building, isWoodcutter);
                    }
                }, 250f, 24f, 12);
            }
            else
            {
                // Row 1: Toggle Auto-Move & "Scout & Move Now"
                bool isPaused = IsPaused(building);
                string toggleLabel = isPaused ? "<color=#FFD966><b>Auto-Move: PAUSED</b></color> (Resume)" : "<color=#A8E6A1><b>Auto-Move: ACTIVE</b></color> (Pause)";
                ImperialUiHelper.CreateStyledButton(row1, "BtnToggleAutoMove", toggleLabel, true, () =>
                {
                    var state = SettlementModState.Current;
                    if (IsPaused(building)) state.AutoMovePausedCamps.Remove(building.Id);
                    else state.AutoMovePausedCamps.Add(building.Id);
                    SettlementModState.Save();
                    Svc.PlayClickSuccess();
                    RenderCampDock(panel, building, isWoodcutter);
                }, 185f, 24f, 12);

                // Manual scouting skips the cooldown, worker and trigger checks but keeps the
                // readiness checks. It still applies the improvement rule while trees are in
                // range, and a successful move sets the cooldown timestamp.
                ImperialUiHelper.CreateStyledButton(row1, "BtnMoveNow", "<b>Scout & Move Now</b>", true, () =>
                {
                    if (building == null || !building.IsFinished() || building.BuildingState == null || building.BuildingState.lifted || building.BuildingState.isSleeping)
                    {
                        Svc.PlayClickFail(); return;
                    }

                    bool wasMoved = false;
                    if (isWoodcutter)
                    {
                        // The isWoodcutter flag chooses the evaluator. If the building is not of
                        // the matching type, wasMoved stays false and the fail sound plays.
                        if (building is Camp camp) wasMoved = TryEvaluateWoodcutterCamp(camp, Time.unscaledTime, manualForce: true);
                    }
                    else
                    {
                        if (building is GathererHut hut) wasMoved = TryEvaluateGathererHut(hut, Time.unscaledTime, manualForce: true);
                    }

                    if (wasMoved) Svc.PlayClickSuccess();
                    else Svc.PlayClickFail();
                }, 130f, 24f, 12);
            }

            // Row 2: Outpost Carts
            var row2 = ImperialUiHelper.CreateRow(container, "CartRow");
            // The cart upgrade is offered whether or not auto-move has been unlocked.
            if (!HasCartUpgrade(building))
            {
                var cartCosts = GetCartUpgradeCost();
                bool canAfford = EconomyHelper.CanAfford(cartCosts);
                string costSummary = EconomyHelper.FormatCostSummary(cartCosts);

                string btnLabel = $"<b>Outpost Carts (+5 Carry, +20% Speed)</b>  [{costSummary}]";
                ImperialUiHelper.CreateStyledButton(row2, "BtnUpgradeCarts", btnLabel, canAfford, () =>
                {
                    bool success = EconomyHelper.TrySpend(building.ModelName, building.Id, cartCosts);
                    if (success)
                    {
                        var state = SettlementModState.Current;
                        state.CartUpgradedCamps.Add(building.Id);
                        // The +5 capacity and +0.2 rate bonus are added to the building's
                        // upgradable state once, at purchase. The saved set only records that the
                        // upgrade was bought.
                        if (building.UpgradableState != null)
                        {
                            building.UpgradableState.workersExtraCapacity += 5;
                            building.UpgradableState.productionRateBonus += 0.2f;
                        }
                        SettlementModState.Save();
                        Svc.PlayClickSuccess();
                        RenderCampDock(panel, building, isWoodcutter);
                    }
                    else
                    {
                        Svc.PlayClickFail();
                        RenderCampDock(panel, building, isWoodcutter);
                    }
                }, 270f, 23f, 11);
            }
            else
            {
                ImperialUiHelper.CreateStyledButton(row2, "BtnCartsOwned", "<color=#FFD966>[Active] Outpost Carts (+5 Carry, +20% Speed)</color>", false, null, 250f, 22f, 11);
            }

            // Refresh the dock layout, re-rendering when the layout asks for it
            ImperialUiHelper.RefreshDockLayout(container, () => RenderCampDock(panel, building, isWoodcutter));
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Returns the center of a footprint in tile units. For example, field (4,6) with size
        /// (2,2) gives (5,7).
        /// </summary>
        private static Vector2 GetBuildingCenter2D(Vector2Int field, Vector2Int size)
        {
            return new Vector2(field.x + (size.x * 0.5f), field.y + (size.y * 0.5f));
        }

        /// <summary>
        /// Returns the nearest distance from the point to any candidate, or the distance to
        /// fallback when the list is empty. TryFindBestRelocationField passes the current center as
        /// fallback, so with no finished storages, distances are measured from the building itself.
        /// </summary>
        private static float GetMinDist(Vector2 point, List<Vector2> candidates, Vector2 fallback)
        {
            if (candidates == null || candidates.Count == 0) return Vector2.Distance(point, fallback);
            float minimum = float.MaxValue;
            for (int i = 0; i < candidates.Count; i++)
            {
                float d = Vector2.Distance(point, candidates[i]);
                if (d < minimum) minimum = d;
            }
            return minimum;
        }

        #endregion
    }
}
