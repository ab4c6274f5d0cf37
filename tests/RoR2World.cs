// The RoR2 game as the tests run it: its content, the loader creating ProperSave, SaveSlots,
// MithrixRunTweaks and the two optional mods, and the lobby with one local player.
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using SaveSlots;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace Tests;

/// <summary>
/// The shared RoR2 world: Boot builds content and loads the plugins once per process, and ToLobby
/// returns to the lobby between tests.
/// </summary>
public static class RoR2World
{
    /// <summary>
    /// These content objects are only set once Boot has run.
    /// </summary>
    public static SurvivorDef Commando, Seeker;
    public static GameObject CommandoBody, SeekerBody, BrotherBody, BrotherHurtBody, BrotherHurtBodyP3;
    public static BuffDef BrotherArmor;
    public static SkillDef UnseenHandSkill;
    public static string BootLog;
    /// <summary>
    /// Makes Boot run its body once; every later call returns at once.
    /// </summary>
    private static bool booted;

    public static void Boot()
    {
        if (booted) return;
        booted = true;
        _ = TestHost.Root;
        Directory.CreateDirectory(Path.Combine(TestHost.Root, "BepInEx", "config"));
        // Points SaveSlots' slot folder into the test root. It is written before the plugins load
        // so SaveSlots reads it on start.
        File.WriteAllText(Path.Combine(TestHost.Root, "BepInEx", "config", "custom.SaveSlots.cfg"),
            "[Slots]\nFolder = " + Path.Combine(TestHost.Root, "Slots") + "\n");

        CommandoBody = Body("CommandoBody", TeamIndex.Player);
        // The portrait texture is named so the slot menu can be checked for the survivor's icon.
        CommandoBody.GetComponent<CharacterBody>().portraitIcon = new Texture { name = "texCommandoIcon" };
        SeekerBody = Body("SeekerBody", TeamIndex.Player);
        SeekerBody.AddComponent<InputBankTest>();
        SeekerBody.AddComponent<EntityStateMachine>();
        UnseenHandSkill = new SkillDef { skillNameToken = "SEEKER_SECONDARY_NAME", baseRechargeInterval = 6f };
        // The Seeker body's one skill slot has a single variant, the UnseenHand skill def with a 6
        // second recharge.
        SeekerBody.AddComponent<GenericSkill>().skillFamily = new SkillFamily { variants = new[] { new SkillFamily.Variant { skillDef = UnseenHandSkill } } };
        BrotherArmor = new BuffDef { name = "bdBrotherArmor" };
        BrotherBody = Brother("BrotherBody");
        BrotherHurtBody = Brother("BrotherHurtBody");
        BrotherHurtBodyP3 = Brother("BrotherHurtBodyP3");
        // Only BrotherBody is registered under its Addressables key; the hurt bodies are reached
        // through the content pack alone.
        Addressables.assets["RoR2/Base/Brother/BrotherBody.prefab"] = BrotherBody;
        Commando = new SurvivorDef { name = "Commando", bodyPrefab = CommandoBody, displayNameToken = "COMMANDO_BODY_NAME" };
        Seeker = new SurvivorDef { name = "Seeker", bodyPrefab = SeekerBody, displayNameToken = "SEEKER_BODY_NAME" };

        // Stage order sets each scene's place in a run: golemplains 1, goolake 2, moon2 and
        // meridian 6, and the intermission voidraid 7.
        ContentManager.SetContent(new ContentPack
        {
            sceneDefs = new[]
            {
                Scene("title", SceneType.Menu, 0), Scene("lobby", SceneType.Lobby, 0), Scene("golemplains", SceneType.Stage, 1),
                Scene("goolake", SceneType.Stage, 2), Scene("moon2", SceneType.Stage, 6), Scene("meridian", SceneType.Stage, 6),
                Scene("voidraid", SceneType.Intermission, 7),
            },
            bodyPrefabs = new[] { CommandoBody, SeekerBody, BrotherBody, BrotherHurtBody, BrotherHurtBodyP3 },
            survivorDefs = new[] { Commando, Seeker },
            difficultyDefs = new[] { new DifficultyDef("DIFFICULTY_EASY_NAME"), new DifficultyDef("DIFFICULTY_NORMAL_NAME"), new DifficultyDef("DIFFICULTY_HARD_NAME") },
            gameModePrefabs = new[] { Host.Prefab("ClassicRun").AddComponent<Run>(), Host.Prefab("EclipseRun").AddComponent<Run>() },
        });
        // English strings behind the map, survivor and difficulty tokens, which appear in slot
        // labels and console output.
        Language.SetStrings("en", new Dictionary<string, string>
        {
            ["MAP_GOLEMPLAINS"] = "Titanic Plains", ["MAP_GOOLAKE"] = "Abandoned Aqueduct", ["MAP_MOON2"] = "Commencement",
            ["MAP_MERIDIAN"] = "Prime Meridian", ["MAP_VOIDRAID"] = "The Planetarium",
            ["COMMANDO_BODY_NAME"] = "Commando", ["SEEKER_BODY_NAME"] = "Seeker",
            ["DIFFICULTY_EASY_NAME"] = "Drizzle", ["DIFFICULTY_NORMAL_NAME"] = "Rainstorm", ["DIFFICULTY_HARD_NAME"] = "Monsoon",
            ["SEEKER_SPECIAL_ALT1_DESCRIPTION"] = "Fire a <style=cIsDamage>piercing</style>, spectral hand for <style=cIsDamage>400%-700% damage</style>.",
            ["SEEKER_SECONDARY_DESCRIPTION"] = "Summon a hand from the ground, dealing <style=cIsDamage>600% damage</style>.",
        });
        Language.SetCurrentLanguage("en");

        // The log is cleared first, so BootLog holds only what plugin loading and profile boot
        // print.
        TestHost.ClearLog();
        // ProperSave loads before SaveSlots, and MithrixRunTweaks and the two optional mods load
        // after.
        Chainloader.Start(typeof(ProperSave.ProperSavePlugin), typeof(SaveSlotsPlugin), typeof(MithrixRunTweaks.MithrixRunTweaksPlugin),
            typeof(VoidlingRework.VoidlingReworkPlugin), typeof(GuaranteedHalcyonShrine.GuaranteedHalcyonShrinePlugin));
        GameHost.Boot("Ann", "profile1.xml", Commando);
        BootLog = TestHost.Log;
        TestHost.Seconds(0.1f);
    }

    /// <summary>
    /// The name token is "MAP_" plus the upper-cased name. For example, "goolake" gives
    /// "MAP_GOOLAKE", a key set in the strings above.
    /// </summary>
    private static SceneDef Scene(string name, SceneType type, int order) =>
        new SceneDef { name = name, cachedName = name, nameToken = "MAP_" + name.ToUpperInvariant(), sceneType = type, stageOrder = order };

    private static GameObject Body(string name, TeamIndex team)
    {
        var body = Host.Prefab(name);
        body.AddComponent<CharacterBody>();
        body.AddComponent<HealthComponent>();
        body.AddComponent<TeamComponent>().teamIndex = team;
        body.AddComponent<Interactor>();
        return body;
    }

    /// <summary>
    /// A monster body with 10000 base health and a super armor controller. Its private buff and
    /// effect fields are set through Traverse.
    /// </summary>
    private static GameObject Brother(string name)
    {
        var body = Body(name, TeamIndex.Monster);
        body.GetComponent<CharacterBody>().baseMaxHealth = 10000f;
        var armor = body.AddComponent<BrotherSuperArmorController>();
        HarmonyLib.Traverse.Create(armor).Field("buffToApply").SetValue(BrotherArmor);
        HarmonyLib.Traverse.Create(armor).Field("applicationEffectPrefab").SetValue(Host.Prefab("BrotherArmorEffect"));
        return body;
    }

    // Back in the lobby with no run, no slots, no ProperSave saves and nothing left from a test;
    // with clean false the slots, saves and scenes stay.
    public static void ToLobby(bool clean = true)
    {
        // Boot runs first, so ToLobby can be a test's first call.
        Boot();
        if (Run.instance)
        {
            NetworkSession.instance.EndRun();
            // A frame passes so the ended run is torn down before the lobby is loaded.
            Host.Frame();
        }
        // Without cleaning, only the scene returns to the lobby. Slots, ProperSave files and
        // plugin fields stay, so a test can go on with the run it just made.
        if (!clean)
        {
            NetworkManager.singleton.ServerChangeScene("lobby");
            TestHost.Seconds(0.1f);
            return;
        }
        ProperSave.Loading.IsLoading = false;
        ProperSave.ProperSavePlugin.CurrentSave = null;
        // -1 leaves both slot choices unset, so the next new run goes to the first empty slot.
        SaveSlotsPlugin.activeSlot = SaveSlotsPlugin.nextNewRunSlot = -1;
        SaveSlotsPlugin.justLoaded = false;
        SaveSlotsPlugin.pendingCheckpoint = null;
        // Empties the SaveSlots folder and ProperSave's save folder, skipping either folder if it
        // does not exist.
        foreach (var dir in new[] { SaveSlotsPlugin.Folder, Path.Combine(Application.persistentDataPath, "ProperSave", "Saves") })
            foreach (var file in Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0]) File.Delete(file);
        GameHost.sceneContent.Clear();
        NetworkServer.active = true;
        NetworkManager.singleton.ServerChangeScene("lobby");
        TestHost.Seconds(0.1f);
        // The log is cleared last, so a test sees only its own output.
        TestHost.ClearLog();
    }

    // A new run from the lobby, up to its first stage begun with the players in it.
    public static void StartRun()
    {
        PreGameController.instance.StartRun();
        // 0.2 seconds of simulated time let the first stage begin with the players in it.
        TestHost.Seconds(0.2f);
    }

    /// <summary>
    /// The body of the first player controller, which is the local player in these tests.
    /// </summary>
    public static CharacterBody PlayerBody => PlayerCharacterMasterController.instances[0].master.GetBody();
}
