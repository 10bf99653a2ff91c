/*
 * Hooks game methods through Harmony and hands each hook to ImperialOvertimeManager, which holds
 * the Overtime logic. The postfixes run after the game's method. They add docks to the Hearth and
 * Storage panels, react to hearth removal and to each resolve-reputation update, and replace the
 * text returned for effect descriptions, the abandon popup, the reputation bar tooltip and the
 * result screen. The prefixes run before the game's method: one flushes Overtime state before
 * MoveOn, one records positive reputation gains while excess reputation is active, and one may
 * rewrite the title and description passed to DecisionPopup.Show. Every hook catches its own
 * exceptions; errors are logged with the full exception and warnings with only the message.
 */
using System;
using HarmonyLib;
using Eremite.Buildings;
using Eremite.Buildings.UI;
using Eremite.Model;
using Eremite.Services;
using Eremite.View;
using Eremite.View.HUD.Orders;
using Eremite.View.HUD.Result;
using Eremite.View.Popups;

namespace ATS_ImperialLogistics.Overtime;

[HarmonyPatch]
internal static class ImperialOvertimePatches
{
    /// <summary>
    /// Harmony binds __instance to the panel and binds hearth by matching the original method's
    /// parameter name, so renaming either parameter breaks the injection.
    /// </summary>
    [HarmonyPatch(typeof(Eremite.Buildings.UI.HearthPanel), nameof(Eremite.Buildings.UI.HearthPanel.Show))]
    [HarmonyPostfix]
    private static void HearthPanel_Show_Postfix(Eremite.Buildings.UI.HearthPanel __instance, Eremite.Buildings.Hearth hearth)
    {
        try
        {
            ImperialOvertimeManager.RenderHearthDock(__instance, hearth);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Error rendering Hearth dock: {ex}");
        }
    }

    /// <summary>
    /// Runs only after the game's own removal logic has completed.
    /// </summary>
    [HarmonyPatch(typeof(Eremite.Buildings.Hearth), nameof(Eremite.Buildings.Hearth.OnRemoved))]
    [HarmonyPostfix]
    private static void Hearth_OnRemoved_Postfix(Eremite.Buildings.Hearth __instance)
    {
        try
        {
            ImperialOvertimeManager.OnHearthRemoved(__instance);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Error handling Hearth removal: {ex}");
        }
    }

    /// <summary>
    /// Storage panels get a dock through the same postfix pattern as the Hearth panel.
    /// </summary>
    [HarmonyPatch(typeof(Eremite.Buildings.UI.StoragePanel), nameof(Eremite.Buildings.UI.StoragePanel.Show))]
    [HarmonyPostfix]
    private static void StoragePanel_Show_Postfix(Eremite.Buildings.UI.StoragePanel __instance, Eremite.Buildings.Storage storage)
    {
        try
        {
            ImperialOvertimeManager.RenderStorageDock(__instance, storage);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Error rendering Storage dock: {ex}");
        }
    }

    /// <summary>
    /// Patches the property getter. __result already holds the game's text and is overwritten only
    /// when the manager supplies a dynamic reward description; otherwise the original text stands.
    /// </summary>
    [HarmonyPatch(typeof(Eremite.Model.EffectModel), "Description", MethodType.Getter)]
    [HarmonyPostfix]
    private static void EffectModel_Description_Postfix(Eremite.Model.EffectModel __instance, ref string __result)
    {
        try
        {
            if (ImperialOvertimeManager.TryGetDynamicRewardDescription(__instance, out var overtimeDesc))
            {
                __result = overtimeDesc;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Error computing dynamic Overtime reward description: {ex.Message}");
        }
    }

    /// <summary>
    /// Rewrites the text only when the setting is enabled and the game is in Overtime. A null
    /// original is passed on as an empty string, so the manager always receives text to extend.
    /// </summary>
    [HarmonyPatch(typeof(Eremite.View.Popups.GameMenuPopup), "GetAbandonPopupDesc")]
    [HarmonyPostfix]
    private static void GameMenuPopup_GetAbandonPopupDesc_Postfix(ref string __result)
    {
        try
        {
            if (ModConfig.EnableImperialOvertime.Value && ImperialOvertimeManager.IsInOvertime())
            {
                __result = ImperialOvertimeManager.BuildOvertimeMoveOnSummary(__result ?? string.Empty);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Error building MoveOn Overtime summary: {ex.Message}");
        }
    }

    /// <summary>
    /// As a prefix, the flush happens before the game moves on. Because the prefix returns void,
    /// the original MoveOn always runs afterwards, even when the flush throws and is logged.
    /// </summary>
    [HarmonyPatch(typeof(Eremite.View.Popups.GameMenuPopup), "MoveOn")]
    [HarmonyPrefix]
    private static void GameMenuPopup_MoveOn_Prefix()
    {
        try
        {
            ImperialOvertimeManager.FlushOvertimeOnMoveOn();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Error in MoveOn prefix: {ex}");
        }
    }

    /// <summary>
    /// Sees the amount before the game applies it and ignores zero and negative changes. amount is
    /// not passed by ref, so the original call proceeds with its value unchanged.
    /// </summary>
    [HarmonyPatch(typeof(Eremite.Services.ReputationService), nameof(Eremite.Services.ReputationService.AddReputationPoints))]
    [HarmonyPrefix]
    private static void ReputationService_AddReputationPoints_Prefix(float amount, Eremite.Services.ReputationChangeSource type, string reason)
    {
        try
        {
            if (amount > 0f && ImperialOvertimeManager.IsExcessReputationActive())
            {
                ImperialOvertimeManager.RecordExcessReputation(amount, type, reason);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Error recording Overtime excess reputation: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs after every Update of the calculator, so the manager's tick is paced by the game's own
    /// update calls.
    /// </summary>
    [HarmonyPatch(typeof(Eremite.Services.ResolveReputationCalculator), nameof(Eremite.Services.ResolveReputationCalculator.Update))]
    [HarmonyPostfix]
    private static void ResolveReputationCalculator_Update_Postfix(Eremite.Services.ResolveReputationCalculator __instance)
    {
        try
        {
            ImperialOvertimeManager.TickResolveExcessReputation(__instance);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Error ticking Resolve excess reputation in Overtime: {ex.Message}");
        }
    }

    /// <summary>
    /// The tooltip text is replaced only when the manager returns true with a built tooltip.
    /// </summary>
    [HarmonyPatch(typeof(Eremite.View.HUD.Orders.ReputationBarTooltipTrigger), "GetDesc")]
    [HarmonyPostfix]
    private static void ReputationBarTooltipTrigger_GetDesc_Postfix(Eremite.View.HUD.Orders.ReputationBarTooltipTrigger __instance, ref string __result)
    {
        try
        {
            if (ImperialOvertimeManager.TryBuildExcessReputationTooltip(__instance, out var tooltip))
            {
                __result = tooltip;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Error building Excess Reputation bar tooltip: {ex.Message}");
        }
    }

    /// <summary>
    /// The manager receives the same win flag the game used when it set up the screen texts.
    /// </summary>
    [HarmonyPatch(typeof(Eremite.View.HUD.Result.GameResultPopup), "SetUpDynamicTexts")]
    [HarmonyPostfix]
    private static void GameResultPopup_SetUpDynamicTexts_Postfix(Eremite.View.HUD.Result.GameResultPopup __instance, bool hasWon)
    {
        try
        {
            ImperialOvertimeManager.ApplyVictoryContinueScreenText(__instance, hasWon);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Error updating Victory screen Overtime description: {ex.Message}");
        }
    }

    /// <summary>
    /// title and desc are ref parameters, so any change the manager makes reaches the original Show
    /// before the popup is built.
    /// </summary>
    [HarmonyPatch(typeof(Eremite.View.DecisionPopup), nameof(Eremite.View.DecisionPopup.Show))]
    [HarmonyPrefix]
    private static void DecisionPopup_Show_Prefix(ref string title, ref string desc)
    {
        try
        {
            ImperialOvertimeManager.TryRewriteContinueConfirmPopup(ref title, ref desc);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Error updating Continue Settlement Overtime popup: {ex.Message}");
        }
    }
}
