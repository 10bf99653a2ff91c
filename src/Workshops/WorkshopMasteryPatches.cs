/*
 * A Harmony postfix on WorkshopPanel.Show passes the panel and its private current field, injected
 * through the triple-underscore parameter, to WorkshopMasteryManager.RenderMasteryDock, and logs
 * any exception instead of rethrowing it.
 */
using System;
using Eremite.Buildings;
using Eremite.Buildings.UI;
using HarmonyLib;
using UnityEngine;

namespace ATS_ImperialLogistics.Workshops;

[HarmonyPatch]
internal static class WorkshopMasteryPatches
{
	[HarmonyPatch(typeof(WorkshopPanel), "Show")]
	[HarmonyPostfix]
	private static void WorkshopPanel_Show_Postfix(WorkshopPanel __instance, Workshop ___current)
	{
		try
		{
			WorkshopMasteryManager.RenderMasteryDock(__instance, ___current);
		}
		catch (Exception ex)
		{
			Plugin.Log.LogError($"Error rendering Workshop Mastery dock: {ex}");
		}
	}
}
