/*
 * Checks plugin start-up and the per-settlement state file. Loading must write every config
 * section, read reward values back within their range, register the Harmony patches under the
 * plugin's id and log its start. Mod state must reach disk only when the game saves, survive a
 * continue, and be dropped when the settlement differs or a new one starts. Without a profile
 * folder the file must land in the config folder. A test calls Host.Start again to simulate
 * continuing.
 */
using System.IO;
using System.Linq;
using ATS_ImperialLogistics.Persistence;
using Eremite.Buildings.UI;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ATS_ImperialLogistics.Tests
{
    public class LoadAndStateTests
    {
        [Fact]
        public void J1_Load_binds_config_file_patches_and_subscribes()
        {
            Host.Start();

            var cfg = File.ReadAllText(Host.ConfigFilePath);
            foreach (var section in new[] { "1. Supply Chains", "2. Workshop Mastery", "3. Camp Auto-Move", "4. Continue Settlement Overtime", "5. Imperial Highways" })
                Assert.Contains($"[{section}]", cfg);
            // The key must appear exactly once, so a duplicated entry in the written file fails
            // the test.
            Assert.Single(cfg.Split("\n"), l => l.StartsWith("EnableCampAutoMove ="));
            // Read back from the file, and clamped to its range.
            Assert.Equal(10, ModConfig.Wave1BreadReward.Value);
            // The in-memory value and the text written to the file must agree at 15.
            Assert.Equal(15, ModConfig.Wave4SealFragmentsReward.Value);
            Assert.Contains("Wave4SealFragmentsReward = 15", cfg);

            // The plugin's id among the owners of the patches on WorkshopPanel.Show shows that the
            // patches were applied during load.
            var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(WorkshopPanel), nameof(WorkshopPanel.Show)));
            Assert.Contains(Plugin.PluginGuid, patches.Owners);
            Assert.True(Host.Logged("Imperial Logistics & Overtime v1.1.1 loaded!"));
            Assert.True(Host.Logged("Settlement session initialized (isNewSettlement=True)."));
        }

        /// <summary>
        /// Parses the state file in the sandbox's profile folder, so assertions see what is on disk
        /// rather than SettlementModState.Current.
        /// </summary>
        private static JObject StateFile(Eremite.Sandbox s) => Host.ProfileJson(s, "ImperialLogistics_SettlementState.json");

        [Fact]
        public void J2_Settlement_state_is_saved_with_the_game_and_loaded_on_continue()
        {
            var s = Host.Start();
            // The fingerprint joins the seed, the biome name and a trailing 3,7 part with colons;
            // a later test changes the seed to 9 to get a different fingerprint.
            Assert.Equal("4242:Royal Woodlands:3,7", (string)StateFile(s)["SettlementFingerprint"]);

            SettlementModState.Current.AutoMoveUnlockedCamps.Add(s.Camp.Id);
            // SettlementModState.Save alone leaves the file's list empty; only the game's
            // SaveState writes it, which ties the mod's save to the game's.
            SettlementModState.Save();
            Assert.Empty(StateFile(s)["AutoMoveUnlockedCamps"]);
            s.State.SaveState();
            Assert.Equal(s.Camp.Id, (int)StateFile(s)["AutoMoveUnlockedCamps"][0]);

            SettlementModState.Current.CartUpgradedCamps.Add(s.Camp.Id);
            // ForceSaveState also writes the mod state, so the cart upgrade is found again after
            // continuing.
            s.State.ForceSaveState();
            // Starting with isNewSettlement false reads the file back, and that is what makes the
            // CampPanel offer the owned-carts button.
            var continued = Host.Start(isNewSettlement: false);
            Assert.Contains(s.Camp.Id, SettlementModState.Current.CartUpgradedCamps);
            var panel = continued.CreatePanel<CampPanel>("CampPanel");
            panel.Show(continued.Camp);
            Assert.NotNull(Host.Button(panel, "BtnCartsOwned"));
        }

        [Fact]
        public void Continuing_a_different_settlement_or_starting_a_new_one_starts_clean()
        {
            var s = Host.Start();
            SettlementModState.Current.AutomatonStorages.Add(77);
            s.State.SaveState();

            // Seed 9 yields a different fingerprint, so the saved list holding 77 is discarded and
            // a clean start is logged.
            var other = Host.Start(isNewSettlement: false, beforeStart: o => o.State.conditions.seed = 9);
            Assert.Empty(SettlementModState.Current.AutomatonStorages);
            Assert.Equal("9:Royal Woodlands:3,7", SettlementModState.Current.SettlementFingerprint);
            Assert.True(Host.Logged("starting clean settlement state"));

            SettlementModState.Current.AutomatonStorages.Add(78);
            other.State.SaveState();
            // A new settlement starts empty even though its fingerprint matches the one just
            // saved.
            Host.Start(isNewSettlement: true, beforeStart: o => o.State.conditions.seed = 9);
            Assert.Empty(SettlementModState.Current.AutomatonStorages);
        }

        [Fact]
        public void Without_a_profile_folder_the_state_goes_to_the_config_folder()
        {
            // With no profile folder the state falls back to a default file name in a folder of
            // its own.
            var s = Host.Start(beforeStart: o => o.Profiles.Folder = null);
            // The explicit flush writes the file now, so File.Exists can be checked straight away.
            SettlementModState.FlushToDisk();
            Assert.EndsWith(Path.Combine("ATS_ImperialLogistics_State", "settlement_state_default.json"), SettlementModState.GetStateFilePath());
            Assert.True(File.Exists(SettlementModState.GetStateFilePath()));
        }
    }
}
