/*
 * Covers the slow-tick supply chain logic on a workshop making Planks from Wood, Building Packs
 * and Biscuits. Intermediate recipes are capped by how many active recipes consume them, and
 * player limits are respected. Raw food and fuel ingredients pause at a stock floor and lift only
 * at a higher point; manual overrides and the master switch take precedence, and ingredients are
 * ranked by stock per craft. Each test sets stock or recipe state through Host, runs
 * Host.SlowTick, then reads the recipe and ingredient states and the lists in
 * SettlementModState.Current.
 */
using System.Linq;
using ATS_ImperialLogistics.Persistence;
using Eremite;
using Eremite.Buildings;
using Eremite.Buildings.UI;
using Eremite.Model;
using UnityEngine;
using Xunit;

namespace ATS_ImperialLogistics.Tests
{
    public class SupplyChainTests
    {
        private const string PlanksRecipe = "Planks from Wood", Packs = "Building Packs", Biscuits = "Biscuits";

        /// <summary>
        /// First throws when the workshop has no recipe of that name.
        /// </summary>
        private static WorkshopRecipeState Recipe(Workshop workshop, string model) => workshop.state.recipes.First(r => r.model == model);
        /// <summary>
        /// The set index picks one of the recipe's ingredient slots; for Building Packs slot 1
        /// holds the Berries, Meat and Resin alternatives.
        /// </summary>
        private static IngredientState Ing(Sandbox s, string model, int set, string good) => Recipe(s.Workshop, model).ingredients[set].First(i => i.good.name == good);

        /// <summary>Raw food at its floor of 25 (Berries 10 + Meat 15) and no Resin to fall back on.</summary>
        private static Sandbox StartAtFoodFloor()
        {
            var s = Host.Start();
            Host.SetStock(s, Sandbox.Raw1, 10);
            Host.SetStock(s, Sandbox.Raw2, 15);
            // With Resin at 0 the only non-food alternative is gone, so guarding food cannot fall
            // back on it.
            Host.SetStock(s, Sandbox.Resin, 0);
            return s;
        }

        [Fact]
        public void J3_Slow_tick_caps_an_intermediate_recipe_by_its_active_consumers()
        {
            var s = Host.Start();
            Host.SlowTick();

            // Planks: base 25 + 1 consumer (Building Packs) x 10; the automatic cap is not a player lock.
            var planks = Recipe(s.Workshop, PlanksRecipe);
            Assert.Equal(35, planks.limit);
            Assert.False(planks.isLimitLocal);
            Assert.Equal(0, Recipe(s.Workshop, Biscuits).limit);
            // The automatic caps add nothing to either player lock list.
            Assert.Empty(SettlementModState.Current.PlayerLockedRecipeLimits);
            Assert.Empty(SettlementModState.Current.PlayerLockedGlobalProductLimits);
        }

        [Fact]
        public void Inactive_recipes_and_sleeping_workshops_are_not_consumers()
        {
            var s = Host.Start();
            var packs = Recipe(s.Workshop, Packs);
            // An inactive Packs recipe no longer counts as a consumer, so Planks falls back to the
            // base 25.
            packs.active = false;
            Host.SlowTick();
            Assert.Equal(25, Recipe(s.Workshop, PlanksRecipe).limit);

            packs.active = true;
            // A sleeping workshop's recipes count for nothing either, even when active.
            s.Workshop.BuildingState.isSleeping = true;
            Host.SlowTick();
            Assert.Equal(25, Recipe(s.Workshop, PlanksRecipe).limit);
        }

        [Fact]
        public void Player_limits_keep_caps_off_locally_and_globally()
        {
            var s = Host.Start();
            // A second workshop with its own Planks recipe state, capped independently of the
            // first.
            var other = s.Buildings.Add(new Workshop(s.Workshop.model), 30, 30);
            other.AddNewRecipe(s.Settings.GetWorkshopRecipe(PlanksRecipe));

            // A local change locks only this workshop's Planks.
            s.Workshop.ChangeLimitFor(Recipe(s.Workshop, PlanksRecipe), 7, isLocalChange: true);
            Host.SlowTick();
            Assert.Equal(7, Recipe(s.Workshop, PlanksRecipe).limit);
            // The other workshop still gets 25 + 10 = 35, because the local lock belongs to one
            // recipe state only.
            Assert.Equal(35, Recipe(other, PlanksRecipe).limit);

            // A global limit locks Planks everywhere: losing the consumer no longer lowers the cap.
            s.Workshops.SetGlobalLimitFor(Sandbox.Planks, 40);
            Assert.Contains(Sandbox.Planks, SettlementModState.Current.PlayerLockedGlobalProductLimits);
            Recipe(s.Workshop, Packs).active = false;
            Host.SlowTick();
            // The Packs consumer is gone, yet 35 holds, because the global lock stops further
            // automatic changes.
            Assert.Equal(35, Recipe(other, PlanksRecipe).limit);
        }

        [Fact]
        public void Zero_limits_applied_by_LoadLimits_never_lock_but_a_later_player_zero_does()
        {
            var s = Host.Start();
            var planks = Recipe(s.Workshop, PlanksRecipe);
            // Limits applied by LoadLimits must not count as player choices, so both lock lists
            // stay empty and the cap still applies.
            s.Workshops.LoadLimits();
            Assert.Empty(SettlementModState.Current.PlayerLockedRecipeLimits);
            Assert.Empty(SettlementModState.Current.PlayerLockedGlobalProductLimits);
            Host.SlowTick();
            Assert.Equal(35, planks.limit);

            // A zero set by the player afterwards does lock, and the tick leaves it at 0.
            s.Workshop.ChangeLimitFor(planks, 0, isLocalChange: true);
            Host.SlowTick();
            Assert.Equal(0, planks.limit);
        }

        [Fact]
        public void J4_Food_at_the_floor_is_paused_in_non_food_recipes_and_its_buffer_goes_back()
        {
            var s = StartAtFoodFloor();
            // The workshop's ingredient buffer holds 4 Berries and 3 Meat.
            s.Workshop.IngredientsStorage.goods.Add(new Good(Sandbox.Raw1, 4));
            s.Workshop.IngredientsStorage.goods.Add(new Good(Sandbox.Raw2, 3));
            Host.SlowTick();

            Assert.False(Ing(s, Packs, 1, Sandbox.Raw1).allowed);
            Assert.False(Ing(s, Packs, 1, Sandbox.Raw2).allowed);
            Assert.True(Ing(s, Packs, 1, Sandbox.Resin).allowed);
            // Biscuits makes food, so it keeps its Berries, and the Berries buffer stays for it.
            Assert.True(Ing(s, Biscuits, 0, Sandbox.Raw1).allowed);
            Assert.Equal(4, s.Workshop.IngredientsStorage.goods.GetAmount(Sandbox.Raw1));
            Assert.Equal(0, s.Workshop.IngredientsStorage.goods.GetAmount(Sandbox.Raw2));
            // The Meat buffer went back to main storage: 15 + 3 = 18, while Berries stays at 4
            // because Biscuits still uses it.
            Assert.Equal(18, s.MainStorage.GetAmount(Sandbox.Raw2));
            // Two entries are paused: Berries and Meat in Building Packs.
            Assert.Equal(2, SettlementModState.Current.FloorPausedIngredients.Count);
        }

        [Fact]
        public void Floors_pause_at_the_floor_and_lift_only_at_floor_plus_five_each_on_its_own_stock()
        {
            var s = StartAtFoodFloor();
            var meat = Ing(s, Packs, 1, Sandbox.Raw2);
            var wood = Ing(s, PlanksRecipe, 0, Sandbox.Fuel);
            // Sets total food to the given value by putting food - 10 into Meat beside the 10
            // Berries, and sets fuel stock directly.
            void Tick(int food, int fuel)
            {
                Host.SetStock(s, Sandbox.Raw2, food - 10);
                Host.SetStock(s, Sandbox.Fuel, fuel);
                Host.SlowTick();
            }

            // 26 is above the floor of 25, so both stay allowed.
            Tick(26, 26);
            Assert.True(meat.allowed);
            Assert.True(wood.allowed);
            // At exactly the floor both pause.
            Tick(25, 25);
            Assert.False(meat.allowed);
            Assert.False(wood.allowed);
            // Food at 29 stays paused below the lift point of 25 + 5 = 30, while fuel at 30 lifts,
            // so each guard follows its own stock.
            Tick(29, 30);
            Assert.False(meat.allowed);
            Assert.True(wood.allowed);
            Tick(30, 29);
            Assert.True(meat.allowed);
            Assert.True(wood.allowed);
            Assert.Empty(SettlementModState.Current.FloorPausedIngredients);
        }

        [Fact]
        public void An_alternative_in_stock_prevents_the_pause_and_ranks_above_guarded_food()
        {
            var s = StartAtFoodFloor();
            Host.SetStock(s, Sandbox.Resin, 2);
            Host.SlowTick();

            // Two Resin in stock count as an alternative, so no food is paused.
            Assert.Empty(SettlementModState.Current.FloorPausedIngredients);
            Assert.True(Ing(s, Packs, 1, Sandbox.Raw1).allowed);
            Assert.True(Ing(s, Packs, 1, Sandbox.Raw2).allowed);
            // Resin (1 craft) outranks guarded Meat (7.5) and Berries (5).
            Assert.Equal(3, Ing(s, Packs, 1, Sandbox.Resin).priority);
            Assert.Equal(2, Ing(s, Packs, 1, Sandbox.Raw2).priority);
            Assert.Equal(1, Ing(s, Packs, 1, Sandbox.Raw1).priority);
        }

        [Fact]
        public void A_manual_toggle_overrides_a_pause_until_the_guard_lifts()
        {
            var s = StartAtFoodFloor();
            Host.SlowTick();
            var berries = Ing(s, Packs, 1, Sandbox.Raw1);
            var meat = Ing(s, Packs, 1, Sandbox.Raw2);
            // At the floor, Meat is paused.
            Assert.False(meat.allowed);

            var slot = new GameObject("Slot").AddComponent<WorkshopRecipeSlot>();
            slot.SetUp(s.Workshop, Recipe(s.Workshop, Packs));
            // Toggling Meat through the recipe slot overrides the pause, so the tick keeps it
            // allowed while Berries stays paused.
            slot.OnIngredientChanged(meat);
            Host.SlowTick();
            Assert.True(meat.allowed);
            Assert.False(berries.allowed);

            // The guard lifts at 30, which also ends the override: the next floor pauses Meat again.
            Host.SetStock(s, Sandbox.Raw2, 20);
            // Meat 20 plus Berries 10 makes 30, the lift point.
            Host.SlowTick();
            Assert.True(berries.allowed);
            // Back at 25 the override has ended, so Meat pauses again.
            Host.SetStock(s, Sandbox.Raw2, 15);
            Host.SlowTick();
            Assert.False(meat.allowed);
        }

        [Fact]
        public void Master_switch_off_restores_paused_ingredients_but_not_player_disabled_ones()
        {
            var s = StartAtFoodFloor();
            var resin = Ing(s, Packs, 1, Sandbox.Resin);
            var slot = new GameObject("Slot").AddComponent<WorkshopRecipeSlot>();
            slot.SetUp(s.Workshop, Recipe(s.Workshop, Packs));
            // Resin is disabled by hand, and that choice must survive the switch-off.
            slot.OnIngredientChanged(resin);
            Host.SlowTick();
            Assert.False(Ing(s, Packs, 1, Sandbox.Raw1).allowed);

            try
            {
                // Turning supply chains off restores every floor pause but leaves the
                // hand-disabled Resin off.
                ModConfig.EnableSmartSupplyChains.Value = false;
                Host.SlowTick();
                Assert.True(Ing(s, Packs, 1, Sandbox.Raw1).allowed);
                Assert.True(Ing(s, Packs, 1, Sandbox.Raw2).allowed);
                Assert.False(resin.allowed);
                Assert.Empty(SettlementModState.Current.FloorPausedIngredients);
            }
            finally
            {
                ModConfig.EnableSmartSupplyChains.Value = true;
            }
        }

        [Fact]
        public void J5_Slow_tick_ranks_allowed_ingredients_by_stock_per_craft()
        {
            var s = Host.Start();
            Host.SlowTick();

            // Berries 40 / 2, Meat 30 / 2, Resin 10 / 2.
            Assert.Equal(3, Ing(s, Packs, 1, Sandbox.Raw1).priority);
            // Stock per craft of 20, 15 and 5 gives priorities 3, 2 and 1, so the most plentiful
            // ingredient gets the highest number.
            Assert.Equal(2, Ing(s, Packs, 1, Sandbox.Raw2).priority);
            Assert.Equal(1, Ing(s, Packs, 1, Sandbox.Resin).priority);
        }
    }
}
