/*
 * These xUnit tests drive a sandboxed settlement: each starts with Host.Start, opens the workshop,
 * camp or hut panel, clicks buttons by name and then checks stored goods, recipe models and the
 * sets in SettlementModState.Current. Expected stock is written as starting amount minus cost, so
 * 30 - 4 means four building packs were paid. The first two tests check the star-grade recipe
 * clones built at start-up. The middle tests check that purchases charge the full price or nothing
 * at all. The last tests check how slow ticks relocate camps and huts.
 */
using System.Linq;
using ATS_API.Helpers;
using ATS_ImperialLogistics.Persistence;
using Eremite;
using Eremite.Buildings;
using Eremite.Buildings.UI;
using Eremite.MapObjects;
using UnityEngine;
using Xunit;

namespace ATS_ImperialLogistics.Tests
{
    public class WorkshopAndCampTests
    {
        /// <summary>
        /// Clone recipe names start with the plugin GUID and an underscore. The tests add a suffix
        /// such as Biscuits_ImpG1 to look a clone up.
        /// </summary>
        private const string Clone = Plugin.PluginGuid + "_";

        private static WorkshopRecipeModel Recipe(Sandbox s, string name) => s.Settings.GetWorkshopRecipe(name);
        private static int Stored(Sandbox s, string good) => s.MainStorage.GetAmount(good);

        /// <summary>
        /// Show must run before Host.Button or Host.Click, because the buttons are found by name on
        /// the panel that Show has filled.
        /// </summary>
        private static WorkshopPanel ShowWorkshop(Sandbox s)
        {
            var panel = s.CreatePanel<WorkshopPanel>("WorkshopPanel");
            panel.Show(s.Workshop);
            return panel;
        }

        private static CampPanel ShowCamp(Sandbox s)
        {
            var panel = s.CreatePanel<CampPanel>("CampPanel");
            panel.Show(s.Camp);
            return panel;
        }

        /// <summary>
        /// Replaces the whole fuel list with new trees at the given fields, so any earlier tree is
        /// dropped. The new trees have no State assigned.
        /// </summary>
        private static void SetTrees(Sandbox s, params (int x, int y)[] fields)
            => s.Resources.AvailableResources[Sandbox.Fuel] = fields.Select(f => new NaturalResource { Field = new Vector2Int(f.x, f.y) }).ToList();

        /// <summary>
        /// True as soon as any fuel resource passes s.Resources.InDistance for the camp. It ignores
        /// camp mode and glade marks.
        /// </summary>
        private static bool TreeInReach(Sandbox s) => s.Resources.AvailableResources[Sandbox.Fuel].Any(t => s.Resources.InDistance(s.Camp, t));

        [Fact]
        public void J6_Star_grade_clones_are_registered_on_init()
        {
            var s = Host.Start();

            // Planks 1* and Packs 1* and Barrels 1* get 2*,3* (2 each), Biscuits 0* gets 1*..3* (3), Pie 2* gets 3* (1)
            // and, having no 1* recipe anywhere, a downscaled 1* base with its own 2*,3* chain (3).
            var clones = s.Settings.workshopsRecipes.Where(r => r.Name.StartsWith(Clone) && r.Name.Contains("_Imp")).ToList();
            // 2 + 2 + 3 + 2 + 1 + 3 = 13 clones. The logged count is built from the same list, so
            // the log line and the recipe registry must agree.
            Assert.Equal(2 + 2 + 3 + 2 + 1 + 3, clones.Count);
            Assert.True(Host.Logged($"WorkshopMasteryManager registered {clones.Count} stepped star-upgrade recipes."));

            // Biscuits has clones for all three grades because its source is 0*.
            Assert.Equal(new[] { 1, 2, 3 }, new[] { "Biscuits_ImpG1", "Biscuits_ImpG2", "Biscuits_ImpG3" }.Select(n => Recipe(s, Clone + n).grade.level));
            // The downscaled Pie base chain puts the G2 and G3 suffixes after the base name rather
            // than after the plain recipe name.
            Assert.Equal(new[] { 1, 2, 3 }, new[] { "Pie_ImpBaseG1", "Pie_ImpBaseG1_ImpG2", "Pie_ImpBaseG1_ImpG3" }.Select(n => Recipe(s, Clone + n).grade.level));
            // A separate 3* clone is also made directly from the 2* Pie source.
            Assert.Equal(3, Recipe(s, Clone + "Pie_ImpG3").grade.level);
        }

        [Fact]
        public void Grade_clones_step_time_inputs_and_output_and_leave_the_source_untouched()
        {
            var s = Host.Start();

            // 25s x 0.82 = 20.5 rounds half-to-even to 20; no 1-amount input can be cut, so the output gains one.
            var biscuits1 = Recipe(s, Clone + "Biscuits_ImpG1");
            Assert.Equal(20f, biscuits1.productionTime);
            Assert.Equal(new[] { 1, 1 }, biscuits1.requiredGoods.SelectMany(g => g.goods).Select(g => g.amount));
            Assert.Equal(3, biscuits1.producedGood.amount);
            // The vanilla recipe keeps 25 s and 2 output, so cloning must not change the source
            // model.
            var biscuits = Recipe(s, "Biscuits");
            Assert.Equal(25f, biscuits.productionTime);
            Assert.Equal(2, biscuits.producedGood.amount);

            // 40s -> 33s; every 2 is cut to 1, so the output stays.
            var packs2 = Recipe(s, Clone + "Building_Packs_ImpG2");
            // 40 × 0.82 = 32.8, which rounds to 33.
            Assert.Equal(33f, packs2.productionTime);
            Assert.All(packs2.requiredGoods.SelectMany(g => g.goods), g => Assert.Equal(1, g.amount));
            Assert.Equal(1, packs2.producedGood.amount);

            // Each step is cut from the previous clone: 3 wood -> 2 -> 1.
            Assert.Equal(1, Recipe(s, Clone + "Planks_from_Wood_ImpG3").requiredGoods[0].goods[0].amount);
            // The vanilla source still needs 3 wood even after two cut clones are made from it.
            Assert.Equal(3, Recipe(s, "Planks from Wood").requiredGoods[0].goods[0].amount);

            // The downscaled 1* base of a 2*-only good: time and inputs x1.2, inputs rounded up, output kept.
            var pieBase = Recipe(s, Clone + "Pie_ImpBaseG1");
            // Rounding up means any fractional input amount becomes the next whole number, while
            // the produced amount is kept as it is.
            Assert.Equal(36f, pieBase.productionTime);
            Assert.Equal(4, pieBase.requiredGoods[0].goods[0].amount);
            Assert.Equal(2, pieBase.producedGood.amount);
        }

        [Fact]
        public void J7_Unlock_fourth_recipe_from_the_workshop_dock()
        {
            var s = Host.Start();
            var panel = ShowWorkshop(s);
            string barrels = GoodsTypes.Vessel_Barrels.ToName();
            // Before purchase, the button label names the barrels good and its 1* grade.
            Assert.Contains($"Unlock {barrels} (1*)", Host.Label(Host.Button(panel, "BtnUnlockFourth")));

            Host.Click(panel, "BtnUnlockFourth");

            // Unlocking the fourth recipe costs 4 building packs.
            Assert.Equal(30 - 4, Stored(s, Sandbox.BuildPacks));
            Assert.Equal(4, s.Workshop.state.recipes.Count);
            // The new fourth slot at index 3 uses the vanilla Barrels model, not a clone.
            Assert.Equal("Barrels", s.Workshop.state.recipes[3].model);
            Assert.Contains(s.Workshop.Id, SettlementModState.Current.FourthRecipeUnlockedWorkshops);
            // After the unlock, the button disappears and an upgrade button for the new recipe
            // takes its place.
            Assert.Null(Host.Button(panel, "BtnUnlockFourth"));
            Assert.NotNull(Host.Button(panel, "BtnUpg_" + barrels));
        }

        [Fact]
        public void J8_Upgrade_a_recipe_one_star_keeping_ingredient_choices()
        {
            var s = Host.Start();
            var packs = s.Workshop.state.recipes[1];
            // These ingredient choices are made before upgrading so the test can check that they
            // survive the model swap.
            packs.ingredients[1][0].allowed = false;
            packs.ingredients[1][2].priority = 3;
            var panel = ShowWorkshop(s);

            Host.Click(panel, "BtnUpg_" + Sandbox.BuildPacks);

            // The upgrade changes the model on the same recipe state object rather than replacing
            // it. This is why the choices stay.
            Assert.Same(packs, s.Workshop.state.recipes[1]);
            Assert.Equal(Clone + "Building_Packs_ImpG2", packs.model);
            // The 1* to 2* step costs 5 building packs and 3 trade packs.
            Assert.Equal((30 - 5, 20 - 3), (Stored(s, Sandbox.BuildPacks), Stored(s, Sandbox.TradePacks)));
            Assert.False(packs.ingredients[1][0].allowed);
            Assert.True(packs.ingredients[1][1].allowed);
            Assert.Equal(3, packs.ingredients[1][2].priority);
            // The kept alternative now uses the clone's amount of 1.
            Assert.Equal(1, packs.ingredients[1][2].good.amount);
            // The map lets a clone name be traced back to its vanilla recipe name.
            Assert.Equal("Building Packs", SettlementModState.Current.CloneToVanillaRecipeMap[packs.model]);
        }

        [Fact]
        public void Upgrades_walk_one_star_per_click_refuse_when_unaffordable_and_stop_at_three_stars()
        {
            var s = Host.Start();
            var planks = s.Workshop.state.recipes[0];
            // Disables the only alternative in slot 0.
            planks.ingredients[0][0].allowed = false;
            var panel = ShowWorkshop(s);
            string button = "BtnUpg_" + Sandbox.Planks;

            Host.Click(panel, button);
            Assert.Equal(Clone + "Planks_from_Wood_ImpG2", planks.model);
            // The only alternative of a slot left disabled is turned back on.
            Assert.True(planks.ingredients[0][0].allowed);

            // 2* -> 3* costs 6 trade packs and 1 wildfire essence: without the essence nothing is paid.
            Host.SetStock(s, Sandbox.Wildfire, 0);
            Host.Click(panel, button);
            Assert.Equal(Clone + "Planks_from_Wood_ImpG2", planks.model);
            // Only the 3 trade packs from the first click are gone. The refused click took
            // nothing.
            Assert.Equal(20 - 3, Stored(s, Sandbox.TradePacks));

            Host.SetStock(s, Sandbox.Wildfire, 1);
            Host.Click(panel, button);
            Assert.Equal(Clone + "Planks_from_Wood_ImpG3", planks.model);
            Assert.Equal((20 - 3 - 6, 0), (Stored(s, Sandbox.TradePacks), Stored(s, Sandbox.Wildfire)));
            // At 3* the upgrade button is removed, and the max button is shown but cannot be
            // clicked.
            Assert.Null(Host.Button(panel, button));
            Assert.False(Host.Button(panel, "BtnMax_" + Sandbox.Planks).interactable);
        }

        [Fact]
        public void A_refused_purchase_pays_nothing_and_changes_nothing()
        {
            var s = Host.Start();
            Host.SetStock(s, Sandbox.BuildPacks, 3);
            var workshopPanel = ShowWorkshop(s);
            // 3 building packs are below the 4 needed, so the button is disabled.
            Assert.False(Host.Button(workshopPanel, "BtnUnlockFourth").interactable);
            // The click is forced anyway to prove the purchase path also refuses, not just the
            // button state.
            Host.Click(workshopPanel, "BtnUnlockFourth");
            Assert.Equal(3, Stored(s, Sandbox.BuildPacks));
            Assert.Equal(3, s.Workshop.state.recipes.Count);
            Assert.Empty(SettlementModState.Current.FourthRecipeUnlockedWorkshops);

            // Carts: the trade packs are there but the essence is not, so neither is taken.
            Host.SetStock(s, Sandbox.Wildfire, 0);
            var campPanel = ShowCamp(s);
            Host.Click(campPanel, "BtnUpgradeCarts");
            Assert.Equal(20, Stored(s, Sandbox.TradePacks));
            // The cart upgrade is refused as a whole: no capacity is added, no camp is recorded,
            // and the button stays offered.
            Assert.Equal(0, s.Camp.UpgradableState.workersExtraCapacity);
            Assert.Empty(SettlementModState.Current.CartUpgradedCamps);
            Assert.NotNull(Host.Button(campPanel, "BtnUpgradeCarts"));
        }

        [Fact]
        public void J9_Camp_dock_unlocks_pauses_moves_and_buys_carts()
        {
            var s = Host.Start();
            var panel = ShowCamp(s);

            // Unlocking auto-move for the camp costs 3 building packs.
            Host.Click(panel, "BtnUnlockAutoMove");
            Assert.Equal(30 - 3, Stored(s, Sandbox.BuildPacks));
            Assert.Contains(s.Camp.Id, SettlementModState.Current.AutoMoveUnlockedCamps);
            Assert.Null(Host.Button(panel, "BtnUnlockAutoMove"));

            // Each toggle adds the camp to the paused set or removes it, and the label switches
            // between PAUSED and ACTIVE.
            Host.Click(panel, "BtnToggleAutoMove");
            Assert.Contains(s.Camp.Id, SettlementModState.Current.AutoMovePausedCamps);
            Assert.Contains("PAUSED", Host.Label(Host.Button(panel, "BtnToggleAutoMove")));
            Host.Click(panel, "BtnToggleAutoMove");
            Assert.Empty(SettlementModState.Current.AutoMovePausedCamps);
            Assert.Contains("ACTIVE", Host.Label(Host.Button(panel, "BtnToggleAutoMove")));

            Host.Click(panel, "BtnMoveNow");
            // The camp starts at field (8,8). Moving now must leave that field for one with a tree
            // in reach.
            Assert.NotEqual(new Vector2Int(8, 8), s.Camp.Field);
            Assert.True(TreeInReach(s));

            Host.Click(panel, "BtnUpgradeCarts");
            // Carts cost 4 trade packs and 1 wildfire essence. They grant 5 extra worker capacity
            // and a 0.2 production rate bonus.
            Assert.Equal((20 - 4, 6 - 1), (Stored(s, Sandbox.TradePacks), Stored(s, Sandbox.Wildfire)));
            Assert.Equal((5, 0.2f), (s.Camp.UpgradableState.workersExtraCapacity, s.Camp.UpgradableState.productionRateBonus));
            Assert.NotNull(Host.Button(panel, "BtnCartsOwned"));

            var hutPanel = s.CreatePanel<GathererHutPanel>("GathererHutPanel");
            hutPanel.Show(s.Hut);
            Host.Click(hutPanel, "BtnUnlockAutoMove");
            // The hut unlock costs 4 building packs, taken from the 27 left after the camp unlock.
            Assert.Equal(27 - 4, Stored(s, Sandbox.BuildPacks));
            Assert.Contains(s.Hut.Id, SettlementModState.Current.AutoMoveUnlockedCamps);
        }

        [Fact]
        public void J10_Slow_tick_moves_unlocked_idle_camp_and_hut_to_resources()
        {
            var s = Host.Start();
            // Unlocks go straight into the state here, skipping the purchase, so only the tick
            // logic is tested.
            SettlementModState.Current.AutoMoveUnlockedCamps.UnionWith(new[] { s.Camp.Id, s.Hut.Id });

            Host.SlowTick();

            Assert.True(TreeInReach(s));
            // A single slow tick makes exactly one move.
            Assert.Equal(1, s.Camp.MovesCount);
            Assert.True(s.Deposits.InDistance(s.Hut, s.Deposits.AvailableDeposits[Sandbox.Raw1][0]));
            Assert.Contains("Woodcutters Camp relocated to fresh resources", s.News.Published);
            Assert.Contains("Gatherers Hut relocated to fresh resources", s.News.Published);

            // The camp mode picks the trees that count: a marked glade-edge tree in reach, plain trees far away.
            foreach (var (mode, moves) in new[] { (CampMode.GladeEdgesOnly, false), (CampMode.OutsideGladeOnly, true) })
            {
                // Each mode gets a fresh sandbox so the runs do not affect each other.
                s = Host.Start();
                SettlementModState.Current.AutoMoveUnlockedCamps.Add(s.Camp.Id);
                s.Camp.state.mode = mode;
                SetTrees(s, (11, 9), (34, 30), (35, 30), (36, 30));
                // Only the first tree, at (11,9), is a marked glade edge. GladeEdgesOnly counts
                // it, so the camp stays. OutsideGladeOnly ignores it and sees only the far trees
                // near (35,30), so the camp moves.
                s.Resources.AvailableResources[Sandbox.Fuel][0].State = new NaturalResourceState { isGladeEdge = true, isMarked = true };
                Host.SlowTick();
                Assert.Equal(moves, s.Camp.Field != new Vector2Int(8, 8));
            }
        }

        [Fact]
        public void A_resource_in_reach_keeps_camp_and_hut_but_a_fringe_tree_moves_the_camp()
        {
            var s = Host.Start();
            SettlementModState.Current.AutoMoveUnlockedCamps.UnionWith(new[] { s.Camp.Id, s.Hut.Id });
            // Camp centre (9,9), reach 6, fringe beyond 6 x 0.85 = 5.1; hut centre (11,41), reach 5.
            SetTrees(s, (11, 9), (34, 30), (35, 30), (36, 30));
            // Places a deposit at (12,41) next to the hut at (10,40), so the hut has a resource in
            // reach and stays.
            s.Deposits.AvailableDeposits[Sandbox.Raw1].Add(new ResourceDeposit { Field = new Vector2Int(12, 41), good = s.Settings.GetGood(Sandbox.Raw1), State = new ResourceDepositState { id = 2 } });

            Host.SlowTick();
            Assert.Equal(new Vector2Int(8, 8), s.Camp.Field);
            Assert.Equal(new Vector2Int(10, 40), s.Hut.Field);

            // Tree centre (14.5,8.5) is 5.52 away: still in reach, but on the fringe.
            s.Resources.AvailableResources[Sandbox.Fuel][0].Field = new Vector2Int(14, 8);
            Host.SlowTick();
            Assert.NotEqual(new Vector2Int(8, 8), s.Camp.Field);
            // The hut's deposit is unchanged, so only the camp moves.
            Assert.Equal(new Vector2Int(10, 40), s.Hut.Field);
        }

        [Fact]
        public void A_paused_or_cooling_down_camp_is_not_moved()
        {
            var s = Host.Start();
            SettlementModState.Current.AutoMoveUnlockedCamps.Add(s.Camp.Id);
            // Unlocked but paused, so the first tick leaves the camp at (8,8).
            SettlementModState.Current.AutoMovePausedCamps.Add(s.Camp.Id);
            Host.SlowTick();
            Assert.Equal(new Vector2Int(8, 8), s.Camp.Field);

            // Clearing the pause lets the next tick move the camp. That move starts the cooldown.
            SettlementModState.Current.AutoMovePausedCamps.Clear();
            Host.SlowTick();
            var moved = s.Camp.Field;
            Assert.NotEqual(new Vector2Int(8, 8), moved);

            // Trees gone far away again: the camp waits out its 18 s cooldown before the next move.
            SetTrees(s, (50, 50), (51, 50), (50, 51));
            // This tick comes inside the cooldown, so the camp stays even though no tree is in
            // reach.
            Host.SlowTick();
            Assert.Equal(moved, s.Camp.Field);
            // After 16 s of PlayerLoop.Run the camp has moved a second time. So within that run
            // the cooldown must end and a tick must move the camp.
            PlayerLoop.Run(16f);
            Assert.True(TreeInReach(s));
            Assert.Equal(2, s.Camp.MovesCount);
        }
    }
}
