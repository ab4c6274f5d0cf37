// The Peak game's start, as far as SaveSlots needs it: the loader creates SaveSlots' Plugin, then
// the main menu page opens and sets up its Continue sign. Prints what the menu shows.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Peak;
using TMPro;
using UnityEngine;

var root = Path.GetFullPath(args.Length > 0 ? args[0] : "peak-game");
Paths.SetRoot(root);
Application.persistentDataPath = Path.Combine(root, "data");
Directory.CreateDirectory(Application.persistentDataPath);

Chainloader.Start(typeof(SaveSlots.Plugin));
var page = MainMenuMainPage.Open();
Host.Frame();

var signs = page.GetComponentsInChildren<TMP_Text>().Select(t => t.text);
Console.WriteLine("Main menu: " + string.Join(" | ", signs));
