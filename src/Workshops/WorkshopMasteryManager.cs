/*
 * Adds star grades to workshop recipes and sells recipe upgrades and one extra recipe per workshop
 * through buttons on the workshop panel. RegisterUpgradedRecipesOnInit runs once and registers
 * graded clones of the configured recipes. It fills three static maps: each recipe's next-grade
 * clone, each clone's base recipe name, and a 1* recipe for each produced good. The dock built by
 * RenderMasteryDock reads these maps to label its buttons. Its button callbacks spend goods
 * through EconomyHelper, change the workshop's recipe state, save SettlementModState and redraw
 * the panel. Registration must run before the lookups, because the maps stay empty until it does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ATS_API.Helpers;
using ATS_API.Recipes;
using ATS_ImperialLogistics.Helpers;
using ATS_ImperialLogistics.Persistence;
using ATS_ImperialLogistics.UI;
using Eremite;
using Eremite.Buildings;
using Eremite.Buildings.UI;
using Eremite.Model;
using UnityEngine;

namespace ATS_ImperialLogistics.Workshops
{
    /// <summary>
    /// Star progression for workshop recipes: registers stepped grade clones up to 3*,
    /// upgrades single recipes one grade at a time and unlocks one curated bonus recipe per workshop.
    /// </summary>
    public static class WorkshopMasteryManager
    {
        /// <summary>
        /// Maps a recipe's Name to the clone one grade above it, which forms a chain such as base
        /// 1* to _ImpG2 to _ImpG3. A missing key means there is no further upgrade.
        /// </summary>
        private static readonly Dictionary<string, WorkshopRecipeModel> NextGradeLookup = new Dictionary<string, WorkshopRecipeModel>(StringComparer.Ordinal);
        /// <summary>
        /// Maps every clone's Name, including the downscaled 1* clones and their chains, to the
        /// Name of the configured recipe it was derived from.
        /// </summary>
        private static readonly Dictionary<string, string> CloneToVanillaRecipeName = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a produced good's name to one 1* recipe for it. Every writer checks ContainsKey
        /// first, so the first recipe recorded for a good keeps the slot.
        /// </summary>
        private static readonly Dictionary<string, WorkshopRecipeModel> OneStarByGood = new Dictionary<string, WorkshopRecipeModel>(StringComparer.Ordinal);

        /// <summary>
        /// Workshop name to its preferred bonus good; it stays null until BuildCuratedTable runs,
        /// either from registration or lazily from GetCuratedBonusRecipe.
        /// </summary>
        private static Dictionary<string, string> _curatedFourthGoodByWorkshop;
        private static HashSet<string> _starterWorkshops;
        private static HashSet<string> _excludedWorkshops;
        /// <summary>
        /// Once set, later calls to RegisterUpgradedRecipesOnInit return at once, so no clone is
        /// registered twice.
        /// </summary>
        private static bool _registered;

        public static void RegisterUpgradedRecipesOnInit()
        {
            // The flag is not set when the recipe list is missing, so a later call can still do
            // the registration.
            if (_registered || Svc.Cfg?.workshopsRecipes == null) return;
            _registered = true;

            BuildCuratedTable();

            var grade0 = Grade.Zero.ToModel();
            var grade1 = Grade.One.ToModel();
            var grade2 = Grade.Two.ToModel();
            var grade3 = Grade.Three.ToModel();

            var gradeByLevel = new Dictionary<int, RecipeGradeModel>
            {
                { 0, grade0 }, { 1, grade1 }, { 2, grade2 }, { 3, grade3 }
            };

            // Drops null entries, recipes without a produced good, names containing "_ImpG" and
            // names containing "todelete" in any letter case. The same list drives all three
            // passes below.
            var baseRecipes = Svc.Cfg.workshopsRecipes
                .Where(r => r != null && r.producedGood?.good != null && !r.Name.Contains("_ImpG") && r.Name.IndexOf("todelete", StringComparison.OrdinalIgnoreCase) < 0)
                .ToList();

            // The first pass seeds OneStarByGood only from configured recipes whose grade is 1 (a
            // null grade counts as 1), before any clone exists, so a native 1* recipe always wins
            // over a generated one.
            foreach (var r in baseRecipes)
            {
                int baseLevel = r.grade != null ? r.grade.level : 1;
                string producedGood = r.GetProducedGood();
                if (baseLevel == 1 && !string.IsNullOrEmpty(producedGood) && !OneStarByGood.ContainsKey(producedGood))
                    OneStarByGood[producedGood] = r;
            }

            int registeredCount = 0;
            foreach (var baseRecipe in baseRecipes)
            {
                // Clamping makes a 3* recipe produce no clones and a 0* recipe produce three (1*,
                // 2*, 3*). For example, a 1* base gets exactly two clones, _ImpG2 and _ImpG3.
                int baseLevel = baseRecipe.grade != null ? Mathf.Clamp(baseRecipe.grade.level, 0, 3) : 1;
                var currentRecipe = baseRecipe;

                // Each clone is built from the previous clone, not from the base, so the scaling
                // compounds. For example, 60s becomes round(49.2)=49 at 2* and round(40.18)=40 at
                // 3*.
                for (int targetLevel = baseLevel + 1; targetLevel <= 3; targetLevel++)
                {
                    // The id comes from the base name at every step, so "Foo [Bar]" yields
                    // "Foo_Bar_ImpG2" and "Foo_Bar_ImpG3", not nested suffixes.
                    string cloneId = $"{SanitizeName(baseRecipe.Name)}_ImpG{targetLevel}";
                    string yamlName = Plugin.PluginGuid + "_" + cloneId;

                    // The PluginGuid-prefixed yamlName becomes the clone's object name, while
                    // cloneId is the key handed to RecipeManager.
                    var gradedClone = CreateSteppedGradeClone(currentRecipe, targetLevel, gradeByLevel[targetLevel], yamlName);
                    RecipeManager.AddRecipe(Plugin.PluginGuid, cloneId, gradedClone);

                    // The map is keyed by the recipe this step started from, so the base points at
                    // its first clone and each clone at the next one.
                    NextGradeLookup[currentRecipe.Name] = gradedClone;
                    CloneToVanillaRecipeName[gradedClone.Name] = baseRecipe.Name;

                    string cloneGood = gradedClone.GetProducedGood();
                    // Only a 0* base produces a level-1 clone. That clone claims the good only
                    // when no native 1* recipe did in the first pass.
                    if (targetLevel == 1 && !string.IsNullOrEmpty(cloneGood) && !OneStarByGood.ContainsKey(cloneGood))
                        OneStarByGood[cloneGood] = gradedClone;

                    currentRecipe = gradedClone;
                    registeredCount++;
                }
            }

            // The third pass covers goods still lacking any 1* recipe, which means goods made only
            // by 2* or 3* recipes. Each such good gets a downscaled 1* clone with its own 2* and
            // 3* chain. This chain is separate from the one the second pass already built from the
            // same recipe.
            foreach (var highStarVanilla in baseRecipes)
            {
                string producedGood = highStarVanilla.GetProducedGood();
                if (!string.IsNullOrEmpty(producedGood) && !OneStarByGood.ContainsKey(producedGood))
                {
                    string baseCloneId = SanitizeName(highStarVanilla.Name) + "_ImpBaseG1";
                    string baseYamlName = Plugin.PluginGuid + "_" + baseCloneId;

                    var downscaledBase = CreateDownscaledOneStarClone(highStarVanilla, grade1, baseYamlName);
                    RecipeManager.AddRecipe(Plugin.PluginGuid, baseCloneId, downscaledBase);

                    // Claiming the good here means any later high-star recipe for the same good
                    // fails the ContainsKey check, so each good gets at most one downscaled chain.
                    OneStarByGood[producedGood] = downscaledBase;
                    CloneToVanillaRecipeName[downscaledBase.Name] = highStarVanilla.Name;

                    string cloneG2Id = baseCloneId + "_ImpG2";
                    // Both stepped clones start from the downscaled base, so their times and
                    // inputs scale down from the inflated 1* values.
                    var g2Clone = CreateSteppedGradeClone(downscaledBase, 2, grade2, Plugin.PluginGuid + "_" + cloneG2Id);
                    RecipeManager.AddRecipe(Plugin.PluginGuid, cloneG2Id, g2Clone);
                    NextGradeLookup[downscaledBase.Name] = g2Clone;
                    CloneToVanillaRecipeName[g2Clone.Name] = highStarVanilla.Name;

                    string cloneG3Id = baseCloneId + "_ImpG3";
                    var g3Clone = CreateSteppedGradeClone(g2Clone, 3, grade3, Plugin.PluginGuid + "_" + cloneG3Id);
                    RecipeManager.AddRecipe(Plugin.PluginGuid, cloneG3Id, g3Clone);
                    NextGradeLookup[g2Clone.Name] = g3Clone;
                    CloneToVanillaRecipeName[g3Clone.Name] = highStarVanilla.Name;

                    registeredCount += 3;
                }
            }

            // SyncRecipes is called once, after every AddRecipe call has been queued.
            RecipeManager.SyncRecipes();
            Plugin.Log.LogInfo($"WorkshopMasteryManager registered {registeredCount} stepped star-upgrade recipes.");
        }

        /// <summary>
        /// Resolves clone models back to base vanilla models for graceful pass-through.
        /// </summary>
        public static bool TryGetBaseVanillaRecipeName(string cloneModelName, out string vanillaName)
        {
            // The out value is null on every false return. TryGetValue also resets it to null when
            // the exact lookup fails.
            vanillaName = null;
            if (string.IsNullOrEmpty(cloneModelName)) return false;

            // Exact match first: this covers every name recorded during registration.
            if (CloneToVanillaRecipeName.TryGetValue(cloneModelName, out vanillaName))
                return true;

            // Fallback suffix match for clone name variations
            if (cloneModelName.IndexOf("_Imp", StringComparison.Ordinal) > 0)
            {
                // The fallback drops everything up to and including the first underscore and
                // accepts any key ending with the rest. For example, "X_Foo_ImpG2" becomes
                // "Foo_ImpG2", which matches "guid_Foo_ImpG2". The first matching entry found
                // wins.
                foreach (var kvp in CloneToVanillaRecipeName)
                {
                    if (kvp.Key.EndsWith(cloneModelName.Substring(cloneModelName.IndexOf('_') + 1), StringComparison.Ordinal))
                    {
                        vanillaName = kvp.Value;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Records the clone-to-vanilla mapping for every recipe currently set in a workshop.
        /// </summary>
        public static void SyncRecipeMapToState()
        {
            // Builds the persisted clone-to-base map from the recipes workshops actually hold.
            // Names that don't resolve through TryGetBaseVanillaRecipeName are skipped.
            if (Svc.Buildings?.Workshops == null) return;
            var map = SettlementModState.Current.CloneToVanillaRecipeMap;
            bool changed = false;

            foreach (var ws in Svc.Buildings.Workshops.Values)
            {
                if (ws?.state?.recipes == null) continue;
                foreach (var state in ws.state.recipes)
                {
                    if (state == null) continue;
                    if (TryGetBaseVanillaRecipeName(state.model, out string vanillaName))
                    {
                        // An entry is written only when it is new or its value differs, and that
                        // is what marks the state as changed.
                        if (!map.TryGetValue(state.model, out string existingVal) || !string.Equals(existingVal, vanillaName, StringComparison.Ordinal))
                        {
                            map[state.model] = vanillaName;
                            changed = true;
                        }
                    }
                }
            }

            // Saves only when at least one entry changed, so a sync with nothing new causes no
            // write.
            if (changed)
                SettlementModState.Save();
        }

        private static string SanitizeName(string raw)
        {
            // Null or empty input falls back to "Recipe". Otherwise spaces become underscores and
            // square brackets are removed.
            if (string.IsNullOrEmpty(raw)) return "Recipe";
            return raw.Replace(" ", "_").Replace("[", "").Replace("]", "");
        }

        /// <summary>
        /// Clones a recipe and steps input/output values up to the target grade (1 level step).
        /// </summary>
        private static WorkshopRecipeModel CreateSteppedGradeClone(WorkshopRecipeModel source, int targetLevel, RecipeGradeModel targetGrade, string cloneName)
        {
            // Instantiate makes a separate copy of the model asset. The fields set below then
            // change only the copy.
            var clone = UnityEngine.Object.Instantiate(source);
            clone.name = cloneName;
            // HideAndDontSave keeps the runtime clone out of the hierarchy and out of scene saves,
            // and stops Unity from unloading it as an unused asset.
            clone.hideFlags = HideFlags.HideAndDontSave;
            clone.grade = targetGrade;
            
            // Production time drops by 18%, floored at 4 seconds
            clone.productionTime = Mathf.Max(4f, Mathf.Round(source.productionTime * 0.82f));

            int totalSrcCost = 0;
            int totalDestCost = 0;

            if (source.requiredGoods != null)
            {
                // The arrays are rebuilt rather than edited in place, so the amounts of the source
                // recipe, which may be another clone, stay untouched.
                var scaledRequired = new GoodsSet[source.requiredGoods.Length];
                for (int i = 0; i < source.requiredGoods.Length; i++)
                {
                    var gs = source.requiredGoods[i];
                    var newGs = new GoodsSet();
                    if (gs?.goods != null)
                    {
                        newGs.goods = new GoodRef[gs.goods.Length];
                        for (int j = 0; j < gs.goods.Length; j++)
                        {
                            var gr = gs.goods[j];
                            // A null entry counts as amount 1 in the totals and becomes an entry
                            // with a null good and amount 1.
                            int srcAmt = gr != null ? gr.amount : 1;
                            totalSrcCost += srcAmt;

                            // Amounts above 1 shrink by 20% rounded down, never below 1: 5 becomes
                            // 4, 3 becomes 2 and 2 becomes 1. Amounts of 1 or less become 1.
                            int scaledAmt = srcAmt > 1 ? Mathf.Max(1, Mathf.FloorToInt(srcAmt * 0.8f)) : 1;
                            totalDestCost += scaledAmt;

                            newGs.goods[j] = new GoodRef
                            {
                                good = gr != null ? gr.good : null,
                                amount = scaledAmt
                            };
                        }
                    }
                    scaledRequired[i] = newGs;
                }
                // When the source has no requiredGoods array, the clone keeps whatever Instantiate
                // copied and both totals stay 0.
                clone.requiredGoods = scaledRequired;
            }

            // A new GoodRef is assigned so that the +1 below changes only the clone's output.
            clone.producedGood = new GoodRef
            {
                good = source.producedGood.good,
                amount = source.producedGood.amount
            };

            // For positive amounts the totals are equal only when every input was 1 and nothing
            // could shrink. Output then grows by one instead: inputs 1 and 1 give totals 2 and 2,
            // so an output of 2 becomes 3. Inputs 3 and 1 give totals 4 and 3, so there is no
            // bonus.
            if (totalSrcCost > 0 && totalDestCost == totalSrcCost)
            {
                clone.producedGood.amount = source.producedGood.amount + 1;
            }

            return clone;
        }

        /// <summary>
        /// Clones a higher-grade recipe as a 1* equivalent with longer production time and larger inputs.
        /// </summary>
        private static WorkshopRecipeModel CreateDownscaledOneStarClone(WorkshopRecipeModel highStarSource, RecipeGradeModel grade1, string cloneName)
        {
            var clone = UnityEngine.Object.Instantiate(highStarSource);
            clone.name = cloneName;
            clone.hideFlags = HideFlags.HideAndDontSave;
            clone.grade = grade1;
            
            // 3* sources slow down by 40% and all others by 20%. For example, a 3* recipe at 30s
            // becomes 42s. No minimum time applies here.
            float scale = highStarSource.grade != null && highStarSource.grade.level >= 3 ? 1.4f : 1.2f;
            clone.productionTime = Mathf.Round(highStarSource.productionTime * scale);
            // The output amount is kept, so the downscaled 1* recipe makes the same quantity but
            // slower and at a higher cost.
            clone.producedGood = new GoodRef { good = highStarSource.producedGood.good, amount = highStarSource.producedGood.amount };

            if (highStarSource.requiredGoods != null)
            {
                var scaledRequired = new GoodsSet[highStarSource.requiredGoods.Length];
                for (int i = 0; i < highStarSource.requiredGoods.Length; i++)
                {
                    var gs = highStarSource.requiredGoods[i];
                    var newGs = new GoodsSet();
                    if (gs?.goods != null)
                    {
                        newGs.goods = new GoodRef[gs.goods.Length];
                        for (int j = 0; j < gs.goods.Length; j++)
                        {
                            var gr = gs.goods[j];
                            newGs.goods[j] = new GoodRef
                            {
                                good = gr != null ? gr.good : null,
                                amount = Mathf.Max(1, Mathf.CeilToInt((gr != null ? gr.amount : 1) * scale))
                            };
                        }
                    }
                    scaledRequired[i] = newGs;
                }
                clone.requiredGoods = scaledRequired;
            }

            return clone;
        }

        private static void BuildCuratedTable()
        {
            // Good names are resolved once and shared by the workshop table below.
            var biscuits       = GoodsTypes.Food_Processed_Biscuits.ToName();
            var barrels        = GoodsTypes.Vessel_Barrels.ToName();
            var pottery        = GoodsTypes.Vessel_Pottery.ToName();
            var waterskins     = GoodsTypes.Vessel_Waterskin.ToName();
            var pickledGoods   = GoodsTypes.Food_Processed_Pickled_Goods.ToName();
            var jerky          = GoodsTypes.Food_Processed_Jerky.ToName();
            var bricks         = GoodsTypes.Mat_Processed_Bricks.ToName();
            var fabric         = GoodsTypes.Mat_Processed_Fabric.ToName();
            var resin          = GoodsTypes.Mat_Raw_Resin.ToName();
            var tools          = GoodsTypes.Tools_Simple_Tools.ToName();
            var packBuilding   = GoodsTypes.Packs_Pack_of_Building_Materials.ToName();
            var packTrade      = GoodsTypes.Packs_Pack_of_Trade_Goods.ToName();
            var packCrops      = GoodsTypes.Packs_Pack_of_Crops.ToName();
            var packProvisions = GoodsTypes.Packs_Pack_of_Provisions.ToName();
            var packLuxury     = GoodsTypes.Packs_Pack_of_Luxury_Goods.ToName();
            var flour          = GoodsTypes.Crafting_Flour.ToName();
            var pie            = GoodsTypes.Food_Processed_Pie.ToName();
            var cosmetics      = GoodsTypes.Needs_Cosmetics.ToName();
            var scrolls        = GoodsTypes.Needs_Scrolls.ToName();
            var incense        = GoodsTypes.Needs_Incense.ToName();
            var ale            = GoodsTypes.Needs_Ale.ToName();
            var trainingGear   = GoodsTypes.Needs_Training_Gear.ToName();

            // Starter workshops get their bonus recipe at the starter pack price and count as
            // eligible even when they are not in the shop.
            _starterWorkshops = new HashSet<string>(StringComparer.Ordinal)
            {
                WorkshopTypes.Crude_Workstation.ToName(),
                WorkshopTypes.Field_Kitchen.ToName(),
                WorkshopTypes.Makeshift_Post.ToName()
            };

            // Workshops in this set never offer a bonus recipe.
            _excludedWorkshops = new HashSet<string>(StringComparer.Ordinal)
            {
                WorkshopTypes.Blight_Post.ToName()
            };

            // Each workshop's preferred bonus good. It is used only when a 1* recipe for that good
            // exists in OneStarByGood.
            _curatedFourthGoodByWorkshop = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { WorkshopTypes.Field_Kitchen.ToName(), biscuits },
                { WorkshopTypes.Crude_Workstation.ToName(), barrels },
                { WorkshopTypes.Makeshift_Post.ToName(), packTrade },
                { WorkshopTypes.Glassworks.ToName(), barrels },
                { WorkshopTypes.Cellar.ToName(), barrels },
                { WorkshopTypes.Stone_Workshop.ToName(), packBuilding },
                { WorkshopTypes.Brickyard.ToName(), jerky },
                { WorkshopTypes.Leatherworker.ToName(), pottery },
                { WorkshopTypes.Tea_Doctor.ToName(), pottery },
                { WorkshopTypes.Tinctury.ToName(), barrels },
                { WorkshopTypes.Cobbler.ToName(), pottery },
                { WorkshopTypes.Rainpunk_Foundry.ToName(), packCrops },
                { WorkshopTypes.Flawless_Rain_Mill.ToName(), packCrops },
                { WorkshopTypes.Granary.ToName(), biscuits },
                { WorkshopTypes.Grill.ToName(), packCrops },
                { WorkshopTypes.Smelter.ToName(), waterskins },
                { WorkshopTypes.Bakery.ToName(), biscuits },
                { WorkshopTypes.Crafters_Guild.ToName(), packProvisions },
                { WorkshopTypes.Kiln.ToName(), jerky },
                { WorkshopTypes.Supplier.ToName(), flour },
                { WorkshopTypes.Butcher.ToName(), waterskins },
                { WorkshopTypes.Clothier.ToName(), barrels },
                { WorkshopTypes.Flawless_Cellar.ToName(), barrels },
                { WorkshopTypes.Beanery.ToName(), pottery },
                { WorkshopTypes.Carpenter.ToName(), barrels },
                { WorkshopTypes.Press.ToName(), packProvisions },
                { WorkshopTypes.Rain_Mill.ToName(), waterskins },
                { WorkshopTypes.Brewery.ToName(), barrels },
                { WorkshopTypes.Flawless_Brewery.ToName(), barrels },
                { WorkshopTypes.Distillery.ToName(), ale },
                { WorkshopTypes.Tinkerer.ToName(), pottery },
                { WorkshopTypes.Apothecary.ToName(), pickledGoods },
                { WorkshopTypes.Alchemists_Hut.ToName(), trainingGear },
                { WorkshopTypes.Druids_Hut.ToName(), incense },
                { WorkshopTypes.Flawless_Druids_Hut.ToName(), incense },
                { WorkshopTypes.Provisioner.ToName(), biscuits },
                { WorkshopTypes.Toolshop.ToName(), scrolls },
                { WorkshopTypes.Smithy.ToName(), pickledGoods },
                { WorkshopTypes.Artisan.ToName(), packLuxury },
                { WorkshopTypes.Coastal_Workshop.ToName(), cosmetics },
                { WorkshopTypes.Cookhouse.ToName(), fabric },
                { WorkshopTypes.Lumber_Mill.ToName(), cosmetics },
                { WorkshopTypes.Flawless_Leatherworks.ToName(), cosmetics },
                { WorkshopTypes.Cooperage.ToName(), waterskins },
                { WorkshopTypes.Crematorium.ToName(), bricks },
                { WorkshopTypes.Flawless_Cooperage.ToName(), bricks },
                { WorkshopTypes.Smokehouse.ToName(), tools },
                { WorkshopTypes.Flawless_Smelter.ToName(), tools },
                { WorkshopTypes.Furnace.ToName(), resin },
                { WorkshopTypes.Brick_Oven.ToName(), pie },
                { WorkshopTypes.Stamping_Mill.ToName(), resin },
                { WorkshopTypes.Workshop.ToName(), barrels },
                { WorkshopTypes.Weaver.ToName(), packTrade },
                { WorkshopTypes.Manufactory.ToName(), packBuilding },
                { WorkshopTypes.Finesmith.ToName(), packLuxury },
                { WorkshopTypes.Scribe.ToName(), packLuxury }
            };
        }

        public static WorkshopRecipeModel GetCuratedBonusRecipe(Workshop workshop)
        {
            if (workshop?.model == null || workshop.state?.recipes == null) return null;
            // Only the workshop tables are built lazily here. OneStarByGood stays empty until
            // registration, so this returns null before then.
            if (_curatedFourthGoodByWorkshop == null) BuildCuratedTable();
            if (_excludedWorkshops != null && _excludedWorkshops.Contains(workshop.model.Name)) return null;
            // A workshop is eligible when it is sold in the shop, is a starter workshop or has a
            // curated entry.
            if (!workshop.model.isInShop && (_starterWorkshops == null || !_starterWorkshops.Contains(workshop.model.Name)) && !_curatedFourthGoodByWorkshop.ContainsKey(workshop.model.Name)) return null;

            // Goods the workshop already makes, taken from the state's productName, are excluded
            // so the bonus never duplicates an existing product.
            var existingGoods = new HashSet<string>(
                workshop.state.recipes.Where(r => r != null && !string.IsNullOrEmpty(r.productName)).Select(r => r.productName),
                StringComparer.Ordinal
            );

            if (_curatedFourthGoodByWorkshop.TryGetValue(workshop.model.Name, out string preferredGood))
            {
                // The curated good wins when the workshop doesn't already make it and a 1* recipe
                // for it exists. Otherwise the fixed fallback list is tried in order.
                if (!existingGoods.Contains(preferredGood) && OneStarByGood.TryGetValue(preferredGood, out var curated))
                    return curated;
            }

            foreach (var candidateName in new[] { 
                GoodsTypes.Packs_Pack_of_Building_Materials.ToName(), 
                GoodsTypes.Packs_Pack_of_Trade_Goods.ToName(),
                GoodsTypes.Vessel_Barrels.ToName(),
                GoodsTypes.Food_Processed_Biscuits.ToName(),
                GoodsTypes.Mat_Processed_Bricks.ToName()
            })
            {
                if (!existingGoods.Contains(candidateName) && OneStarByGood.TryGetValue(candidateName, out var candidateRecipe))
                    return candidateRecipe;
            }
            // Null means no candidate exists. The dock then shows no unlock button and
            // TryUnlockBonusRecipe refuses.
            return null;
        }

        public static bool HasUnlockedBonusRecipe(Workshop workshop)
        {
            // A null workshop counts as already unlocked, so callers neither show nor attempt an
            // unlock for it.
            if (workshop == null) return true;
            // Tracked per building Id, so two buildings of the same workshop type unlock
            // separately.
            return SettlementModState.Current.FourthRecipeUnlockedWorkshops.Contains(workshop.Id);
        }

        public static List<GoodCost> GetBonusRecipeCost(Workshop workshop)
        {
            // If the workshop tables are not built yet, every workshop is priced at the blueprint
            // rate.
            bool starter = workshop?.model != null && _starterWorkshops != null && _starterWorkshops.Contains(workshop.model.Name);
            int packs = starter ? ModConfig.StarterFourthRecipeBuildPacks.Value : ModConfig.BlueprintFourthRecipeBuildPacks.Value;
            return new List<GoodCost> { EconomyHelper.BuildPacks(packs) };
        }

        public static WorkshopRecipeModel GetNextGradeRecipe(WorkshopRecipeState state)
        {
            if (state == null || string.IsNullOrEmpty(state.model)) return null;
            // Null when the recipe is at the top of its chain or was never registered.
            return NextGradeLookup.TryGetValue(state.model, out var next) ? next : null;
        }

        /// <summary>
        /// Cost of upgrading a recipe to the given grade level.
        /// </summary>
        public static List<GoodCost> GetRecipeUpgradeCost(int targetGradeLevel)
        {
            // Only levels 1 and 2 have their own prices. Every other value, including 3, 0 and
            // above 3, uses the trade-pack and wildfire-essence price.
            switch (targetGradeLevel)
            {
                case 1:
                    return new List<GoodCost> { EconomyHelper.BuildPacks(ModConfig.Grade1UpgradeBuildPacks.Value) };
                case 2:
                    return new List<GoodCost> { 
                        EconomyHelper.BuildPacks(ModConfig.Grade2UpgradeBuildPacks.Value),
                        EconomyHelper.TradePacks(ModConfig.Grade2UpgradeTradePacks.Value) 
                    };
                default:
                    return new List<GoodCost> { 
                        EconomyHelper.TradePacks(ModConfig.Grade3UpgradeTradePacks.Value),
                        EconomyHelper.WildfireEssence(ModConfig.Grade3UpgradeWildfireEssence.Value)
                    };
            }
        }

        public static bool TryUnlockBonusRecipe(Workshop workshop, WorkshopPanel panel)
        {
            // Refuses a second unlock for the same building before any goods are spent.
            if (workshop == null || HasUnlockedBonusRecipe(workshop)) return false;
            var model = GetCuratedBonusRecipe(workshop);
            if (model == null) return false;

            var cost = GetBonusRecipeCost(workshop);
            // When spending fails, nothing else changes and the dock is redrawn so the button
            // reflects current stock.
            if (!EconomyHelper.TrySpend(workshop.ModelName, workshop.Id, cost))
            {
                Svc.PlayClickFail();
                RenderMasteryDock(panel, workshop);
                return false;
            }

            // The recipe is added to the building first and then recorded as unlocked. Save
            // persists the flag right away.
            workshop.AddNewRecipe(model);
            SettlementModState.Current.FourthRecipeUnlockedWorkshops.Add(workshop.Id);
            SettlementModState.Save();

            Svc.PlayClickSuccess();
            RefreshWorkshopPanel(panel, workshop);
            return true;
        }

        public static bool TryUpgradeIndividualRecipe(Workshop workshop, WorkshopRecipeState recipeState, WorkshopPanel panel)
        {
            if (workshop == null || recipeState == null) return false;

            var nextGradeModel = GetNextGradeRecipe(recipeState);
            if (nextGradeModel == null) return false;

            // A clone without a grade is priced as a 3* upgrade.
            int targetLevel = nextGradeModel.grade != null ? nextGradeModel.grade.level : 3;
            var cost = GetRecipeUpgradeCost(targetLevel);
            
            // The cost is charged before the state changes. On failure the recipe stays as it was
            // and the dock is redrawn.
            if (!EconomyHelper.TrySpend(workshop.ModelName, workshop.Id, cost))
            {
                Svc.PlayClickFail();
                RenderMasteryDock(panel, workshop);
                return false;
            }

            // Carry over the ingredient settings of the current recipe
            var oldIngredients = recipeState.ingredients;
            // A fresh state is built for the next-grade model only to get its ingredient arrays.
            // These list the clone's goods with their default settings.
            var newIngredients = Svc.Recipes.CreateWorkshopRecipeState(nextGradeModel.Name).ingredients;

            if (oldIngredients != null && newIngredients != null)
            {
                // Ingredient slots are paired by index up to the shorter array. Extra new slots
                // keep their defaults.
                int minIters = Math.Min(oldIngredients.Length, newIngredients.Length);
                for (int i = 0; i < minIters; i++)
                {
                    if (oldIngredients[i] != null && newIngredients[i] != null)
                    {
                        // The old settings of each slot are keyed by good name. If a name repeats,
                        // the last entry wins.
                        var oldGoodState = new Dictionary<string, IngredientState>(StringComparer.Ordinal);
                        foreach (var oldState in oldIngredients[i])
                        {
                            if (oldState != null && !string.IsNullOrEmpty(oldState.good.name))
                                oldGoodState[oldState.good.name] = oldState;
                        }
                        
                        bool anyAllowed = false;
                        foreach (var newState in newIngredients[i])
                        {
                            // Matching goods keep their old allowed flag and priority. Goods the
                            // old slot lacked keep the defaults from the fresh state.
                            if (newState != null && oldGoodState.TryGetValue(newState.good.name, out var matchingOldState))
                            {
                                newState.allowed = matchingOldState.allowed;
                                newState.priority = matchingOldState.priority;
                            }
                            if (newState != null && newState.allowed)
                                anyAllowed = true;
                        }

                        // If the copied settings left every good in the slot disallowed, the first
                        // good is enabled so the slot always has at least one allowed input.
                        if (!anyAllowed && newIngredients[i].Length > 0 && newIngredients[i][0] != null)
                        {
                            newIngredients[i][0].allowed = true;
                        }
                    }
                }
            }

            // The existing state object is changed in place, so the workshop's recipe list keeps
            // its order and entry while pointing at the next-grade model.
            recipeState.model = nextGradeModel.Name;
            recipeState.ingredients = newIngredients;

            // Records the new clone in the persisted map at once, not waiting for
            // SyncRecipeMapToState.
            if (TryGetBaseVanillaRecipeName(nextGradeModel.Name, out string vanillaName))
                SettlementModState.Current.CloneToVanillaRecipeMap[nextGradeModel.Name] = vanillaName;

            SettlementModState.Save();

            Svc.PlayClickSuccess();
            RefreshWorkshopPanel(panel, workshop);
            return true;
        }

        public static void RefreshWorkshopPanel(WorkshopPanel panel, Workshop workshop)
        {
            if (panel == null || workshop == null) return;
            // Calling Show again with the same workshop rebuilds the panel, which redraws the dock
            // with new levels and prices.
            panel.Show(workshop);
        }

        public static void RenderMasteryDock(WorkshopPanel panel, Workshop workshop)
        {
            if (panel == null) return;

            // The dock is hidden when the feature is off, a revert is locked, the workshop is
            // missing or unfinished, or it has no recipe list.
            if (!ModConfig.EnableWorkshopMastery.Value ||
                VanillaSaveConverter.IsRevertLocked ||
                workshop == null ||
                !workshop.IsFinished() ||
                workshop.state?.recipes == null)
            {
                ImperialUiHelper.HideDock(panel.transform, ImperialUiHelper.DefaultDockName);
                return;
            }

            var dock = ImperialUiHelper.GetOrCreatePanelHeaderDock(panel.transform, ImperialUiHelper.DefaultDockName);
            dock.gameObject.SetActive(true);
            // Old buttons are removed on every render, so repeated calls never stack duplicate
            // rows.
            ImperialUiHelper.ClearChildren(dock);

            if (!HasUnlockedBonusRecipe(workshop))
            {
                var bonusRecipe = GetCuratedBonusRecipe(workshop);
                if (bonusRecipe != null)
                {
                    var row = ImperialUiHelper.CreateRow(dock, "BonusRecipeRow");
                    var costList = GetBonusRecipeCost(workshop);
                    // Affordability only sets the button's enabled state. The click handler still
                    // checks the cost through TrySpend.
                    bool affordable = EconomyHelper.CanAfford(costList);

                    string displayGoodName = bonusRecipe.producedGood?.good != null ? bonusRecipe.producedGood.DisplayName : bonusRecipe.GetProducedGood();
                    var label = $"<b>+ Unlock {displayGoodName} (1*)</b>  [{EconomyHelper.FormatCostSummary(costList)}]";
                    
                    ImperialUiHelper.CreateStyledButton(row, "BtnUnlockFourth", label, affordable, () => TryUnlockBonusRecipe(workshop, panel), 260f, 24f, 12);
                }
            }
            
            RectTransform currentRow = null;
            int rowItemCount = 0;

            // One button per recipe slot. Slots whose model can't be resolved are skipped and take
            // no place in a row.
            foreach (var state in workshop.state.recipes)
            {
                if (state == null) continue;
                var model = workshop.GetRecipeModel(state);
                if (model == null) continue;

                string displayGoodName = model.producedGood?.good != null ? model.producedGood.DisplayName : state.productName;
                // A model without a grade is shown as 1*.
                int currentLevel = model.grade != null ? model.grade.level : 1;
                
                var nextGradeModel = GetNextGradeRecipe(state);
                
                // Buttons are placed two per row. Four recipes give the rows [1,2] and [3,4], and
                // three give [1,2] and [3].
                if (currentRow == null || rowItemCount >= 2)
                {
                    currentRow = ImperialUiHelper.CreateRow(dock, "RecipeMasteryRow");
                    rowItemCount = 0;
                }
                rowItemCount++;

                // A recipe counts as mastered when it has no next clone or is already 3*. Its
                // button is disabled and has no action.
                if (nextGradeModel == null || currentLevel >= 3)
                {
                    ImperialUiHelper.CreateStyledButton(currentRow, "BtnMax_" + state.productName, $"<color=#FFD966>[3*] {displayGoodName} (Mastered)</color>", false, null, 165f, 23f, 11);
                }
                else
                {
                    // If the next clone has no grade, the label shows one level above the current
                    // one.
                    int targetLevel = nextGradeModel.grade != null ? nextGradeModel.grade.level : (currentLevel + 1);
                    var costList = GetRecipeUpgradeCost(targetLevel);
                    bool affordable = EconomyHelper.CanAfford(costList);

                    // The click lambda uses this local, so each button upgrades the state it was
                    // drawn for.
                    var capturedState = state;
                    var label = $"<b>{displayGoodName} {currentLevel}* -> {targetLevel}*</b> ({EconomyHelper.FormatCostSummary(costList)})";
                    
                    ImperialUiHelper.CreateStyledButton(currentRow, "BtnUpg_" + state.productName, label, affordable, () => TryUpgradeIndividualRecipe(workshop, capturedState, panel), 190f, 23f, 11);
                }
            }

            // The re-render callback lets the layout helper redraw the dock through this same
            // method.
            ImperialUiHelper.RefreshDockLayout(dock, () => RenderMasteryDock(panel, workshop));
        }
    }
}
