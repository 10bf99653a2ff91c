using BepInEx.Configuration;

namespace ATS_ImperialLogistics
{
    public static partial class ModConfig
    {
        /// <summary>
        /// Binds every camp setting under the "Camps" section. It must run before Tick or the dock
        /// reads any .Value, because these static entries stay null until then.
        /// </summary>
        public static void BindCampConfigs(ConfigFile config)
        {
            EnableCampAutoMove = config.Bind("Camps", "EnableCampAutoMove", true, 
                "Toggles the Smart Auto-Move feature for all camps and huts.");
                
            NotifyOnCampAutoMove = config.Bind("Camps", "NotifyOnCampAutoMove", true, 
                "If true, publishes a settlement news alert whenever a camp auto-relocates.");

            // Unlock prices are read each time the dock renders, so a changed value shows on the
            // next panel refresh. Camps that are already unlocked are never offered the unlock
            // again.
            WoodcutterAutoMoveBuildPacks = config.Bind("Camps", "WoodcutterAutoMoveBuildPacks", 8, 
                "Cost in Build Packs to unlock Smart Auto-Move for a Woodcutter Camp.");
                
            GathererAutoMoveBuildPacks = config.Bind("Camps", "GathererAutoMoveBuildPacks", 12, 
                "Cost in Build Packs to unlock Smart Auto-Move for a Gatherer Hut.");
                
            CampCartUpgradeTradePacks = config.Bind("Camps", "CampCartUpgradeTradePacks", 14, 
                "Cost in Trade Packs to upgrade a camp with Outpost Carts.");
                
            CampCartUpgradeWildfireEssence = config.Bind("Camps", "CampCartUpgradeWildfireEssence", 1, 
                "Cost in Wildfire Essence to upgrade a camp with Outpost Carts.");
                
            // This ratio is compared with the closest in-range tree. With maxDistance 10 and the
            // default 1.5, a camp whose nearest reachable tree is more than 15 tiles away counts
            // as on the fringe.
            WoodcutterFringeRelocateRatio = config.Bind("Camps", "WoodcutterFringeRelocateRatio", 1.50f, 
                "Ratio threshold for Fringe Trigger. If trees are spread wider than maxDistance * ratio, scout for a better clustered location (default 1.5x).");
        }
    }
}
