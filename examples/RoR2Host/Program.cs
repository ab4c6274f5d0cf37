// The RoR2 game's start, as far as the mods need it: the game's content, the loader creating
// ProperSave, SaveSlots and MithrixRunTweaks, then the character select lobby with one local
// player. Each line typed on standard input goes to the game's console.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;

// Everything the game and the plug-ins write lands under one folder. That folder is the first
// argument, or ror2-game relative to the working directory, made absolute. Content, strings and
// prefabs are registered before the loader runs, so each plug-in's Awake already finds the
// catalogs filled. The boot comes after the plug-ins. The loop then alternates one console command
// with a fixed run of frames.
var root = Path.GetFullPath(args.Length > 0 ? args[0] : "ror2-game");
Paths.SetRoot(root);
// Profiles and saves go under root/data, for example ror2-game/data when no argument is given.
Application.persistentDataPath = Path.Combine(root, "data");

SceneDef Scene(string name, string token, SceneType type, int order) =>
    new SceneDef { name = name, cachedName = name, nameToken = token, sceneType = type, stageOrder = order };

GameObject Body(string name)
{
    var body = Host.Prefab(name);
    body.AddComponent<CharacterBody>();
    body.AddComponent<HealthComponent>();
    body.AddComponent<Interactor>();
    return body;
}

var commandoBody = Body("CommandoBody");
commandoBody.AddComponent<TeamComponent>().teamIndex = TeamIndex.Player;
var brotherBody = Body("BrotherBody");
brotherBody.AddComponent<BrotherSuperArmorController>();
// The body is also registered under this address, so a lookup by that key gets this same object,
// with its super-armor controller.
Addressables.assets["RoR2/Base/Brother/BrotherBody.prefab"] = brotherBody;
var seekerBody = Body("SeekerBody");
var unseenHand = new SkillDef { skillNameToken = "SEEKER_SECONDARY_NAME", baseRechargeInterval = 6f };
// The family has one variant, so the body's only skill is this def, with a 6-second recharge.
seekerBody.AddComponent<GenericSkill>().skillFamily = new SkillFamily { variants = new[] { new SkillFamily.Variant { skillDef = unseenHand } } };
var commando = new SurvivorDef { name = "Commando", bodyPrefab = commandoBody, displayNameToken = "COMMANDO_BODY_NAME" };
var classicRun = Host.Prefab("ClassicRun").AddComponent<Run>();

ContentManager.SetContent(new ContentPack
{
    sceneDefs = new[]
    {
        Scene("title", "TITLE", SceneType.Menu, 0), Scene("lobby", "LOBBY", SceneType.Lobby, 0),
        Scene("golemplains", "MAP_GOLEMPLAINS_TITLE", SceneType.Stage, 1), Scene("blackbeach", "MAP_BLACKBEACH_TITLE", SceneType.Stage, 1),
        Scene("goolake", "MAP_GOOLAKE_TITLE", SceneType.Stage, 2),
    },
    bodyPrefabs = new[] { commandoBody, brotherBody, seekerBody },
    survivorDefs = new[] { commando },
    difficultyDefs = new[] { new DifficultyDef("DIFFICULTY_EASY_NAME"), new DifficultyDef("DIFFICULTY_NORMAL_NAME"), new DifficultyDef("DIFFICULTY_HARD_NAME") },
    gameModePrefabs = new[] { classicRun },
});
Language.SetStrings("en", new Dictionary<string, string>
{
    ["MAP_GOLEMPLAINS_TITLE"] = "Titanic Plains", ["MAP_BLACKBEACH_TITLE"] = "Distant Roost", ["MAP_GOOLAKE_TITLE"] = "Abandoned Aqueduct",
    ["COMMANDO_BODY_NAME"] = "Commando", ["DIFFICULTY_EASY_NAME"] = "Drizzle", ["DIFFICULTY_NORMAL_NAME"] = "Rainstorm", ["DIFFICULTY_HARD_NAME"] = "Monsoon",
});
Language.SetCurrentLanguage("en");

Chainloader.Start(typeof(ProperSave.ProperSavePlugin), typeof(SaveSlots.SaveSlotsPlugin), typeof(MithrixRunTweaks.MithrixRunTweaksPlugin));
GameHost.Boot("Player", "profile1.xml", commando);

void Frames(int count)
{
    for (int i = 0; i < count; i++) Host.Frame();
}

// Ten frames let the boot and the plug-ins settle before the first command is read.
Frames(10);
string line;
// The loop ends only when standard input closes, since ReadLine then gives null. An empty line is
// still submitted.
while ((line = System.Console.ReadLine()) != null)
{
    RoR2.Console.instance.SubmitCmd(null, line);
    // A hundred frames after each command let the coroutines and scene changes it sets off run
    // before the next line is read.
    Frames(100);
}
