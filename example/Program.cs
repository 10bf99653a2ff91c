// The start: plays the host's part around the plug-in. It builds a small stand-in settlement, creates the
// plug-in as BepInEx does, raises the API's events, runs frames past a few slow ticks, then shows a
// workshop panel and prints the dock's button labels. The plug-in's log lines print as they happen.
using System;
using System.IO;
using ATS_API.Helpers;
using ATS_ImperialLogistics;
using BepInEx;
using Eremite;
using Eremite.Buildings.UI;
using TMPro;
using UnityEngine;

var root = Path.Combine(Path.GetTempPath(), "ImperialLogisticsExample");
if (Directory.Exists(root)) Directory.Delete(root, true);
Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");

var sandbox = new Sandbox(root);
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

EventBus.OnInitReferences.Invoke();
GameHost.IsGameActive = true;
EventBus.OnStartGame.Invoke(true);
PlayerLoop.Run(10f);

var panel = sandbox.CreatePanel<WorkshopPanel>("WorkshopPanel");
panel.Show(sandbox.Workshop);
var dock = panel.transform.Find("Content/ImperialLogistics_Dock");
Console.WriteLine($"Dock of {sandbox.Workshop.DisplayName}:");
for (int row = 0; row < dock.childCount; row++)
    for (int i = 0; i < dock.GetChild(row).childCount; i++)
        Console.WriteLine("  [" + dock.GetChild(row).GetChild(i).GetComponentInChildren<TMP_Text>().text + "]");
