/*
 * Declares the player-facing settings as static BepInEx ConfigEntry fields and creates every one
 * of them in Bind, grouped into five numbered sections. The fields are null until Bind runs, so
 * code that reads them depends on Bind having been called first; Plugin.Awake does this before it
 * applies its Harmony patches. Each Bind call pairs a section and key with a default value and a
 * player-facing description. Numeric entries also carry an AcceptableValueRange, so BepInEx keeps
 * their values within fixed bounds.
 */
using BepInEx.Configuration;

namespace ATS_ImperialLogistics
{
    /// <summary>
    /// BepInEx config entries grouped into clearly organized sections for the player.
    /// </summary>
    public static partial class ModConfig
    {
        // 1. Supply Chains
        public static ConfigEntry<bool> EnableSmartSupplyChains;
        /// <summary>
        /// Each sub-feature has its own toggle alongside the master switch above, and each is read
        /// independently wherever it is used.
        /// </summary>
        public static ConfigEntry<bool> EnableSurplusIngredientPriority;
        /// <summary>
        /// Switch for the two floor amounts bound just after it. Those amounts are plain ints with
        /// no toggle of their own and keep their bound values while this is off.
        /// </summary>
        public static ConfigEntry<bool> EnableReserveFloors;
        public static ConfigEntry<int> RawFoodSafetyFloor;
        /// <summary>
        /// The player text defines this as one combined total across Wood, Coal, Sea Marrow and
        /// Oil, not a separate floor for each fuel.
        /// </summary>
        public static ConfigEntry<int> FuelSafetyFloor;
        /// <summary>
        /// Switch for the two cap values that follow. The text describes each intermediate's cap as
        /// a base plus an increment for every consumer.
        /// </summary>
        public static ConfigEntry<bool> EnableSmartIntermediateCaps;
        public static ConfigEntry<int> IntermediateBaseCap;
        /// <summary>
        /// The text describes this as added once per active downstream recipe. With the defaults of
        /// 25 and 10, an intermediate used by three recipes would read as 25 + 3 × 10 = 55.
        /// </summary>
        public static ConfigEntry<int> IntermediateCapPerConsumer;

        // 2. Workshop Mastery
        public static ConfigEntry<bool> EnableWorkshopMastery;
        /// <summary>
        /// There are two prices for the same fourth-recipe unlock: this one for the three starter
        /// buildings named in its description, and the next one for standard workshops.
        /// </summary>
        public static ConfigEntry<int> StarterFourthRecipeBuildPacks;
        public static ConfigEntry<int> BlueprintFourthRecipeBuildPacks;
        /// <summary>
        /// Upgrade costs form a ladder. Grade 1 takes only Building Material packs, grade 2 adds
        /// Trade Goods packs, and grade 3 drops Building Materials in favour of Trade Goods plus
        /// Wildfire Essence.
        /// </summary>
        public static ConfigEntry<int> Grade1UpgradeBuildPacks;
        public static ConfigEntry<int> Grade2UpgradeBuildPacks;
        public static ConfigEntry<int> Grade2UpgradeTradePacks;
        public static ConfigEntry<int> Grade3UpgradeTradePacks;
        /// <summary>
        /// Wildfire Essence counts here and in the other essence entries are bounded to 0–20, while
        /// pack counts go up to 50.
        /// </summary>
        public static ConfigEntry<int> Grade3UpgradeWildfireEssence;

        // 3. Camp Auto-Move
        public static ConfigEntry<bool> EnableCampAutoMove;
        /// <summary>
        /// Woodcutters' and Gathering Camps are priced separately, with defaults of 3 and 4 packs.
        /// </summary>
        public static ConfigEntry<int> WoodcutterAutoMoveBuildPacks;
        public static ConfigEntry<int> GathererAutoMoveBuildPacks;
        public static ConfigEntry<int> CampCartUpgradeTradePacks;
        public static ConfigEntry<int> CampCartUpgradeWildfireEssence;
        /// <summary>
        /// A float rather than an int, because it is a fraction of a camp's maximum radius; see its
        /// Bind call for the range.
        /// </summary>
        public static ConfigEntry<float> WoodcutterFringeRelocateRatio;
        public static ConfigEntry<bool> NotifyOnCampAutoMove;
        /// <summary>
        /// Warehouse automatons are bound in the camp section but have their own switch, which is
        /// independent of EnableCampAutoMove.
        /// </summary>
        public static ConfigEntry<bool> EnableWarehouseAutomatons;
        public static ConfigEntry<int> WarehouseAutomatonBuildPacks;
        public static ConfigEntry<int> WarehouseAutomatonTradePacks;
        public static ConfigEntry<int> WarehouseAutomatonWildfireEssence;

        // 4. Continue Settlement Overtime
        public static ConfigEntry<bool> EnableImperialOvertime;
        /// <summary>
        /// The three Hearth Storm-Ward entries are a cost in packs, a cost in essence, and the
        /// amount of hostility each ward removes.
        /// </summary>
        public static ConfigEntry<int> HearthStormWardBuildPacks;
        public static ConfigEntry<int> HearthStormWardWildfireEssence;
        public static ConfigEntry<int> HearthStormWardHostilityReduction;
        /// <summary>
        /// Per its text, this multiplies the Grand Order currency payouts. The Wave fields below
        /// hold base amounts at the 1.0x Settler level.
        /// </summary>
        public static ConfigEntry<bool> ScaleOvertimeRewardsWithDifficulty;
        /// <summary>
        /// Not every Grand Order pays every kind of reward. Only wave III has artifacts and bonus
        /// villagers, only wave IV has seal fragments, and each of the four waves has its own XP
        /// entry.
        /// </summary>
        public static ConfigEntry<int> Wave1BreadReward;
        public static ConfigEntry<int> Wave2BreadReward;
        public static ConfigEntry<int> Wave2MachineryReward;
        public static ConfigEntry<int> Wave2BonusEmbarkPoints;
        public static ConfigEntry<int> Wave3BreadReward;
        public static ConfigEntry<int> Wave3MachineryReward;
        public static ConfigEntry<int> Wave3ArtifactsReward;
        public static ConfigEntry<int> Wave3BonusEmbarkPoints;
        public static ConfigEntry<int> Wave3BonusCycleVillagers;
        public static ConfigEntry<int> Wave4SealFragmentsReward;
        public static ConfigEntry<int> Wave1ExpReward;
        public static ConfigEntry<int> Wave2ExpReward;
        public static ConfigEntry<int> Wave3ExpReward;
        public static ConfigEntry<int> Wave4ExpReward;

        /// <summary>
        /// Switch for the excess-reputation rewards; the six entries after it set the payout per
        /// milestone, the Major Acclaim schedule and the milestone spacing.
        /// </summary>
        public static ConfigEntry<bool> EnableOvertimeExcessReputation;
        public static ConfigEntry<int> ExcessReputationAmberReward;
        public static ConfigEntry<int> ExcessReputationBreadReward;
        public static ConfigEntry<int> ExcessReputationExpReward;
        /// <summary>
        /// The lower bound of 1 in its range keeps N from being stored as 0.
        /// </summary>
        public static ConfigEntry<int> ExcessReputationBonusEveryN;
        /// <summary>
        /// Per its text, 0 means unlimited. Here, unlike most count entries, setting 0 does not
        /// turn the reward off.
        /// </summary>
        public static ConfigEntry<int> ExcessReputationEmbarkPointsCap;
        /// <summary>
        /// A float step added to the Reputation needed for each later milestone.
        /// </summary>
        public static ConfigEntry<float> ExcessReputationStepIncrease;

        // 5. Imperial Highways
        public static ConfigEntry<bool> EnableImperialHighways;
        /// <summary>
        /// A fraction added to walk speed, so the default of 0.45 is +45%.
        /// </summary>
        public static ConfigEntry<float> HighwaySpeedBonus;
        public static ConfigEntry<int> HighwayBuildPacksCost;

        /// <summary>
        /// Must run before any entry is read, because each field stays null until its line here
        /// executes. Changing a section or key string makes BepInEx look up a different entry, so a
        /// player's saved value for the old name would no longer be read. The numeric prefixes keep
        /// the sections in order in the written file, since BepInEx sorts section names when it
        /// saves.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // 1. Supply Chains
            EnableSmartSupplyChains = config.Bind(
                "1. Supply Chains", "EnableSmartSupplyChains", true,
                "Master toggle for automatic ingredient surplus sorting, safety floors, and smart default intermediate caps.");

            // Defaults to true like the master switch, so a fresh config starts with the whole
            // supply-chain group on.
            EnableSurplusIngredientPriority = config.Bind(
                "1. Supply Chains", "EnableSurplusIngredientPriority", true,
                "Automatically prioritize whichever checked ingredient currently has the largest warehouse stockpile.");

            // Switch for the raw food and fuel floors; unlike the two amounts that follow, it is
            // passed a plain string description with no range.
            EnableReserveFloors = config.Bind(
                "1. Supply Chains", "EnableReserveFloors", true,
                "Protect minimum edible Raw Food and Fuel stocks from being consumed by non-food/non-fuel workshop recipes.");

            // Passing a ConfigDescription that carries an AcceptableValueRange makes BepInEx clamp
            // the value. For example, a hand-edited 500 here is held at 200.
            RawFoodSafetyFloor = config.Bind(
                "1. Supply Chains", "RawFoodSafetyFloor", 25,
                new ConfigDescription("Minimum total edible raw food kept safe from non-food crafting recipes.", new AcceptableValueRange<int>(0, 200)));

            // Uses the same default (25) and range (0–200) as the raw food floor, but applies to
            // the combined fuel total.
            FuelSafetyFloor = config.Bind(
                "1. Supply Chains", "FuelSafetyFloor", 25,
                new ConfigDescription("Minimum total fuel (Wood + Coal + Sea Marrow + Oil) kept safe from non-fuel crafting recipes.", new AcceptableValueRange<int>(0, 200)));

            // Bools get a plain string description, because a range has no meaning for them.
            EnableSmartIntermediateCaps = config.Bind(
                "1. Supply Chains", "EnableSmartIntermediateCaps", true,
                "Automatically set demand-scaled production limits on intermediate goods (Planks, Flour, Containers, etc.) unless manually edited.");

            // The lower bound of 5 means the base cap cannot be set to zero, unlike the
            // per-consumer increment.
            IntermediateBaseCap = config.Bind(
                "1. Supply Chains", "IntermediateBaseCap", 25,
                new ConfigDescription("Base production limit assigned to intermediate goods.", new AcceptableValueRange<int>(5, 200)));

            // Per the text, setting 0 removes the per-consumer increment and leaves every
            // intermediate at the base cap.
            IntermediateCapPerConsumer = config.Bind(
                "1. Supply Chains", "IntermediateCapPerConsumer", 10,
                new ConfigDescription("Additional production cap added per active downstream workshop recipe using that intermediate.", new AcceptableValueRange<int>(0, 100)));

            // 2. Workshop Mastery
            EnableWorkshopMastery = config.Bind(
                "2. Workshop Mastery", "EnableWorkshopMastery", true,
                "Allow unlocking 1 curated thematic 4th recipe per workshop and upgrading individual recipe star ratings.");

            // The starter buildings default to 4 packs, which is cheaper than the 6 packs for
            // standard workshops on the next entry.
            StarterFourthRecipeBuildPacks = config.Bind(
                "2. Workshop Mastery", "StarterFourthRecipeBuildPacks", 4,
                new ConfigDescription("Packs of Building Materials required to unlock the 4th recipe on Crude Workstation / Field Kitchen / Makeshift Post.", new AcceptableValueRange<int>(0, 50)));

            BlueprintFourthRecipeBuildPacks = config.Bind(
                "2. Workshop Mastery", "BlueprintFourthRecipeBuildPacks", 6,
                new ConfigDescription("Packs of Building Materials required to unlock the curated 4th recipe on standard workshops.", new AcceptableValueRange<int>(0, 50)));

            // Grade 1 is the only upgrade step paid entirely in Building Materials.
            Grade1UpgradeBuildPacks = config.Bind(
                "2. Workshop Mastery", "Grade1UpgradeBuildPacks", 4,
                new ConfigDescription("Packs of Building Materials required to upgrade a single 0-star recipe to 1-star.", new AcceptableValueRange<int>(0, 50)));

            // Paired with Grade2UpgradeTradePacks; by default a 1-to-2-star upgrade costs 5
            // Building Material packs plus 3 Trade Goods packs.
            Grade2UpgradeBuildPacks = config.Bind(
                "2. Workshop Mastery", "Grade2UpgradeBuildPacks", 5,
                new ConfigDescription("Packs of Building Materials required (alongside Trade Packs) to upgrade a single 1-star recipe to 2-star.", new AcceptableValueRange<int>(0, 50)));

            Grade2UpgradeTradePacks = config.Bind(
                "2. Workshop Mastery", "Grade2UpgradeTradePacks", 3,
                new ConfigDescription("Packs of Trade Goods required to upgrade a single 1-star recipe to 2-star.", new AcceptableValueRange<int>(0, 50)));

            // Paired with Grade3UpgradeWildfireEssence; by default mastering a recipe costs 6
            // Trade Goods packs plus 1 Wildfire Essence.
            Grade3UpgradeTradePacks = config.Bind(
                "2. Workshop Mastery", "Grade3UpgradeTradePacks", 6,
                new ConfigDescription("Packs of Trade Goods required (alongside Wildfire Essence) to master a single 2-star recipe to 3-star.", new AcceptableValueRange<int>(0, 50)));

            Grade3UpgradeWildfireEssence = config.Bind(
                "2. Workshop Mastery", "Grade3UpgradeWildfireEssence", 1,
                new ConfigDescription("Wildfire Essence required to master a single 2-star recipe to 3-star.", new AcceptableValueRange<int>(0, 20)));

            // 3. Camp Auto-Move
            EnableCampAutoMove = config.Bind(
                "3. Camp Auto-Move", "EnableCampAutoMove", true,
                "Allow unlocking Smart Auto-Move and Outpost Cart upgrades on Woodcutters and Gathering Camps.");

            // Price of Smart Auto-Move for Woodcutters' Camps only; Gathering Camps use the next
            // entry.
            WoodcutterAutoMoveBuildPacks = config.Bind(
                "3. Camp Auto-Move", "WoodcutterAutoMoveBuildPacks", 3,
                new ConfigDescription("Packs of Building Materials required to unlock Smart Auto-Move on a Woodcutters' Camp.", new AcceptableValueRange<int>(0, 50)));

            GathererAutoMoveBuildPacks = config.Bind(
                "3. Camp Auto-Move", "GathererAutoMoveBuildPacks", 4,
                new ConfigDescription("Packs of Building Materials required to unlock Smart Auto-Move on a Gathering Camp.", new AcceptableValueRange<int>(0, 50)));

            // The +5 carry capacity and +20% gather speed appear only in this text; no entry here
            // sets those amounts.
            CampCartUpgradeTradePacks = config.Bind(
                "3. Camp Auto-Move", "CampCartUpgradeTradePacks", 4,
                new ConfigDescription("Packs of Trade Goods required for Tier 2 Camp Outpost Carts (+5 carry capacity & +20% gather speed).", new AcceptableValueRange<int>(0, 50)));

            CampCartUpgradeWildfireEssence = config.Bind(
                "3. Camp Auto-Move", "CampCartUpgradeWildfireEssence", 1,
                new ConfigDescription("Wildfire Essence required for Tier 2 Camp Outpost Carts.", new AcceptableValueRange<int>(0, 20)));

            // The range reaches 1.05, just above the 1.0 that the text equates with waiting until
            // the area is empty. With the default of 0.85 and a radius of 20 units, the text means
            // a move once the closest tree is beyond 17 units.
            WoodcutterFringeRelocateRatio = config.Bind(
                "3. Camp Auto-Move", "WoodcutterFringeRelocateRatio", 0.85f,
                new ConfigDescription("Relocate Woodcutters early if the closest valid tree is beyond this fraction of max radius (1.0 = wait until completely empty).", new AcceptableValueRange<float>(0.5f, 1.05f)));

            // A plain bool with no cost attached; the text says it only controls whether a
            // notification is published.
            NotifyOnCampAutoMove = config.Bind(
                "3. Camp Auto-Move", "NotifyOnCampAutoMove", true,
                "Publish a subtle settlement notification whenever a camp automatically relocates.");

            // Bound among the camp entries but separate from them: turning EnableCampAutoMove off
            // does not change this value.
            EnableWarehouseAutomatons = config.Bind(
                "3. Camp Auto-Move", "EnableWarehouseAutomatons", true,
                "Allow deploying Warehouse Hauler Automatons & +5 Carry Capacity on Main and Small Warehouses (available anytime from Year 1).");

            // Only this automaton cost mentions the +5 carry capacity; the trade and essence
            // entries after it do not.
            WarehouseAutomatonBuildPacks = config.Bind(
                "3. Camp Auto-Move", "WarehouseAutomatonBuildPacks", 8,
                new ConfigDescription("Packs of Building Materials required to deploy a Warehouse Hauler Automaton & +5 Carry Capacity.", new AcceptableValueRange<int>(0, 50)));

            WarehouseAutomatonTradePacks = config.Bind(
                "3. Camp Auto-Move", "WarehouseAutomatonTradePacks", 6,
                new ConfigDescription("Packs of Trade Goods required to deploy a Warehouse Hauler Automaton.", new AcceptableValueRange<int>(0, 50)));

            WarehouseAutomatonWildfireEssence = config.Bind(
                "3. Camp Auto-Move", "WarehouseAutomatonWildfireEssence", 1,
                new ConfigDescription("Wildfire Essence required to deploy a Warehouse Hauler Automaton.", new AcceptableValueRange<int>(0, 20)));

            // 4. Continue Settlement Overtime
            EnableImperialOvertime = config.Bind(
                "4. Continue Settlement Overtime", "EnableImperialOvertime", true,
                "Enable Grand Orders, persistent Citadel Bread/Machinery/Artifact rewards, and Hearth Storm-Wards in Continue Settlement.");

            // By default a ward costs 10 Building Material packs plus the 2 Wildfire Essence on
            // the next entry.
            HearthStormWardBuildPacks = config.Bind(
                "4. Continue Settlement Overtime", "HearthStormWardBuildPacks", 10,
                new ConfigDescription("Packs of Building Materials required to light a Hearth Storm-Ward in Continue Settlement.", new AcceptableValueRange<int>(0, 50)));

            HearthStormWardWildfireEssence = config.Bind(
                "4. Continue Settlement Overtime", "HearthStormWardWildfireEssence", 2,
                new ConfigDescription("Wildfire Essence required to light a Hearth Storm-Ward.", new AcceptableValueRange<int>(0, 20)));

            // The range is 5–300 and the default is 45, which the text describes as offsetting one
            // year of passive hostility.
            HearthStormWardHostilityReduction = config.Bind(
                "4. Continue Settlement Overtime", "HearthStormWardHostilityReduction", 45,
                new ConfigDescription("Hostility removed per upgraded Hearth Storm-Ward (offsets 1 year of passive hostility scaling).", new AcceptableValueRange<int>(5, 300)));

            // When this is on, the text says payouts are scaled by
            // DifficultyModel.rewardsMultiplier and the Smoldering City currency bonus; the Wave
            // values are the unscaled base.
            ScaleOvertimeRewardsWithDifficulty = config.Bind(
                "4. Continue Settlement Overtime", "ScaleOvertimeRewardsWithDifficulty", true,
                "Scale Grand Order Citadel currency payouts (Food Stockpiles, Machinery, Artifacts) by the settlement's DifficultyModel.rewardsMultiplier and Smoldering City % currency bonus.");

            // By default, bread rises from 8 to 12 to 16 across Grand Orders I–III; wave IV has no
            // bread entry.
            Wave1BreadReward = config.Bind(
                "4. Continue Settlement Overtime", "Wave1BreadReward", 8,
                new ConfigDescription("Base (1.0x Settler) Citadel Food Stockpiles granted by Grand Order I.", new AcceptableValueRange<int>(0, 200)));

            Wave2BreadReward = config.Bind(
                "4. Continue Settlement Overtime", "Wave2BreadReward", 12,
                new ConfigDescription("Base (1.0x Settler) Citadel Food Stockpiles granted by Grand Order II.", new AcceptableValueRange<int>(0, 200)));
            // Machinery starts at wave II, with defaults of 3 there and 4 at wave III.
            Wave2MachineryReward = config.Bind(
                "4. Continue Settlement Overtime", "Wave2MachineryReward", 3,
                new ConfigDescription("Base (1.0x Settler) Citadel Machinery granted by Grand Order II.", new AcceptableValueRange<int>(0, 100)));
            // Waves II and III each grant 1 bonus Embarkation Point by default, within a range of
            // 0–20.
            Wave2BonusEmbarkPoints = config.Bind(
                "4. Continue Settlement Overtime", "Wave2BonusEmbarkPoints", 1,
                new ConfigDescription("Bonus Embarkation Points for remaining Cycle granted by Grand Order II.", new AcceptableValueRange<int>(0, 20)));

            Wave3BreadReward = config.Bind(
                "4. Continue Settlement Overtime", "Wave3BreadReward", 16,
                new ConfigDescription("Base (1.0x Settler) Citadel Food Stockpiles granted by Grand Order III.", new AcceptableValueRange<int>(0, 200)));
            Wave3MachineryReward = config.Bind(
                "4. Continue Settlement Overtime", "Wave3MachineryReward", 4,
                new ConfigDescription("Base (1.0x Settler) Citadel Machinery granted by Grand Order III.", new AcceptableValueRange<int>(0, 100)));
            Wave3ArtifactsReward = config.Bind(
                "4. Continue Settlement Overtime", "Wave3ArtifactsReward", 4,
                new ConfigDescription("Base (1.0x Settler) Citadel Artifacts granted by Grand Order III.", new AcceptableValueRange<int>(0, 100)));
            Wave3BonusEmbarkPoints = config.Bind(
                "4. Continue Settlement Overtime", "Wave3BonusEmbarkPoints", 1,
                new ConfigDescription("Bonus Embarkation Points for remaining Cycle granted by Grand Order III.", new AcceptableValueRange<int>(0, 20)));
            // Bonus starting villagers have a smaller range, 0–10, than the other per-wave counts.
            Wave3BonusCycleVillagers = config.Bind(
                "4. Continue Settlement Overtime", "Wave3BonusCycleVillagers", 1,
                new ConfigDescription("Bonus Starting Villagers for remaining Cycle granted by Grand Order III.", new AcceptableValueRange<int>(0, 10)));

            // Seal fragments are limited to 0–15. This is the only wave IV reward besides XP.
            Wave4SealFragmentsReward = config.Bind(
                "4. Continue Settlement Overtime", "Wave4SealFragmentsReward", 1,
                new ConfigDescription("Base (1.0x Settler) Cycle Seal Fragments (Shards) granted by Grand Order IV (scales with Difficulty multiplier when enabled).", new AcceptableValueRange<int>(0, 15)));

            Wave1ExpReward = config.Bind(
                "4. Continue Settlement Overtime", "Wave1ExpReward", 15,
                new ConfigDescription("Base (1.0x Settler) Smoldering City XP granted by Grand Order I (scales with Difficulty multiplier when enabled).", new AcceptableValueRange<int>(0, 300)));

            Wave2ExpReward = config.Bind(
                "4. Continue Settlement Overtime", "Wave2ExpReward", 25,
                new ConfigDescription("Base (1.0x Settler) Smoldering City XP granted by Grand Order II (scales with Difficulty multiplier when enabled).", new AcceptableValueRange<int>(0, 300)));

            Wave3ExpReward = config.Bind(
                "4. Continue Settlement Overtime", "Wave3ExpReward", 35,
                new ConfigDescription("Base (1.0x Settler) Smoldering City XP granted by Grand Order III (scales with Difficulty multiplier when enabled).", new AcceptableValueRange<int>(0, 300)));

            Wave4ExpReward = config.Bind(
                "4. Continue Settlement Overtime", "Wave4ExpReward", 45,
                new ConfigDescription("Base (1.0x Settler) Smoldering City XP granted by Grand Order IV (scales with Difficulty multiplier when enabled).", new AcceptableValueRange<int>(0, 300)));

            // Gates the excess-reputation rewards bound below, which are separate from the four
            // Grand Order waves.
            EnableOvertimeExcessReputation = config.Bind(
                "4. Continue Settlement Overtime", "EnableOvertimeExcessReputation", true,
                "Reward surplus Reputation earned past Victory (from High Resolve, Caches, Glade Events, Orders, and Perks) during Continue Settlement.");

            // Amber is the one reward here described as delivered to the Main Warehouse, rather
            // than banked or granted as XP.
            ExcessReputationAmberReward = config.Bind(
                "4. Continue Settlement Overtime", "ExcessReputationAmberReward", 5,
                new ConfigDescription("Amber delivered to Main Warehouse for each Excess Reputation Acclaim milestone in Overtime.", new AcceptableValueRange<int>(0, 200)));

            ExcessReputationBreadReward = config.Bind(
                "4. Continue Settlement Overtime", "ExcessReputationBreadReward", 1,
                new ConfigDescription("Base (1.0x Settler) Citadel Food Stockpiles banked permanently for each Excess Reputation Acclaim milestone in Overtime.", new AcceptableValueRange<int>(0, 50)));

            ExcessReputationExpReward = config.Bind(
                "4. Continue Settlement Overtime", "ExcessReputationExpReward", 5,
                new ConfigDescription("Base (1.0x Settler) Smoldering City XP granted for each Excess Reputation Acclaim milestone in Overtime (scales with Difficulty).", new AcceptableValueRange<int>(0, 100)));

            // With the default of 5, the text makes milestones 5, 10, 15 and so on into Major
            // Acclaims. A value of 1 would make every milestone Major.
            ExcessReputationBonusEveryN = config.Bind(
                "4. Continue Settlement Overtime", "ExcessReputationBonusEveryN", 5,
                new ConfigDescription("Every Nth Excess Reputation milestone triggers a Major Acclaim (+1 Wildfire Essence plus +1 Cycle Embarkation Point up to cap, then alternating Machinery or Artifact).", new AcceptableValueRange<int>(1, 20)));

            ExcessReputationEmbarkPointsCap = config.Bind(
                "4. Continue Settlement Overtime", "ExcessReputationEmbarkPointsCap", 1,
                new ConfigDescription("Max Cycle Embarkation Points earnable per settlement from Major Excess Reputation milestones (0 = unlimited). Once capped, Major Acclaim alternates between Machinery and Artifact.", new AcceptableValueRange<int>(0, 20)));

            // The text gives the nth milestone's requirement as 1.0 + (n − 1) × step. With the
            // default of 0.5, the fourth milestone needs 1.0 + 3 × 0.5 = 2.5 Reputation.
            ExcessReputationStepIncrease = config.Bind(
                "4. Continue Settlement Overtime", "ExcessReputationStepIncrease", 0.5f,
                new ConfigDescription("Extra Reputation required per subsequent Excess Reputation milestone (e.g., 0.5 = 1.0, 1.5, 2.0, 2.5...; 0.0 = flat 1.0).", new AcceptableValueRange<float>(0f, 5.0f)));

            // 5. Imperial Highways
            EnableImperialHighways = config.Bind(
                "5. Imperial Highways", "EnableImperialHighways", true,
                "Unlock Tier 4 Imperial Highways in the Roads build menu in all settlements (available anytime from Year 1).");

            // The lower bound of 0.30 means the bonus cannot be set below +30%, even though the
            // default is 0.45.
            HighwaySpeedBonus = config.Bind(
                "5. Imperial Highways", "HighwaySpeedBonus", 0.45f,
                new ConfigDescription("Villager walk speed bonus on Imperial Highways (0.45 = +45%, 1.50 = +150%, 5.00 = +500% walk speed).", new AcceptableValueRange<float>(0.30f, 5.00f)));

            // The cost is per tile, so at the default of 1 a 12-tile highway costs 12 packs; 0
            // makes highways free.
            HighwayBuildPacksCost = config.Bind(
                "5. Imperial Highways", "HighwayBuildPacksCost", 1,
                new ConfigDescription("Packs of Building Materials required per Imperial Highway tile (0 = free).", new AcceptableValueRange<int>(0, 10)));
        }
    }
}
