/*
 * Exercises the overtime phase that begins after a settlement is won and continued. Overtime
 * brings four chained grand orders whose rewards are banked once each into the meta economy and
 * the world cycle, and citadel XP that can cross several levels. It also adds milestones from
 * reputation earned beyond the win, rewritten result, decision and menu texts, and two paid
 * actions: the hearth storm ward and the hauler automaton. Overtime starts with WinAndContinue
 * followed by a slow tick. Tests that change a ModConfig value restore it in finally blocks,
 * because those values outlive a single test.
 */
using System;
using System.IO;
using System.Linq;
using ATS_API.Helpers;
using ATS_ImperialLogistics.Persistence;
using Eremite;
using Eremite.Buildings.UI;
using Eremite.Model;
using Eremite.Model.Meta;
using Eremite.Model.Orders;
using Eremite.Services;
using Eremite.Services.World;
using Eremite.View;
using Eremite.View.HUD.Orders;
using Eremite.View.HUD.Result;
using Eremite.View.Popups;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace ATS_ImperialLogistics.Tests
{
    public class OvertimeTests
    {
        /// <summary>
        /// Every order, effect and perk the mod adds is keyed by this prefix plus its own name,
        /// e.g. Prefix + "GrandOrder_Wave1".
        /// </summary>
        private const string Prefix = "com.dallatec.ats.imperiallogistics_";
        private const string Activated = "Imperial Overtime Charter Activated!";
        /// <summary>
        /// A property rather than a cached field, so each use reads whatever Current holds after
        /// the latest Host.Start.
        /// </summary>
        private static SettlementModData Data => SettlementModState.Current;

        /// <summary>A settlement won and continued, with overtime started by a slow tick.</summary>
        private static Sandbox StartOvertime()
        {
            var s = Host.Start();
            s.WinAndContinue();
            Host.SlowTick();
            return s;
        }

        /// <summary>
        /// Single throws unless exactly one order exists for the wave, so every lookup also guards
        /// against duplicate spawns.
        /// </summary>
        private static OrderState Wave(Sandbox s, int wave) => s.Orders.Orders.Single(o => o.model == Prefix + "GrandOrder_Wave" + wave);
        /// <summary>
        /// Adds reputation the way a delivered order does.
        /// </summary>
        private static void Rep(Sandbox s, float amount) => s.Reputation.AddReputationPoints(amount, ReputationChangeSource.Order, "Order delivered");

        /// <summary>
        /// Builds a fresh reputation bar tooltip trigger and returns its description, which is
        /// where milestone progress and the next major reward are shown.
        /// </summary>
        private static string Tooltip()
        {
            var trigger = new GameObject("T").AddComponent<ReputationBarTooltipTrigger>();
            trigger.SetUp(true);
            return trigger.GetDesc();
        }

        [Fact]
        public void J11_Overtime_spawns_wave_1_that_follows_storage_and_completing_it_banks_rewards_and_spawns_wave_2()
        {
            var boards = GoodsTypes.Boards.ToName();
            var s = Host.Start();
            // Wave 1's first objective follows this stock, so it starts at 7 and drops to 4 once 3
            // Boards are removed.
            s.MainStorage.goods.Add(new Good(boards, 7));
            s.WinAndContinue();
            Host.SlowTick();

            Assert.Contains(Activated, s.News.Published);
            var wave1 = Assert.Single(s.Orders.Orders);
            Assert.Equal(Prefix + "GrandOrder_Wave1", wave1.model);
            // The wave order arrives already picked, so the player does not have to choose it.
            Assert.True(wave1.picked);
            Assert.Equal(new[] { 7, 0, 0 }, wave1.objectives.Select(o => o.amount));
            s.MainStorage.goods.Remove(new Good(boards, 3));
            Host.SlowTick();
            Assert.Equal(4, wave1.objectives[0].amount);

            s.Orders.CompleteOrder(wave1);
            // 10 Bread and 15 citadel XP are wave 1's rewards; the XP is checked in the saved
            // MetaSave file, not only in memory.
            Assert.Equal(10, s.MetaEconomy.Currencies["Bread"]);
            Assert.Equal(15, (int)Host.ProfileJson(s, "MetaSave.save")["level"]["exp"]);
            Assert.Contains("Grand Order 1 Completed — Citadel Treasury Updated!", s.News.Published);
            Assert.True(Wave(s, 2).picked);
        }

        [Fact]
        public void Overtime_starts_once_after_unpausing_and_a_continued_settlement_resumes_at_the_next_wave()
        {
            var s = Host.Start();
            s.WinAndContinue();
            try
            {
                // Time scale 0 means the game is paused, and a slow tick must not start overtime
                // then.
                Time.timeScale = 0f;
                Host.SlowTick();
                Assert.Empty(s.Orders.Orders);
            }
            finally { Time.timeScale = 1f; }
            // Two ticks after unpausing must still publish the activation news only once.
            Host.SlowTick();
            Host.SlowTick();
            Assert.Single(s.News.Published, n => n == Activated);
            s.Orders.CompleteOrder(Assert.Single(s.Orders.Orders));
            s.State.SaveState();

            // The continued session is won again before start; because wave 1 is saved as done,
            // only wave 2 spawns and no activation news repeats.
            var continued = Host.Start(isNewSettlement: false, beforeStart: o => o.WinAndContinue());
            Assert.Equal(Prefix + "GrandOrder_Wave2", Assert.Single(continued.Orders.Orders).model);
            Assert.DoesNotContain(Activated, continued.News.Published);
        }

        [Fact]
        public void Each_wave_banks_its_own_rewards_once_and_wave_4_ends_the_chain()
        {
            var s = StartOvertime();
            s.Orders.CompleteOrder(Wave(s, 1));
            s.Orders.CompleteOrder(Wave(s, 1)); // a repeated completion event
            Assert.Equal(10, s.MetaEconomy.Currencies["Bread"]);
            // The repeated event spawns no second wave 2 either.
            Assert.Single(s.Orders.Orders, o => o.model == Prefix + "GrandOrder_Wave2");

            for (int wave = 2; wave <= 4; wave++) s.Orders.CompleteOrder(Wave(s, wave));
            // Wave 4 ends the chain: the extra tick spawns no fifth order, leaving the four
            // completed ones.
            Host.SlowTick();

            Assert.Equal(4, s.Orders.Orders.Count);
            // Bread sums the food of each wave that gives it; the move-on summary test below
            // splits this as 10 + 12 for waves 1 and 2 and 16 for waves 3 and 4.
            Assert.Equal(10 + 12 + 16, s.MetaEconomy.Currencies["Bread"]);
            // 3 + 4 from waves II and III, +1 from each of the 3 citadel levels the 120 XP reaches.
            Assert.Equal(3 + 4 + 3, s.MetaEconomy.Currencies["Machinery"]);
            Assert.Equal(4, s.MetaEconomy.Currencies["Artifacts"]);
            // The cycle boons land in world state: 2 preparation points, 1 extra embark villager
            // and 15 seal fragments, the last also written to WorldSave.
            Assert.Equal(2, s.WorldState.cycleEffects.bonusPreparationPoints);
            Assert.Equal(1, s.WorldState.cycleEffects.bonusEmbarkVillagers);
            Assert.Equal(15, s.WorldState.cycle.sealFragments);
            Assert.Equal(15, (int)Host.ProfileJson(s, "WorldSave.save")["cycle"]["totalSealFragments"]);
            // Each wave is recorded once in CompletedGrandOrderWaves, whatever order they finished
            // in.
            Assert.Equal(new[] { 1, 2, 3, 4 }, Data.CompletedGrandOrderWaves.OrderBy(w => w));
        }

        [Fact]
        public void Citadel_XP_crosses_levels_consuming_each_completed_levels_rewards_and_stops_at_the_last_level()
        {
            var s = StartOvertime();
            // A 200 XP reward guarantees that one completion spans several levels; the old value
            // comes back in finally.
            int oldExp = ModConfig.Wave1ExpReward.Value;
            try
            {
                ModConfig.Wave1ExpReward.Value = 200;
                // The Ironman meta config takes precedence; each level's reward is told apart by its currency.
                ((IronmanService)GameHost.IronmanService).MetaConfig = new MetaConfigModel
                {
                    levels = Enumerable.Range(1, 4).Select(l => new LevelModel
                    {
                        name = $"L{l}", expCeiling = 20 * l,
                        rewards = new[] { new MetaRewardModel { name = $"R{l}", currency = new MetaCurrency($"L{l}", 1) } }
                    }).ToArray()
                };
                s.MetaState.level.exp = 10; // target 0: taken from the level's ceiling (20)

                // Starting at 10 XP, level 1 needs only 10 more to reach its ceiling of 20, and
                // each later level needs its full ceiling.
                s.Orders.CompleteOrder(Wave(s, 1));

                // 10 + 40 + 60 fill levels 1..3; the last level takes no more.
                Assert.Equal(3, s.MetaState.level.level);
                // Each crossed level paid its own reward once: L1 to L3 appear next to wave 1's
                // Bread, L4 does not.
                Assert.Equal(new[] { "Bread", "L1", "L2", "L3" }, s.MetaEconomy.Currencies.Keys.OrderBy(k => k));
                // Only the 110 XP actually used is banked, not the configured 200; the level index
                // is 3 while the news reads Level 4, so the message counts from one.
                Assert.Equal(110, Data.OvertimeBankedExp);
                Assert.Equal(3, Data.OvertimeLevelsGained);
                Assert.Contains("Smoldering City Level Up — Level 4!", s.News.Published);
            }
            finally { ModConfig.Wave1ExpReward.Value = oldExp; }
        }

        [Fact]
        public void Nothing_happens_outside_overtime_before_a_win_or_once_the_settlement_is_lost()
        {
            // A settlement that has not been won gets no overtime orders, even after a slow tick.
            var unfinished = Host.Start();
            Host.SlowTick();
            Assert.Empty(unfinished.Orders.Orders);
            Assert.DoesNotContain(Activated, unfinished.News.Published);
            AssertNoOvertime(unfinished);

            var lost = StartOvertime();
            // Marking the game lost after overtime began switches every feature off again.
            lost.State.gameObjectives.hasLost = true;
            AssertNoOvertime(lost);
        }

        /// <summary>
        /// Checks that overtime is inert: reputation adds no excess progress or milestone, the
        /// abandon prompt keeps the game's text, and the hearth panel has no storm ward button.
        /// </summary>
        private static void AssertNoOvertime(Sandbox s)
        {
            Rep(s, 5f);
            Assert.Equal(0f, Data.OvertimeExcessReputationProgress);
            Assert.Equal(0, Data.OvertimeExcessReputationMilestones);
            Assert.Equal("Leave this settlement?", new GameObject("Menu").AddComponent<GameMenuPopup>().GetAbandonPopupDesc());
            var panel = s.CreatePanel<HearthPanel>("HearthPanel");
            panel.Show(s.Hearth);
            Assert.Null(Host.Button(panel, "BtnLightWard"));
        }

        [Fact]
        public void J12_Excess_reputation_in_overtime_reaches_a_milestone_and_resolve_progress_shows_in_the_tooltip()
        {
            var s = StartOvertime();
            // The first milestone threshold is 1.0, so 1 reputation reaches it and pays 5 Amber
            // and 1 Bread.
            Rep(s, 1f);
            Assert.Equal(1, Data.OvertimeExcessReputationMilestones);
            Assert.Equal(5, s.MainStorage.GetAmount(GoodsTypes.Amber.ToName()));
            Assert.Equal(1, s.MetaEconomy.Currencies["Bread"]);
            Assert.Contains("Imperial Acclaim #1 (Excess Reputation)", s.News.Published);

            // Advancing 0.1 s and running the calculator adds reputation from resolve above the
            // threshold.
            PlayerLoop.Step(0.1f);
            new ResolveReputationCalculator().Update();
            // Humans at resolve 30, threshold 20: (30 - 20) x 6 villagers x 0.001 = 0.06 rep/s, for 0.1 s.
            Assert.Equal(0.006f, Data.OvertimeExcessReputationProgress, 4);
            var tooltip = Tooltip();
            // 0.006 shows rounded as 0.01 against the next threshold of 1.5, which is 0% of the
            // way to milestone #2.
            Assert.Contains("1 earned (0.01/1.5 Rep, 0% to #2)", tooltip);
            // The per-minute rate is 0.06 rep/s × 60 = 3.60.
            Assert.Contains("+3.60 / min", tooltip);
        }

        [Fact]
        public void Excess_reputation_thresholds_rise_by_the_step_and_the_remainder_carries_over()
        {
            var s = StartOvertime();
            // Thresholds start at 1.0 and rise by 0.5 each: 1.0, 1.5, 2.0.
            Rep(s, 0.75f);
            Assert.Equal(0, Data.OvertimeExcessReputationMilestones);
            Rep(s, 2f); // 2.75 crosses 1.0 and 1.5
            Assert.Equal(2, Data.OvertimeExcessReputationMilestones);
            // The remainder carries over: 2.75 - 1.0 - 1.5 = 0.25 toward the 2.0 threshold.
            Assert.Equal(0.25f, Data.OvertimeExcessReputationProgress);
            Rep(s, 1.5f); // 1.75 < 2.0
            Assert.Equal(2, Data.OvertimeExcessReputationMilestones);
            Rep(s, 0.25f); // exactly 2.0
            Assert.Equal(3, Data.OvertimeExcessReputationMilestones);
            Assert.Equal(0f, Data.OvertimeExcessReputationProgress);
            Rep(s, -3f); // losses never count
            Assert.Equal(0f, Data.OvertimeExcessReputationProgress);
            // Three milestones at 5 Amber each give 15.
            Assert.Equal(15, s.MainStorage.GetAmount(GoodsTypes.Amber.ToName()));
        }

        [Fact]
        public void Every_Nth_milestone_is_major_granting_embark_points_up_to_the_cap_then_machinery_and_artifacts_in_turn()
        {
            var s = StartOvertime();
            int oldN = ModConfig.ExcessReputationBonusEveryN.Value, oldExp = ModConfig.ExcessReputationExpReward.Value;
            float oldStep = ModConfig.ExcessReputationStepIncrease.Value;
            try
            {
                // Every 2nd milestone is major and the step is 0, so every threshold is 1.0 and 6
                // reputation gives exactly 6 milestones.
                ModConfig.ExcessReputationBonusEveryN.Value = 2;
                ModConfig.ExcessReputationStepIncrease.Value = 0f;
                ModConfig.ExcessReputationExpReward.Value = 0; // keeps level-up rewards out of the Machinery count

                Rep(s, 6f); // majors #2, #4, #6: embark point (cap 1), then Machinery, then Artifact
                Assert.Equal(6, Data.OvertimeExcessReputationMilestones);
                Assert.Equal(1, s.WorldState.cycleEffects.bonusPreparationPoints);
                Assert.Equal(1, s.MetaEconomy.Currencies["Machinery"]);
                Assert.Equal(1, s.MetaEconomy.Currencies["Artifacts"]);
                // Wildfire starts at 6 and each of the three majors adds one.
                Assert.Equal(6 + 3, s.MainStorage.GetAmount(Sandbox.Wildfire));
                Assert.Contains("Grand Imperial Acclaim #2 (Excess Reputation!)", s.News.Published);

                // The tooltip previews the next major (#8), and #8 grants what it showed.
                Assert.Contains("Major Acclaim (+1 Wildfire Essence & +1 Machinery) in 2 milestones.", Tooltip());
                // Two more milestones reach #8; the embark point is already at its cap of 1, so
                // the rotation lands on Machinery again.
                Rep(s, 2f);
                Assert.Equal(2, s.MetaEconomy.Currencies["Machinery"]);
                Assert.Equal(1, s.WorldState.cycleEffects.bonusPreparationPoints);
            }
            finally
            {
                ModConfig.ExcessReputationBonusEveryN.Value = oldN;
                ModConfig.ExcessReputationStepIncrease.Value = oldStep;
                ModConfig.ExcessReputationExpReward.Value = oldExp;
            }
        }

        [Fact]
        public void J13_Overtime_texts_show_live_rewards_victory_and_continue_texts_and_move_on_flushes_the_state()
        {
            var s = StartOvertime();
            ((BiomeService)GameHost.BiomeService).Difficulty.rewardsMultiplier = 2f;
            // With the difficulty multiplier at 2, wave 1's 10 food and 15 XP are described as 20
            // and 30, read live when the text is built.
            var reward1 = s.Settings.GetEffect(Prefix + "ImperialCharter_Reward1");
            Assert.Equal("Grants +1 Wildfire Essence, +2 Parts, and banks +20 Citadel Food Stockpiles & +30 Citadel XP (2.00x Difficulty) on delivery.", reward1.Description);

            var result = new GameObject("Result").AddComponent<GameResultPopup>();
            // A won result (true) gets the overtime continue text in place of the game's.
            result.SetUpDynamicTexts(true);
            Assert.StartsWith("You can continue to play on this map", result.Description);

            var decision = new GameObject("Decision").AddComponent<DecisionPopup>();
            // The popup is recognised by the game's continue-popup description, so its title and
            // text are replaced.
            decision.Show("Continue?", TextsService.Texts["GameUI_GameResult_Won_ContinuePopup_Description"]);
            Assert.Equal("ENTER IMPERIAL OVERTIME?", decision.ShownTitle);
            Assert.Contains("4 Grand Orders", decision.ShownDescription);

            var menu = new GameObject("Menu").AddComponent<GameMenuPopup>();
            Assert.Equal("Leave this settlement?\n<size=85%><color=#FFD966><b>Imperial Overtime:</b></color> 0/4 Charters completed.</size>", menu.GetAbandonPopupDesc());
            // MetaSave is deleted so the check below shows that MoveOn writes it again.
            File.Delete(Path.Combine(s.Profiles.Folder, "MetaSave.save"));
            Rep(s, 0.5f); // below a milestone: only marked dirty
            // MoveOn flushes the dirty state: 0.5 progress reaches the state file although no
            // milestone fired.
            menu.MoveOn();
            Assert.Equal(0.5f, (float)Host.ProfileJson(s, "ImperialLogistics_SettlementState.json")["OvertimeExcessReputationProgress"]);
            Assert.True(File.Exists(Path.Combine(s.Profiles.Folder, "MetaSave.save")));
            Assert.True(Host.Logged("Moving On to World Map — 0/4 Grand Orders completed"));
        }

        [Fact]
        public void Other_popups_and_a_lost_result_keep_the_game_texts()
        {
            // Unrelated popups and a lost result keep the game's own texts untouched.
            Host.Start();
            var decision = new GameObject("Decision").AddComponent<DecisionPopup>();
            decision.Show("Demolish?", "Deeds are paused.");
            Assert.Equal(("Demolish?", "Deeds are paused."), (decision.ShownTitle, decision.ShownDescription));

            var result = new GameObject("Result").AddComponent<GameResultPopup>();
            result.SetUpDynamicTexts(false);
            // The lost description stays the raw text key.
            Assert.Equal("GameUI_GameResult_Lost_Desc", result.Description);
        }

        [Fact]
        public void Move_on_summary_lists_banked_totals_and_backfills_waves_of_older_saves()
        {
            var s = StartOvertime();
            var menu = new GameObject("Menu").AddComponent<GameMenuPopup>();
            // Waves 1 and 2 bank 10 + 12 Food, and their 40 XP is enough for one citadel level.
            s.Orders.CompleteOrder(Wave(s, 1));
            s.Orders.CompleteOrder(Wave(s, 2));
            var desc = menu.GetAbandonPopupDesc();
            Assert.StartsWith("Leave this settlement?\n", desc);
            Assert.Contains("Imperial Overtime — 2/4 Charters (1.00x Difficulty)", desc);
            Assert.Contains("Citadel Banked:</b> +22 Food, +3 Machinery, +40 XP (+1 Lv)", desc);
            Assert.Contains("Cycle Boons:</b> +1 Embarkation Pt", desc);

            // An older save recorded only the completed waves, no banked totals.
            StartOvertime();
            // A fresh session holding only wave numbers acts like an older save; the summary then
            // works out waves 3 and 4's totals from their rewards alone.
            Data.CompletedGrandOrderWaves.UnionWith(new[] { 3, 4 });
            desc = menu.GetAbandonPopupDesc();
            Assert.Contains("Citadel Banked:</b> +16 Food, +4 Machinery, +4 Artifacts", desc);
            Assert.Contains("Cycle Boons:</b> +15 Seal Fragments, +1 Embarkation Pt, +1 Starting Villager", desc);
        }

        [Fact]
        public void J14_Lighting_a_storm_ward_pays_and_lowers_hostility_and_removing_the_hearth_gives_it_back()
        {
            var s = StartOvertime();
            var panel = s.CreatePanel<HearthPanel>("HearthPanel");
            panel.Show(s.Hearth);
            // Lighting costs 10 Building Packs and 2 Wildfire Essence and lowers hostility by 45
            // through a perk.
            Host.Click(panel, "BtnLightWard");

            Assert.Equal(30 - 10, s.MainStorage.GetAmount(Sandbox.BuildPacks));
            Assert.Equal(6 - 2, s.MainStorage.GetAmount(Sandbox.Wildfire));
            Assert.Equal(-45, s.Hostility.Points);
            Assert.Equal(1, s.State.effects.perks[Prefix + "HearthStormWard_Effect"]);
            Assert.NotNull(Host.Button(panel, "BtnWardActive"));

            // Removing the hearth gives back the 45, removes the perk and forgets the hearth.
            s.Hearth.OnRemoved();
            Assert.Equal(0, s.Hostility.Points);
            Assert.Empty(s.State.effects.perks);
            Assert.DoesNotContain(s.Hearth.Id, Data.StormWardHearths);
        }

        [Fact]
        public void A_lit_ward_keeps_the_reduction_it_was_lit_with_after_the_setting_changes()
        {
            var s = StartOvertime();
            int old = ModConfig.HearthStormWardHostilityReduction.Value;
            try
            {
                var panel = s.CreatePanel<HearthPanel>("HearthPanel");
                panel.Show(s.Hearth);
                Host.Click(panel, "BtnLightWard");
                // Raising the setting to 100 after lighting must not change a ward that is already
                // lit.
                ModConfig.HearthStormWardHostilityReduction.Value = 100;

                panel.Show(s.Hearth);
                // The ward keeps its stored 45: the label shows it and removal gives back exactly
                // that, so hostility returns to 0.
                Assert.Contains("(-45 Hostility)", Host.Label(Host.Button(panel, "BtnWardActive")));
                s.Hearth.OnRemoved();
                Assert.Equal(0, s.Hostility.Points);
            }
            finally { ModConfig.HearthStormWardHostilityReduction.Value = old; }
        }

        [Fact]
        public void J15_Deploying_a_hauler_automaton_pays_raises_capacity_and_range_and_spawns_it_for_the_storage()
        {
            var s = Host.Start(); // no overtime needed
            var panel = s.CreatePanel<StoragePanel>("StoragePanel");
            panel.Show(s.MainStorage);
            // Deploying costs 8 Building Packs, 6 Trade Packs and 1 Wildfire Essence, and adds 5
            // worker capacity and 5 range to the storage.
            Host.Click(panel, "BtnDeployAutomaton");

            Assert.Equal(30 - 8, s.MainStorage.GetAmount(Sandbox.BuildPacks));
            Assert.Equal(20 - 6, s.MainStorage.GetAmount(Sandbox.TradePacks));
            Assert.Equal(6 - 1, s.MainStorage.GetAmount(Sandbox.Wildfire));
            Assert.Equal(5, s.MainStorage.UpgradableState.workersExtraCapacity);
            Assert.Equal(5, s.MainStorage.state.extraRange);
            // Exactly one automaton is spawned and bound to the main storage, and the deploy
            // button gives way to an active label.
            var (model, building) = Assert.Single(s.Automatons.Spawned);
            Assert.Equal("Hauler Automaton", model.Name);
            Assert.Same(s.MainStorage, building);
            Assert.Null(Host.Button(panel, "BtnDeployAutomaton"));
            Assert.NotNull(Host.Button(panel, "BtnAutomatonActive"));
        }
    }
}
