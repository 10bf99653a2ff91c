using System;
using Eremite.Buildings;
using Eremite.Buildings.UI;
using HarmonyLib;

namespace ATS_ImperialLogistics.Camps
{
    [HarmonyPatch]
    internal static class SmartCampPatches
    {
        /// <summary>
        /// Postfixes, so the game's panel has finished its own Show before the dock is rendered
        /// onto it. Rendering failures are logged and swallowed so they never escape Show.
        /// </summary>
        [HarmonyPatch(typeof(CampPanel), nameof(CampPanel.Show))]
        [HarmonyPostfix]
        private static void CampPanel_Show_Postfix(CampPanel __instance, Camp camp)
        {
            try
            {
                SmartCampAutoMover.RenderCampDock(__instance, camp, true);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Error rendering Camp dock: {ex}");
            }
        }

        [HarmonyPatch(typeof(GathererHutPanel), nameof(GathererHutPanel.Show))]
        [HarmonyPostfix]
        private static void GathererHutPanel_Show_Postfix(GathererHutPanel __instance, GathererHut hut)
        {
            try
            {
                SmartCampAutoMover.RenderCampDock(__instance, hut, false);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Error rendering Gatherer Hut dock: {ex}");
            }
        }
    }
}
