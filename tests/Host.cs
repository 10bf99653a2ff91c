// Plays the game's host for the tests: loads the plug-in once per run (Harmony patches once), and starts each
// test's settlement on the stand-in game with the settings (and registered models) of the first one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ATS_API.Helpers;
using ATS_ImperialLogistics;
using BepInEx;
using BepInEx.Logging;
using Eremite;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ATS_ImperialLogistics.Tests
{
    internal sealed class LogCapture : ILogListener
    {
        public readonly List<string> Lines = new List<string>();
        public void LogEvent(object sender, LogEventArgs eventArgs) => Lines.Add($"{eventArgs.Level}: {eventArgs.Data}");
    }

    internal static class Host
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "ImperialLogisticsTests_" + Guid.NewGuid().ToString("N"));
        public static readonly LogCapture Log = new LogCapture();
        public static string ConfigFilePath => Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg");
        public static Plugin Plugin { get; private set; }
        private static Eremite.Model.Settings _settings;

        /// <summary>The player's config file before the first load: one value in range, one past its top.</summary>
        public const string PresetConfig = "[4. Continue Settlement Overtime]\nWave1BreadReward = 10\nWave4SealFragmentsReward = 99\n";

        private static void Load()
        {
            if (Plugin != null) return;
            Paths.ConfigPath = Path.Combine(Root, "BepInEx", "config");
            File.WriteAllText(ConfigFilePath, PresetConfig);
            Logger.Listeners.Add(Log);
            _settings = new Sandbox(Root).Settings;
            GameHost.IsGameActive = true;
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            EventBus.OnInitReferences.Invoke();
        }

        /// <summary>A fresh settlement of the stand-in game, started through the API's start event.</summary>
        public static Sandbox Start(bool isNewSettlement = true, Action<Sandbox> beforeStart = null)
        {
            Load();
            var sandbox = new Sandbox(Root, _settings);
            beforeStart?.Invoke(sandbox);
            GameHost.IsGameActive = true;
            Time.timeScale = 1f;
            EventBus.OnStartGame.Invoke(isNewSettlement);
            return sandbox;
        }

        /// <summary>Runs frames until the plug-in's next slow tick has run.</summary>
        public static void SlowTick() => PlayerLoop.Run(4.1f);

        public static Transform Dock(Component panel) => panel.transform.Find("Content/ImperialLogistics_Dock");

        public static Button Button(Component panel, string name)
        {
            var dock = Dock(panel);
            for (int r = 0; dock != null && r < dock.childCount; r++)
            {
                var found = dock.GetChild(r).Find(name);
                if (found != null) return found.GetComponent<Button>();
            }
            return null;
        }

        public static void SetStock(Sandbox s, string good, int amount) => s.MainStorage.goods.goods[good] = amount;
        public static JObject ProfileJson(Sandbox s, string file) => JObject.Parse(File.ReadAllText(Path.Combine(s.Profiles.Folder, file)));

        public static string Label(Button button) => button.GetComponentInChildren<TMP_Text>().text;
        public static void Click(Component panel, string name) => Button(panel, name).onClick.Invoke();
        public static bool Logged(string text) => Log.Lines.Any(l => l.Contains(text));
    }
}
