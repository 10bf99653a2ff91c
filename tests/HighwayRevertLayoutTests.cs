using System.Collections.Generic;
using System.IO;
using System.Linq;
using ATS_ImperialLogistics.Persistence;
using ATS_ImperialLogistics.Roads;
using ATS_ImperialLogistics.Workshops;
using Eremite;
using Eremite.Buildings;
using Eremite.Buildings.UI;
using Eremite.Controller.Roads;
using Eremite.Model;
using Eremite.Model.Orders;
using Eremite.View.Popups;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ATS_ImperialLogistics.Tests
{
    public class HighwayRevertLayoutTests
    {
        /// <summary>
        /// Prefix the tests put before mod-made recipe, order and effect names, as in Mod +
        /// "GrandOrder_Wave1".
        /// </summary>
        private const string Mod = Plugin.PluginGuid + "_";
        private static string Highway => ImperialHighwayManager.HighwayModelName;

        /// <summary>
        /// Arm must be clicked before confirm because the confirm button only exists once the
        /// revert is armed. The popup is returned so callers can read the done button or reopen the
        /// menu.
        /// </summary>
        private static GameMenuPopup Revert(Sandbox s)
        {
            var popup = s.CreatePanel<GameMenuPopup>("GameMenu");
            popup.Show();
            Host.Click(popup, "BtnArmVanillaRevert");
            Host.Click(popup, "BtnConfirmVanillaRevert");
            return popup;
        }

        private static string ProfileFile(Sandbox s, string name) => Path.Combine(s.Profiles.Folder, name);

        /// <summary>
        /// Both sides are rounded to two decimals, so positions match to about 0.005 units.
        /// </summary>
        private static void AssertAt(Transform t, float x, float y)
        {
            Assert.Equal(x, t.localPosition.x, 2);
            Assert.Equal(y, t.localPosition.y, 2);
        }

        /// <summary>
        /// On the 0–255 scale, gold here means red above 200, green above 150 and blue below 100.
        /// </summary>
        private static void AssertGold(Color32 c) => Assert.True(c.r > 200 && c.g > 150 && c.b < 100, $"not gold: {c.r},{c.g},{c.b}");

        [Fact]
        public void J16_Highway_is_registered_unlocked_and_follows_the_config_live()
        {
            var s = Host.Start();
            var hw = ImperialHighwayManager.HighwayModel;

            Assert.Equal(Plugin.PluginGuid + "_Imperial_Highway", hw.Name);
            Assert.Same(hw, s.Settings.Buildings.Last());
            Assert.Same(hw, s.Settings.GetBuilding(hw.Name));
            Assert.Equal(4, hw.level);
            Assert.Equal(1.45f, hw.modificator, 3);
            var cost = Assert.Single(hw.requiredGoods);
            Assert.Equal((Sandbox.BuildPacks, 1), (cost.Name, cost.amount));
            Assert.Equal("Imperial Highway", hw.displayName.Text);
            AssertGold(hw.icon.texture.GetPixels32()[3 * 8 + 3]);
            Assert.Contains(hw.Name, s.State.content.buildings);

            // The highway is removed from the unlocked buildings first, so the lines below show
            // that a config change adds it back rather than that it was still there.
            s.State.content.buildings.Remove(hw.Name);
            try
            {
                ModConfig.HighwaySpeedBonus.Value = 1f;
                // A bonus of 1 gives a modifier of 1 + 1 = 2, just as the default 0.45 gave 1.45
                // above, and the description shows +100%.
                Assert.Equal(2f, hw.modificator, 3);
                Assert.Contains("walk speed by +100%", hw.Description);
                Assert.Contains(hw.Name, s.State.content.buildings);
            }
            finally { ModConfig.HighwaySpeedBonus.Value = 0.45f; }
        }

        [Fact]
        public void Highway_speed_keeps_above_its_template_and_a_zero_cost_makes_it_free()
        {
            var s = Host.Start();
            var hw = ImperialHighwayManager.HighwayModel;
            try
            {
                // The template is made faster than 1 + bonus. Here 1 + 0.3 = 1.3 would fall below
                // 1.5, so the highway is expected at 1.55, which is 0.05 above the template, with
                // +55% in its description.
                s.ReinforcedRoad.modificator = 1.5f;
                ModConfig.HighwaySpeedBonus.Value = 0.3f;
                Assert.Equal(1.55f, hw.modificator, 3);
                Assert.Contains("+55%", hw.Description);

                // A cost of zero leaves no required goods at all, not an entry with amount 0.
                ModConfig.HighwayBuildPacksCost.Value = 0;
                Assert.Empty(hw.requiredGoods);
            }
            finally
            {
                // Puts back the values the other tests assume: template 1.2, bonus 0.45 and cost
                // 1.
                s.ReinforcedRoad.modificator = 1.2f;
                ModConfig.HighwaySpeedBonus.Value = 0.45f;
                ModConfig.HighwayBuildPacksCost.Value = 1;
            }
        }

        [Fact]
        public void Disabled_highways_leave_the_shop_restore_the_speed_cap_and_stay_locked()
        {
            var s = Host.Start();
            var hw = ImperialHighwayManager.HighwayModel;
            // With highways on, the villager speed cap is expected at 3.5 × 1.45 = 5.075. Turning
            // highways off brings it back to 3.
            Assert.Equal(3.5f * 1.45f, s.Settings.perksConfig.maxVillagerAbsoluteSpeed, 3);
            try
            {
                ModConfig.EnableImperialHighways.Value = false;
                Assert.False(hw.isInShop);
                Assert.Equal(3f, s.Settings.perksConfig.maxVillagerAbsoluteSpeed, 3);
                // A settlement started while highways are disabled must not unlock the highway,
                // which goes beyond the shop flag on the live model.
                var next = Host.Start();
                Assert.DoesNotContain(hw.Name, next.State.content.buildings);
            }
            finally { ModConfig.EnableImperialHighways.Value = true; }
        }

        /// <summary>
        /// Builds one mesh over a reinforced, a highway and a reinforced road, with the given
        /// material as its only material. The road list is returned live, so a test can edit it and
        /// call CreateMesh again.
        /// </summary>
        private static (GameObject go, List<Road> roads, RoadsGenerator gen) RoadMesh(Sandbox s, Material material)
        {
            var go = new GameObject("Roads", typeof(MeshFilter), typeof(MeshRenderer));
            go.GetComponent<MeshRenderer>().sharedMaterials = new[] { material };
            var hw = ImperialHighwayManager.HighwayModel;
            var roads = new List<Road> { new Road(s.ReinforcedRoad), new Road(hw), new Road(s.ReinforcedRoad) };
            var gen = go.AddComponent<RoadsGenerator>();
            gen.SetUp(roads, go.GetComponent<MeshFilter>());
            gen.CreateMesh();
            return (go, roads, gen);
        }

        [Fact]
        public void J17_Highway_quads_get_their_own_gilded_submesh()
        {
            var s = Host.Start();
            // A plain grey atlas means any gold read from the highway material's texture can only
            // come from the plug-in's gilding.
            var atlas = new Texture2D(4, 4);
            atlas.SetPixels(Enumerable.Repeat(new Color(0.5f, 0.5f, 0.5f), 16).ToArray());
            var roadMat = new Material(new Shader("Roads"));
            roadMat.SetTexture("_MainTex", atlas);

            var (go, roads, gen) = RoadMesh(s, roadMat);
            var mesh = go.GetComponent<MeshFilter>().mesh;
            var renderer = go.GetComponent<MeshRenderer>();
            Assert.Equal(2, mesh.subMeshCount);
            // Each road is one quad of four vertices: reinforced at 0–3, highway at 4–7 and
            // reinforced at 8–11. Submesh 0 holds the triangles of both outer quads, and submesh 1
            // holds only the highway's.
            Assert.Equal(new[] { 0, 1, 2, 2, 3, 0, 8, 9, 10, 10, 11, 8 }, mesh.GetTriangles(0));
            Assert.Equal(new[] { 4, 5, 6, 6, 7, 4 }, mesh.GetTriangles(1));
            Assert.Same(roadMat, renderer.sharedMaterials[0]);
            AssertGold(((Texture2D)renderer.sharedMaterials[1].GetTexture("_MainTex")).GetPixels32()[5]);

            // Once the highway is gone, the road mesh goes back to the one game material.
            roads.RemoveAt(1);
            gen.CreateMesh();
            Assert.Same(roadMat, Assert.Single(renderer.sharedMaterials));
        }

        [Fact]
        public void A_flat_colour_road_material_gets_a_gold_tint_for_highways()
        {
            var s = Host.Start();
            var flat = new Material(new Shader("Flat"));
            flat.SetColor("_Color", new Color(0.5f, 0.5f, 0.5f));

            var renderer = RoadMesh(s, flat).go.GetComponent<MeshRenderer>();
            Assert.Equal(2, renderer.sharedMaterials.Length);
            Assert.Equal(0.5f, renderer.sharedMaterials[0].GetColor("_Color").r, 3);
            // Without a texture, the highway material is expected to take a fixed tint of (1,
            // 0.82, 0.32), while the first material keeps its grey 0.5.
            var tint = renderer.sharedMaterials[1].GetColor("_Color");
            Assert.Equal((1f, 0.82f, 0.32f), (tint.r, tint.g, tint.b));
        }

        [Fact]
        public void J18_Confirmed_revert_backs_up_and_turns_the_save_vanilla()
        {
            var s = Host.Start();
            // Backup folders left by earlier tests are deleted first, or the Assert.Single on
            // backups below would find more than one.
            foreach (var old in Directory.GetDirectories(s.Profiles.Folder, "VanillaRevertBackup_*")) Directory.Delete(old, true);
            // The setup adds one of each thing the revert must undo: a highway road, a graded
            // recipe clone, a grand order, and the storm-ward effect with its stored reduction.
            s.State.buildings.roads.Add(new RoadState { model = Highway });
            var recipe = s.Workshop.state.recipes[0];
            var clone = GameHost.RecipesService.CreateWorkshopRecipeState(Mod + "Planks_from_Wood_ImpG2");
            // Priority 2 on the clone's first ingredient is expected to survive the swap back to
            // the vanilla recipe.
            clone.ingredients[0][0].priority = 2;
            (recipe.model, recipe.ingredients) = (clone.model, clone.ingredients);
            s.State.orders.currentOrders.Add(new OrderState { model = Mod + "GrandOrder_Wave1" });
            s.Settings.GetEffect(Mod + "HearthStormWard_Effect").Apply(EffectContextType.Global, null);
            SettlementModState.Current.StormWardAppliedReductionByHearth[s.Hearth.Id] = 45;
            // The saves are written before the revert, so the backup's Save.save still holds the
            // highway road that is checked below.
            s.State.SaveState();
            s.MetaState.SaveState();
            s.WorldState.SaveState();
            // A hand-written Save_Backup.save has an ImpG3 clone in production, which the revert
            // is expected to rewrite to the vanilla name as well.
            File.WriteAllText(ProfileFile(s, "Save_Backup.save"),
                $"{{\"buildings\":{{\"workshops\":[{{\"production\":[{{\"recipe\":\"{Mod}Planks_from_Wood_ImpG3\"}}]}}]}}}}");

            var popup = Revert(s);

            // The highway road becomes a Reinforced Road, and the first ingredient gets the
            // vanilla amount of 3 while the priority of 2 is kept.
            Assert.Equal("Reinforced Road", s.State.buildings.roads.Single().model);
            Assert.DoesNotContain(Highway, s.State.content.buildings);
            Assert.Equal("Planks from Wood", recipe.model);
            Assert.Equal((3, 2), (recipe.ingredients[0][0].good.amount, recipe.ingredients[0][0].priority));
            Assert.Empty(s.State.orders.currentOrders);
            Assert.Empty(s.State.effects.perks);
            Assert.Equal(0, s.Hostility.EffectPoints);
            Assert.Empty(SettlementModState.Current.StormWardAppliedReductionByHearth);

            var backup = Assert.Single(Directory.GetDirectories(s.Profiles.Folder, "VanillaRevertBackup_*"));
            Assert.Contains(Highway, File.ReadAllText(Path.Combine(backup, "Save.save")));
            Assert.True(File.Exists(Path.Combine(backup, "ImperialLogistics_SettlementState.json")));
            // After the revert, the live Save.save must contain no lowercase mod id.
            Assert.DoesNotContain("imperiallogistics_", File.ReadAllText(ProfileFile(s, "Save.save")));
            var production = Host.ProfileJson(s, "Save_Backup.save")["buildings"]["workshops"][0]["production"];
            Assert.Equal("Planks from Wood", (string)production[0]["recipe"]);
            // The counts match the setup: one highway road, one swapped recipe and one grand
            // order.
            Assert.Contains("(1 roads, 1 recipes, 1 orders)", Host.Label(Host.Button(popup, "BtnVanillaRevertDone")));
        }

        [Fact]
        public void Grade_clones_and_base_grade_chains_map_back_to_their_vanilla_recipe()
        {
            Host.Start();
            // Both a direct grade clone and a chain of a base grade followed by a grade resolve to
            // the vanilla name. A name that is already vanilla returns false.
            foreach (var (clone, vanilla) in new[] { ("Planks_from_Wood_ImpG2", "Planks from Wood"), ("Pie_ImpBaseG1_ImpG2", "Pie") })
            {
                Assert.True(WorkshopMasteryManager.TryGetBaseVanillaRecipeName(Mod + clone, out var name), clone);
                Assert.Equal(vanilla, name);
            }
            Assert.False(WorkshopMasteryManager.TryGetBaseVanillaRecipeName("Planks from Wood", out _));
        }

        [Fact]
        public void Unmapped_clones_clear_production_but_keep_recipe_names()
        {
            var s = Host.Start();
            // This clone has no vanilla mapping. The revert keeps the recipe slot's name but
            // clears the production entry's recipe, both in live state and in Save_Backup.save,
            // where it becomes JSON null.
            string retired = Mod + "Retired_Recipe_ImpG2";
            s.Workshop.state.recipes[2].model = retired;
            s.Workshop.state.production.Add(new WorkshopProductionState { recipe = retired });
            File.WriteAllText(ProfileFile(s, "Save_Backup.save"),
                $"{{\"buildings\":{{\"workshops\":[{{\"recipes\":[{{\"model\":\"{retired}\"}}],\"production\":[{{\"recipe\":\"{retired}\"}}]}}]}}}}");

            Revert(s);

            Assert.Equal(retired, s.Workshop.state.recipes[2].model);
            Assert.Null(s.Workshop.state.production.Single().recipe);
            var ws = Host.ProfileJson(s, "Save_Backup.save")["buildings"]["workshops"][0];
            Assert.Equal(retired, (string)ws["recipes"][0]["model"]);
            Assert.Equal(JTokenType.Null, ws["production"][0]["recipe"].Type);
        }

        [Fact]
        public void Cancel_and_closing_the_menu_disarm_the_revert()
        {
            var s = Host.Start();
            var popup = s.CreatePanel<GameMenuPopup>("GameMenu");
            popup.Show();
            Host.Click(popup, "BtnArmVanillaRevert");
            // Arming replaces the arm button with confirm, so the two are never found together.
            Assert.Null(Host.Button(popup, "BtnArmVanillaRevert"));
            Assert.NotNull(Host.Button(popup, "BtnConfirmVanillaRevert"));

            Host.Click(popup, "BtnCancelVanillaRevert");
            Assert.NotNull(Host.Button(popup, "BtnArmVanillaRevert"));
            // Cancel brings the arm button back and changes nothing, so the highway stays
            // unlocked.
            Assert.Contains(Highway, s.State.content.buildings);

            Host.Click(popup, "BtnArmVanillaRevert");
            // The revert is armed again and the menu closed. After a re-render the arm button is
            // back and confirm is gone, which shows that closing disarms.
            popup.Close();
            VanillaSaveConverter.RenderPauseMenuDock(popup);
            Assert.NotNull(Host.Button(popup, "BtnArmVanillaRevert"));
            Assert.Null(Host.Button(popup, "BtnConfirmVanillaRevert"));
        }

        [Fact]
        public void Revert_locks_the_mod_until_the_next_settlement_starts()
        {
            var s = Host.Start();
            var popup = Revert(s);
            // After a revert, reopening the menu still shows the done button and no arm button,
            // and the workshop panel gets no dock.
            popup.Close();
            popup.Show();
            Assert.NotNull(Host.Button(popup, "BtnVanillaRevertDone"));
            Assert.Null(Host.Button(popup, "BtnArmVanillaRevert"));
            var panel = s.CreatePanel<WorkshopPanel>("WorkshopPanel");
            panel.Show(s.Workshop);
            Assert.Null(Host.Dock(panel));
            try
            {
                // The config change that re-registers the highway in J16 must not unlock it while
                // the mod is locked.
                ModConfig.HighwaySpeedBonus.Value = 0.6f;
                Assert.DoesNotContain(Highway, s.State.content.buildings);
            }
            finally { ModConfig.HighwaySpeedBonus.Value = 0.45f; }

            // Only a new settlement lifts the lock: its menu offers the revert again and the
            // highway is unlocked.
            var next = Host.Start();
            var nextPopup = next.CreatePanel<GameMenuPopup>("GameMenu");
            nextPopup.Show();
            Assert.NotNull(Host.Button(nextPopup, "BtnArmVanillaRevert"));
            Assert.Contains(Highway, next.State.content.buildings);
        }

        [Fact]
        public void Meta_and_world_saves_lose_highway_entries_at_every_settlement_start()
        {
            // beforeStart runs after the sandbox is made but before the start event. Deleting both
            // save files first means the files read at the end were written during this start.
            var s = Host.Start(beforeStart: o =>
            {
                File.Delete(ProfileFile(o, "MetaSave.save"));
                File.Delete(ProfileFile(o, "WorldSave.save"));
                o.MetaState.content.buildings.AddRange(new[] { "Road", Highway });
                o.MetaState.content.essentialBuildings.Add("legacy.guid_IMPERIAL_HIGHWAY");
                o.WorldState.cycle.buildingsConstructed.AddRange(new[] { Highway, "Road" });
            });

            // Highway entries are dropped from the meta lists, including the essential id in
            // another case and prefix. In the world's constructed list, the highway is replaced in
            // place by Reinforced Road, so the order is kept.
            Assert.Equal(new[] { "Road" }, s.MetaState.content.buildings);
            Assert.Empty(s.MetaState.content.essentialBuildings);
            Assert.Equal(new[] { "Reinforced Road", "Road" }, s.WorldState.cycle.buildingsConstructed);
            Assert.DoesNotContain("imperial_highway", File.ReadAllText(ProfileFile(s, "MetaSave.save")).ToLowerInvariant());
            Assert.Contains("Reinforced Road", File.ReadAllText(ProfileFile(s, "WorldSave.save")));
        }

        /// <summary>
        /// One second of frames runs so the dock has been placed before the caller reads its
        /// position.
        /// </summary>
        private static (Sandbox s, WorkshopPanel panel, Transform dock) ShowWorkshopPanel()
        {
            var s = Host.Start();
            var panel = s.CreatePanel<WorkshopPanel>("WorkshopPanel");
            panel.Show(s.Workshop);
            PlayerLoop.Run(1f);
            return (s, panel, Host.Dock(panel));
        }

        [Fact]
        public void J19_Dock_floats_under_the_content_follows_it_and_hides_with_the_panel()
        {
            var (_, panel, dock) = ShowWorkshopPanel();
            AssertAt(dock, 150f, -108f);

            // A child 100 units tall placed lower in the content moves the dock down 150 units,
            // from -108 to -258.
            var extra = new GameObject("Extra", typeof(RectTransform), typeof(Image));
            extra.transform.SetParent(panel.transform.Find("Content"), false);
            ((RectTransform)extra.transform).sizeDelta = new Vector2(100f, 100f);
            extra.transform.localPosition = new Vector3(0f, -200f, 0f);
            PlayerLoop.Run(1f);
            AssertAt(dock, 150f, -258f);

            // Hiding the panel deactivates the dock's own object.
            panel.Hide();
            Assert.False(dock.gameObject.activeSelf);
        }

        [Fact]
        public void Dock_rerenders_when_upgrade_goods_change()
        {
            var (s, panel, _) = ShowWorkshopPanel();
            string upgrade = "BtnUpg_" + Sandbox.Planks;
            Assert.Contains(">30/5</color> Build Packs", Host.Label(Host.Button(panel, upgrade)));

            // The label reads stock over the needed 5. Dropping stock from 30 to 4 rerenders it
            // within half a second of frames and disables the button.
            s.MainStorage.goods.goods[Sandbox.BuildPacks] = 4;
            PlayerLoop.Run(0.5f);
            var button = Host.Button(panel, upgrade);
            Assert.Contains(">4/5</color> Build Packs", Host.Label(button));
            Assert.False(button.interactable);
        }

        [Fact]
        public void Dock_stays_on_the_canvas_when_the_panel_moves_to_its_edges()
        {
            var (_, panel, dock) = ShowWorkshopPanel();

            // Too close to the bottom: the dock moves to the left of the content, at the card's top.
            panel.transform.localPosition = new Vector3(0f, -400f, 0f);
            // Each move is followed by a second of frames so the dock has settled before it is
            // checked.
            PlayerLoop.Run(1f);
            AssertAt(dock, -158f, 100f);

            // Against the right edge: once settled, the dock is pulled 10 units inside the canvas.
            panel.transform.localPosition = new Vector3(900f, 0f, 0f);
            PlayerLoop.Run(1f);
            AssertAt(dock, 50f, -108f);
        }
    }
}
