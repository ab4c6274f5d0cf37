// The stage objects the SaveSlots tests put in their scenes, as the game's scenes hold them.
using System;
using System.IO;
using System.Linq;
using ProperSave;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Tests;

/// <summary>
/// Registers a builder in GameHost.sceneContent for each test scene name, each creating plain
/// GameObjects that carry the components the SaveSlots code reads, and supplies helpers the tests
/// share. Positions are fixed along the axes so checkpoint anchors, spots and arena centres can be
/// asserted exactly. Find, Player and MovePlayer act on the current scene and player. Reload and Go
/// advance the test clock so loading and stage changes finish before the caller asserts.
/// WriteProperSave writes a ProperSave file straight from the current run.
/// </summary>
public static class Scenes
{
    public static GameObject Obj(string name, Vector3 position, params Type[] components)
    {
        var go = new GameObject(name, components);
        go.transform.position = position;
        return go;
    }

    /// <summary>
    /// Everything built here gets a NetworkIdentity first, then the given components, and sits on
    /// the x axis at height 0.
    /// </summary>
    private static GameObject Interactable(string name, float x, params Type[] components) =>
        Obj(name, new Vector3(x, 0f, 0f), new[] { typeof(NetworkIdentity) }.Concat(components).ToArray());

    // A first stage with its teleporter, a chest, a barrel, two shrines, a portal and Access Nodes.
    public static void Plains() => GameHost.sceneContent["golemplains"] = () =>
    {
        // The teleporter at x 100 becomes the anchor of teleporter checkpoints; it also gets a
        // BossGroup.
        var tp = Interactable("Teleporter1(Clone)", 100f).AddComponent<TeleporterInteraction>();
        tp.bossGroup = tp.gameObject.AddComponent<BossGroup>();
        Interactable("Chest1(Clone)", 10f, typeof(PurchaseInteraction), typeof(ChestBehavior));
        Interactable("Barrel1", 20f, typeof(BarrelInteraction));
        Interactable("ShrineChance", 30f, typeof(PurchaseInteraction), typeof(ShrineBehavior));
        // The Halcyonite shrine's state machine is wired by hand to the one on the same object.
        var halcyon = Interactable("ShrineHalcyonite", 50f, typeof(PurchaseInteraction), typeof(EntityStateMachine)).AddComponent<HalcyoniteShrineInteractable>();
        halcyon.stateMachine = halcyon.GetComponent<EntityStateMachine>();
        Obj("PortalSpawnerShop", new Vector3(70f, 0f, 0f), typeof(PortalSpawner));
        var nodes = Obj("AccessCodes", Vector3.zero).AddComponent<AccessCodesMissionController>();
        nodes.nodes = new[] { Node(1), Node(2) };
    };

    /// <summary>
    /// Node ids start at 1 and node n sits at x 80 + n, so nodes 1 and 2 are at 81 and 82.
    /// </summary>
    private static AccessCodesMissionController.AccessCodesNodeData Node(int id) =>
        new() { id = id, node = Obj("AccessNode" + id, new Vector3(80f + id, 0f, 0f), typeof(EntityStateMachine)) };

    // Mithrix's arena, switched off until the fight.
    public static void Moon() => GameHost.sceneContent["moon2"] = () =>
    {
        // Arena and encounter share height 500, and the walls are a child so the ChildLocator can
        // find them by name.
        var arena = Obj("MoonArena", new Vector3(0f, 500f, 0f));
        var encounter = Obj("BrotherEncounter", new Vector3(0f, 500f, 0f), typeof(EntityStateMachine), typeof(ChildLocator));
        encounter.transform.SetParent(arena.transform);
        var walls = Obj("ArenaWalls", Vector3.zero);
        walls.transform.SetParent(encounter.transform);
        // Both the walls and the encounter start inactive, so tests reach the encounter through
        // Resources.FindObjectsOfTypeAll.
        walls.SetActive(false);
        encounter.GetComponent<ChildLocator>().transformPairs = new ChildLocator.NameTransformPair[]
        {
            new() { name = "PreEncounter", transform = encounter.transform }, new() { name = "ArenaWalls", transform = walls.transform },
        };
        encounter.SetActive(false);
    };

    /// <summary>
    /// The trigger carries a BoxCollider, which a restore is expected to disable.
    /// </summary>
    public static void Meridian() => GameHost.sceneContent["meridian"] = () =>
        Obj("MeridianEventTrigger", new Vector3(0f, 200f, 0f), typeof(BoxCollider), typeof(MeridianEventTriggerInteraction));

    // Voidling's three arenas, each with its phase's encounter, and VoidlingRework's controller.
    public static void VoidRaid() => GameHost.sceneContent["voidraid"] = () =>
    {
        var vrc = Obj("VoidRaidGauntletController", Vector3.zero).AddComponent<VoidRaidGauntletController>();
        // Arena i is centred at z 1000 times i, with its crab point 10 further along; only arena 0
        // starts active, so arena 2 sits inactive at z 2000 until reached.
        VoidRaidGauntletController.DonutInfo Donut(int i)
        {
            var root = Obj("Donut" + i, new Vector3(0f, 0f, 1000f * i));
            root.SetActive(i == 0);
            return new() { root = root, crabPosition = Obj("Crab" + i, new Vector3(0f, 0f, 1000f * i + 10f)).transform, returnPoint = Obj("Return" + i, new Vector3(0f, 0f, 1000f * i)).transform };
        }
        vrc.initialDonut = Donut(0);
        vrc.followingDonuts = new[] { Donut(1), Donut(2) };
        // One scripted encounter per phase, three in all, one for each arena.
        vrc.phaseEncounters = Enumerable.Range(1, 3).Select(i => Obj("Phase" + i, Vector3.zero).AddComponent<ScriptedCombatEncounter>()).ToArray();
        Obj("Voidling", Vector3.zero).AddComponent<VoidlingRework.VLController>();
    };

    /// <summary>
    /// FindObjectsOfType skips inactive objects, so this returns null for a name that is absent or
    /// switched off.
    /// </summary>
    public static T Find<T>(string name) where T : UnityEngine.Object =>
        UnityEngine.Object.FindObjectsOfType<T>().FirstOrDefault(o => o.name == name);

    public static Interactor Player => RoR2World.PlayerBody.GetComponent<Interactor>();

    public static void MovePlayer(Vector3 position) => RoR2World.PlayerBody.transform.position = position;

    // Back in the lobby with the slots kept, then the slot is loaded and its run played on.
    public static bool Reload(int slot)
    {
        // The slot files are kept, and the 3.5 s wait lets the load and the checkpoint restore
        // finish; the result says whether LoadSlot accepted the request.
        RoR2World.ToLobby(false);
        bool loaded = SaveSlots.SaveSlotsPlugin.LoadSlot(slot);
        TestHost.Seconds(3.5f);
        return loaded;
    }

    public static string ProperSaveFile(string name) => Path.Combine(Application.persistentDataPath, "ProperSave", "Saves", name + ".sav");

    // A ProperSave save of the run being played, made before SaveSlots was installed.
    public static void WriteProperSave(string name, string userId = null)
    {
        // Header and body are both filled from the running game and written one after the other,
        // the header with the flag true and the body with false.
        var header = new SaveFileHeader();
        header.FillFromCurrentRun();
        if (userId != null) header.Users[0].UserId = userId;
        var body = new SaveFile();
        body.FillFromCurrentRun();
        using var w = new BinaryWriter(File.Create(ProperSaveFile(name)));
        header.Write(w, true);
        body.Write(w, false);
    }

    public static void Go(string scene)
    {
        // A tenth of a second lets the new stage start before the caller checks it.
        Run.instance.AdvanceStage(SceneCatalog.GetSceneDefFromSceneName(scene));
        TestHost.Seconds(0.1f);
    }
}
