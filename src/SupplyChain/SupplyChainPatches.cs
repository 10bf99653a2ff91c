/*
 * Harmony hooks that feed game events into SmartSupplyChainManager. The saved-limit load is
 * bracketed by a prefix and a finalizer, and the finalizer clears the loading flag even if the
 * load throws. Limit changes and ingredient toggles are forwarded, and any error is logged as a
 * warning so the game method still runs.
 */
using System;
using Eremite.Buildings;
using Eremite.Buildings.UI;
using Eremite.Services;
using HarmonyLib;

namespace ATS_ImperialLogistics.SupplyChain
{
    [HarmonyPatch]
    internal static class SupplyChainPatches
    {
        [HarmonyPatch(typeof(WorkshopsService), "LoadLimits")]
        [HarmonyPrefix]
        private static void WorkshopsService_LoadLimits_Prefix()
        {
            SmartSupplyChainManager.SetLoadingSavedLimits(true);
        }

        [HarmonyPatch(typeof(WorkshopsService), "LoadLimits")]
        [HarmonyFinalizer]
        private static void WorkshopsService_LoadLimits_Finalizer()
        {
            SmartSupplyChainManager.SetLoadingSavedLimits(false);
        }

        [HarmonyPatch(typeof(WorkshopsService), "SetGlobalLimitFor")]
        [HarmonyPostfix]
        private static void WorkshopsService_SetGlobalLimitFor_Postfix(string goodModel, int limit)
        {
            try
            {
                SmartSupplyChainManager.OnGlobalLimitSet(goodModel, limit);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Error tracking global recipe limit: {ex.Message}");
            }
        }

        /// <summary>
        /// A prefix runs before the game applies the limit, and it also fires for the manager's own
        /// writes, which the manager filters out.
        /// </summary>
        [HarmonyPatch(typeof(Workshop), "ChangeLimitFor")]
        [HarmonyPrefix]
        private static void Workshop_ChangeLimitFor_Prefix(Workshop __instance, WorkshopRecipeState recipe, int amount, bool isLocalChange)
        {
            try
            {
                SmartSupplyChainManager.OnManualLimitChanged(__instance, recipe, amount, isLocalChange);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Error tracking workshop recipe limit: {ex.Message}");
            }
        }

        /// <summary>
        /// The triple-underscore parameters receive the slot's private workshop and state fields,
        /// and __0 is the toggled ingredient. A workshop that is not a Workshop casts to null and
        /// is ignored.
        /// </summary>
        [HarmonyPatch(typeof(WorkshopRecipeSlot), "OnIngredientChanged")]
        [HarmonyPostfix]
        private static void WorkshopRecipeSlot_OnIngredientChanged_Postfix(IWorkshop ___workshop, WorkshopRecipeState ___state, IngredientState __0)
        {
            try
            {
                SmartSupplyChainManager.OnManualIngredientToggled(___workshop as Workshop, ___state, __0);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Error handling manual ingredient toggle: {ex.Message}");
            }
        }
    }
}
