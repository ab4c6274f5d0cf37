// R1 to R5: SaveSlots for the RoR2 game loading, saving into slots, checkpoints, loading a slot and
// restoring its checkpoint.
using System.IO;
using System.Linq;
using HarmonyLib;
using ProperSave;
using RoR2;
using SaveSlots;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>
/// Drives whole runs of the game under the test host and checks SaveSlots end to end: a new run
/// picks a slot and saves each stage start, in-stage triggers add a checkpoint, and loading a slot
/// later resumes the run and puts the checkpoint's stage state back. Most tests follow the same
/// order: start a run, act on objects built by Scenes, then read the slot back through SlotStore or
/// reload it with Scenes.Reload. Slot indices count from zero, while log and menu text count from
/// one, so index 0 appears as slot 1. Settings and static plugin fields are shared across tests, so
/// tests that change them put them back in finally blocks.
/// </summary>
public class SaveSlotsRunTests
{
    /// <summary>
    /// Every test begins in the lobby with the plains content registered, so StartRun lands on
    /// golemplains with its teleporter, chest and shrines present.
    /// </summary>
    public SaveSlotsRunTests()
    {
        RoR2World.ToLobby();
        Scenes.Plains();
    }

    private static string ProperSaveFolder => Path.Combine(Application.persistentDataPath, "ProperSave", "Saves");

    [Fact]
    public void R1_LoadBindsConfigHooksAndSilencesProperSave()
    {
        // The boot log reports six slots and their folder under the test root, and the config file
        // and the Harmony prefix on Run.Start, owned by the plugin's GUID, show that settings and
        // hooks were bound at load.
        Assert.Contains("SaveSlots ready: 6 slots in " + Path.Combine(TestHost.Root, "Slots"), RoR2World.BootLog);
        Assert.Contains("SaveAtStageStart = true", File.ReadAllText(Path.Combine(TestHost.Root, "BepInEx", "config", "custom.SaveSlots.cfg")));
        Assert.Contains(SaveSlotsPlugin.GUID, Harmony.GetPatchInfo(AccessTools.Method(typeof(Run), "Start")).Prefixes.Select(p => p.owner));

        // Starting a run must create slot index 0 while ProperSave's own save folder stays empty.
        RoR2World.StartRun();
        Assert.True(SlotStore.Exists(0));
        Assert.Empty(Directory.GetFiles(ProperSaveFolder));
        // A ProperSave file written straight to disk, rather than by the run, is expected to still
        // be there after the game over.
        Scenes.WriteProperSave("save_lobby");
        Run.instance.BeginGameOver(RoR2Content.GameEndings.StandardLoss);
        Assert.Single(Directory.GetFiles(ProperSaveFolder));
    }

    [Fact]
    public void R2_NewRunSavesEachStageStartIntoItsSlot()
    {
        RoR2World.StartRun();
        // The announcement and the first save both happen during StartRun, before any stage is
        // cleared.
        Assert.Contains("This run saves into slot 1.", TestHost.Log);
        Assert.Contains("Saved to slot 1: Stage start.", TestHost.Log);
        // Passing true also reads the stored blob; a stage-start save carries no checkpoint.
        var info = SlotStore.Read(0, true);
        Assert.Equal(("golemplains", "Titanic Plains", 1, "Rainstorm", "Classic", "Stage start"), (info.scene, info.sceneLabel, info.stage, info.difficulty, info.mode, info.kindLabel));
        Assert.Equal(new[] { "Ann (Commando)" }, info.players);
        Assert.Equal(("CommandoBody", "Commando"), (info.hostBody, info.hostSurvivor));
        Assert.Null(info.checkpoint);

        // Advancing a stage overwrites the same slot, moving the stage from 1 to 2, instead of
        // taking slot index 1.
        Scenes.Go("goolake");
        info = SlotStore.Read(0, false);
        Assert.Equal(("goolake", 2), (info.scene, info.stage));
        Assert.False(SlotStore.Exists(1));
    }

    [Fact]
    public void SlotChoice_ChosenThenFirstEmptyThenAllFullAndSwitchedOff()
    {
        // A chosen slot wins over the first empty one and is used up: after this run the field is
        // back to -1, so the next run falls back to the first empty index, 0.
        SaveSlotsPlugin.nextNewRunSlot = 3;
        RoR2World.StartRun();
        Assert.True(SlotStore.Exists(3));
        // ToLobby(false) keeps the slot files between runs, which the fallback check needs.
        RoR2World.ToLobby(false);
        RoR2World.StartRun();
        Assert.True(SlotStore.Exists(0));
        Assert.Equal(-1, SaveSlotsPlugin.nextNewRunSlot);

        // Copying slot 0 into indices 1 to 5 fills all six slots, so the next run finds no empty
        // one and leaves activeSlot at -1 without saving.
        for (int i = 1; i < 6; i++) File.Copy(SlotStore.PathFor(0), SlotStore.PathFor(i), true);
        RoR2World.ToLobby(false);
        TestHost.ClearLog();
        RoR2World.StartRun();
        Assert.Equal(-1, SaveSlotsPlugin.activeSlot);
        Assert.Contains("All save slots are full, so this run isn't being saved.", TestHost.Log);
        Assert.DoesNotContain("Saved to slot", TestHost.Log);

        // The default ToLobby leaves no slot files behind, which the final Exists(0) check relies
        // on; with stage-start saving off, the run creates none.
        RoR2World.ToLobby();
        SaveSlotsPlugin.SaveStageStart.Value = false;
        // The setting is static, so it is restored even if StartRun throws.
        try { RoR2World.StartRun(); }
        finally { SaveSlotsPlugin.SaveStageStart.Value = true; }
        Assert.False(SlotStore.Exists(0));
    }

    [Fact]
    public void R3_TeleporterCheckpointKeepsPlayersUsedThingsAndStageEffects()
    {
        RoR2World.StartRun();
        // Each action marks something the checkpoint must record: a used chest and barrel, a
        // registered portal and an accessed node.
        Scenes.Find<PurchaseInteraction>("Chest1(Clone)").OnInteractionBegin(Scenes.Player);
        Scenes.Find<BarrelInteraction>("Barrel1").OnInteractionBegin(Scenes.Player);
        Scenes.Find<PortalSpawner>("PortalSpawnerShop").TryToRemotelyRegisterToPortal();
        Scenes.Find<EntityStateMachine>("AccessNode1").SetNextState(new EntityStates.Missions.AccessCodes.Node.NodeAccessed());
        // The player's position becomes the checkpoint spot, while the anchor is the teleporter's
        // own position, (100, 0, 0) in the plains content.
        Scenes.MovePlayer(new Vector3(95f, 0f, 3f));
        TeleporterInteraction.instance.OnInteractionBegin(Scenes.Player);

        var cp = SlotStore.Read(0, false).checkpoint;
        Assert.Contains("Saved to slot 1: Teleporter.", TestHost.Log);
        Assert.Equal((CpKind.Teleporter, "golemplains", new Vector3(100f, 0f, 0f), new Vector3(95f, 0f, 3f)), (cp.kind, cp.scene, cp.anchor, cp.spot));
        Assert.Equal(new Vector3(95f, 0f, 3f), cp.players.Single().Value);
        // Used things are keyed by name without the Clone suffix, in the order they were used.
        Assert.Equal(new[] { "Chest1", "Barrel1" }, cp.used.Select(u => u.Key));
        // The accessed node is stored by its id, 1.
        Assert.Equal((2, "PortalSpawnerShop", 1, false), (cp.shrineStacks, cp.portals.Single().Key, cp.accessNodes.Single(), cp.accessDone));
        // The next stage the run has already picked is stored with the checkpoint.
        Assert.Equal(Run.instance.nextStageScene.cachedName, cp.nextScene);
    }

    // Used things are tracked from a second after the stage is populated and every 8 s, so one
    // that is gone by the checkpoint still counts as used.
    [Fact]
    public void Scanning_KeepsThingsGoneBeforeTheCheckpoint()
    {
        RoR2World.StartRun();
        // At 1.2 s the first scan, one second after population, has already seen Chest1, so
        // destroying it afterwards does not drop it.
        TestHost.Seconds(1.2f);
        Object.Destroy(Scenes.Find<ChestBehavior>("Chest1(Clone)").gameObject);
        // Chest2 appears after the first scan; the next scan at 9 s falls before the wait ends at
        // 9.7 s, so it is seen before it is destroyed.
        Scenes.Obj("Chest2", new Vector3(12f, 0f, 0f), typeof(UnityEngine.Networking.NetworkIdentity), typeof(PurchaseInteraction));
        TestHost.Seconds(8.5f);
        Object.Destroy(Scenes.Find<PurchaseInteraction>("Chest2").gameObject);
        TestHost.Seconds(0.1f);
        // Neither chest exists when the teleporter is used, so both names can only come from the
        // earlier scans.
        TeleporterInteraction.instance.OnInteractionBegin(Scenes.Player);
        Assert.Equal(new[] { "Chest1", "Chest2" }, SlotStore.Read(0, false).checkpoint.used.Select(u => u.Key));
    }

    // Each kind saves on its own trigger, once, and not when its setting is off.
    [Fact]
    public void Checkpoints_EachKindOnItsTriggerAndOffWithItsSetting()
    {
        // Content for all three boss scenes is registered before the run so Go can reach each of
        // them.
        Scenes.Moon();
        Scenes.Meridian();
        Scenes.VoidRaid();
        RoR2World.StartRun();
        // A missing slot and a slot without a checkpoint both read as None.
        CpKind Kind() => SlotStore.Read(0, false).checkpoint?.kind ?? CpKind.None;
        // Fires a trigger with one setting switched off, restores the setting even on failure,
        // then expects no checkpoint.
        void Off(BepInEx.Configuration.ConfigEntry<bool> entry, System.Action trigger)
        {
            entry.Value = false;
            try { trigger(); } finally { entry.Value = true; }
            Assert.Equal(CpKind.None, Kind());
        }

        var halcyon = Scenes.Find<PurchaseInteraction>("ShrineHalcyonite");
        Off(SaveSlotsPlugin.CpShrine, () => halcyon.OnInteractionBegin(Scenes.Player));
        // Setting the interaction count back to 0 lets the same shrine trigger again after the
        // switched-off attempt.
        halcyon.GetComponent<HalcyoniteShrineInteractable>().interactions = 0;
        halcyon.OnInteractionBegin(Scenes.Player);
        Assert.Equal(CpKind.Shrine, Kind());
        // After the slot is deleted, a further shrine interaction and a switched-off teleporter
        // must both leave it missing.
        SlotStore.Delete(0);
        halcyon.OnInteractionBegin(Scenes.Player);
        Off(SaveSlotsPlugin.CpTeleporter, () => TeleporterInteraction.instance.OnInteractionBegin(Scenes.Player));
        Assert.False(SlotStore.Exists(0));

        Scenes.Go("moon2");
        // The arena starts inactive, so it is found through Resources.FindObjectsOfTypeAll, which
        // also returns inactive objects.
        var arena = Resources.FindObjectsOfTypeAll<EntityStateMachine>().First(e => e.name == "BrotherEncounter");
        Off(SaveSlotsPlugin.CpMithrix, () => arena.SetNextState(new EntityStates.Missions.BrotherEncounter.PreEncounter()));
        arena.SetNextState(new EntityStates.Missions.BrotherEncounter.PreEncounter());
        // The checkpoint stores the arena's full hierarchy path.
        Assert.Equal(("/MoonArena/BrotherEncounter", CpKind.Mithrix), (SlotStore.Read(0, false).checkpoint.objectPath, Kind()));

        Scenes.Go("meridian");
        Off(SaveSlotsPlugin.CpFalseSon, () => MeridianEventTriggerInteraction.instance.HandleInitializeMeridianEvent());
        // Clearing isTriggered lets the event fire again after the switched-off attempt.
        MeridianEventTriggerInteraction.instance.isTriggered = false;
        MeridianEventTriggerInteraction.instance.HandleInitializeMeridianEvent();
        Assert.Equal(CpKind.FalseSon, Kind());

        Scenes.Go("voidraid");
        var vrc = VoidRaidGauntletController.instance;
        // The first gauntlet opening saves a Voidling checkpoint at phase 3, and a second opening
        // returns false.
        Off(SaveSlotsPlugin.CpVoidling, () => vrc.TryOpenGauntlet(Vector3.zero, default));
        vrc.TryOpenGauntlet(Vector3.zero, default);
        Assert.Equal((CpKind.Voidling, 3), (Kind(), SlotStore.Read(0, false).checkpoint.phase));
        Assert.False(vrc.TryOpenGauntlet(Vector3.zero, default));
        // Phase changes from VoidlingRework's controller update the same checkpoint: entering
        // phase 4 stores 4, and ending phase 11 gives the label Voidling phase 12.
        var vl = Object.FindObjectsOfType<VoidlingRework.VLController>().Single();
        vl.EnterP4();
        Assert.Equal(4, SlotStore.Read(0, false).checkpoint.phase);
        vl.EndP11();
        Assert.Equal("Voidling phase 12", SlotStore.Read(0, false).kindLabel);
    }

    [Fact]
    public void R4_LoadSlotStartsTheRunFromItsSave()
    {
        RoR2World.StartRun();
        Scenes.Go("goolake");
        RoR2World.ToLobby(false);
        // The write time is taken before loading so the test can show that loading a slot does not
        // rewrite its file.
        var written = File.GetLastWriteTimeUtc(SlotStore.PathFor(0));
        TestHost.ClearLog();

        // LoadSlot hands the slot's save to ProperSave and returns with loading still in progress;
        // the stage appears only after time advances.
        Assert.True(SaveSlotsPlugin.LoadSlot(0));
        Assert.True(Loading.IsLoading);
        Assert.Equal("goolake", ProperSavePlugin.CurrentSave.Header.SceneName);
        TestHost.Seconds(0.2f);
        // The run resumes on goolake with one stage cleared, matching the stage-start save made
        // when goolake began.
        Assert.Equal(("goolake", 1), (Stage.instance.sceneDef.cachedName, Run.instance.stageClearCount));
        Assert.False(Loading.IsLoading);
        Assert.Contains("Loaded slot 1: Stage start.", TestHost.Log);
        Assert.DoesNotContain("Saved to slot", TestHost.Log);
        Assert.Equal(written, File.GetLastWriteTimeUtc(SlotStore.PathFor(0)));
        // The loaded slot becomes the run's active slot.
        Assert.Equal(0, SaveSlotsPlugin.activeSlot);

        // ProperSave's own continue loads the active slot, else the most recent one, even when
        // ProperSave itself holds no save to continue.
        RoR2World.ToLobby(false);
        // Clearing ProperSave's save and the active slot leaves only the most recent slot file for
        // ProperSave's continue to fall back on.
        ProperSavePlugin.CurrentSave = null;
        SaveSlotsPlugin.activeSlot = -1;
        SaveSlotsPlugin.Instance.StartCoroutine(Loading.LoadLobby());
        TestHost.Seconds(0.2f);
        Assert.Equal("goolake", Stage.instance.sceneDef.cachedName);
    }

    [Fact]
    public void CanLoad_RefusesWithTheReason()
    {
        // Each refusal is checked in turn, with its state set and then cleared: a negative index,
        // an empty slot, a load already running, a lobby manager reporting isInLobby, a live run,
        // and a run ended but not yet back in the lobby.
        Assert.Equal("There's no save to load.", SaveSlotsPlugin.CanLoad(-1));
        Assert.Equal("Slot 2 is empty.", SaveSlotsPlugin.CanLoad(1));
        Loading.IsLoading = true;
        Assert.Equal("Already loading.", SaveSlotsPlugin.CanLoad(1));
        Loading.IsLoading = false;
        PlatformSystems.lobbyManager = new LobbyManager { isInLobby = true };
        Assert.Equal("Only the host can load.", SaveSlotsPlugin.CanLoad(1));
        PlatformSystems.lobbyManager = null;
        RoR2World.StartRun();
        Assert.Equal("A run is already in progress.", SaveSlotsPlugin.CanLoad(0));
        NetworkSession.instance.EndRun();
        Host.Frame();
        Assert.Equal("Load from the character select screen.", SaveSlotsPlugin.CanLoad(0));

        RoR2World.ToLobby(false);
        // A lobby in a different mode from the slot's run makes LoadSlot fail, put the reason in
        // the menu status and start no run.
        PreGameController.instance.gameModeIndex = (GameModeIndex)1; // EclipseRun
        Assert.False(SaveSlotsPlugin.LoadSlot(0));
        Assert.Equal("Slot 1 is a Classic run; switch the lobby to that mode first.", SlotMenu.status);
        Assert.False(Run.instance);
    }

    [Fact]
    public void R5_RestoreTeleporterCheckpoint()
    {
        // A second network user makes the restore place more than one player; it is removed in
        // finally so later tests start with one.
        var bob = GameHost.AddNetworkUser("Bob", false, RoR2World.Commando);
        try
        {
            RoR2World.StartRun();
            Scenes.Find<PurchaseInteraction>("Chest1(Clone)").OnInteractionBegin(Scenes.Player);
            Scenes.Find<PurchaseInteraction>("ShrineChance").OnInteractionBegin(Scenes.Player);
            Scenes.Find<PortalSpawner>("PortalSpawnerShop").TryToRemotelyRegisterToPortal();
            Scenes.Find<EntityStateMachine>("AccessNode1").SetNextState(new EntityStates.Missions.AccessCodes.Node.NodeAccessed());
            // A non-default next stage shows that the restore puts back the stored choice.
            Run.instance.nextStageScene = SceneCatalog.GetSceneDefFromSceneName("moon2");
            Scenes.MovePlayer(new Vector3(95f, 0f, 3f));
            // The second player stands far from the teleporter, so after the reload it must sit at
            // Ring of the host's spot with index 1.
            PlayerCharacterMasterController.instances[1].master.GetBody().transform.position = new Vector3(300f, 0f, 0f);
            TeleporterInteraction.instance.OnInteractionBegin(Scenes.Player);

            Assert.True(Scenes.Reload(0));
            Assert.Equal(new Vector3(95f, 0f, 3f), RoR2World.PlayerBody.footPosition);
            Assert.Equal(SaveSlotsPlugin.Ring(new Vector3(95f, 0f, 3f), 1), PlayerCharacterMasterController.instances[1].master.GetBody().footPosition);
            // The used chest must be gone after the reload, and the used shrine can neither be
            // bought nor pinged.
            Assert.Null(Scenes.Find<ChestBehavior>("Chest1(Clone)"));
            var shrine = Scenes.Find<ShrineBehavior>("ShrineChance");
            Assert.False(shrine.GetComponent<PurchaseInteraction>().available || shrine.pingable);
            // The teleporter is no longer idle, and the portal and access node are back in their
            // saved states.
            Assert.False(TeleporterInteraction.instance.isIdle);
            Assert.True(Scenes.Find<PortalSpawner>("PortalSpawnerShop").hasRegisteredToTeleporter);
            Assert.Equal(1, ((EntityStates.Missions.AccessCodes.Node.NodeActive)Scenes.Find<EntityStateMachine>("AccessNode1").state).Id);
            Assert.Equal((1, "moon2"), (AccessCodesMissionController.instance.Network_currentCode, Run.instance.nextStageScene.cachedName));
            // The restore also sets GuaranteedHalcyonShrine's defeated flag, and the checkpoint
            // stays in the slot.
            Assert.True(GuaranteedHalcyonShrine.GuaranteedHalcyonShrinePlugin.shrineDefeated);
            Assert.Equal(CpKind.Teleporter, SlotStore.Read(0, false).checkpoint.kind);
            Assert.Contains("Checkpoint restored: Teleporter", TestHost.Log);
        }
        finally { Object.DestroyImmediate(bob.gameObject); }
    }

    // The other kinds: the shrine, the arena, the trigger and the gauntlets are brought back too,
    // and a checkpoint from another scene is only warned about.
    [Fact]
    public void Restore_EachKindAndAnotherScene()
    {
        Scenes.Moon();
        Scenes.Meridian();
        Scenes.VoidRaid();
        RoR2World.StartRun();
        Scenes.Find<PurchaseInteraction>("ShrineHalcyonite").OnInteractionBegin(Scenes.Player);
        // A shrine checkpoint brings the shrine back with its one interaction counted.
        Assert.True(Scenes.Reload(0));
        Assert.Equal(1, Scenes.Find<HalcyoniteShrineInteractable>("ShrineHalcyonite").interactions);

        Scenes.Go("moon2");
        Resources.FindObjectsOfTypeAll<EntityStateMachine>().First(e => e.name == "BrotherEncounter").SetNextState(new EntityStates.Missions.BrotherEncounter.PreEncounter());
        // The arena comes back in its PreEncounter state with its walls switched on.
        Assert.True(Scenes.Reload(0));
        var arena = Scenes.Find<EntityStateMachine>("BrotherEncounter");
        Assert.IsType<EntityStates.Missions.BrotherEncounter.PreEncounter>(arena.state);
        Assert.True(arena.GetComponent<ChildLocator>().FindChild("ArenaWalls").gameObject.activeSelf);

        Scenes.Go("meridian");
        MeridianEventTriggerInteraction.instance.HandleInitializeMeridianEvent();
        // The Meridian trigger comes back as triggered, with its collider off.
        Assert.True(Scenes.Reload(0));
        Assert.True(MeridianEventTriggerInteraction.instance.isTriggered);
        Assert.False(MeridianEventTriggerInteraction.instance.GetComponent<BoxCollider>().enabled);

        Scenes.Go("voidraid");
        VoidRaidGauntletController.instance.TryOpenGauntlet(Vector3.zero, default);
        // Phase 4 reloads into the third arena, index 2, where only the third encounter is marked
        // spawned and the player stands within 5 of that arena's centre at z 2000.
        Object.FindObjectsOfType<VoidlingRework.VLController>().Single().EnterP4();
        Assert.True(Scenes.Reload(0));
        var vrc = VoidRaidGauntletController.instance;
        Assert.Equal(2, vrc.gauntletIndex);
        Assert.Equal(new[] { false, false, true }, vrc.phaseEncounters.Select(e => e.hasSpawnedServer));
        Assert.True(SaveSlotsPlugin.Flat(RoR2World.PlayerBody.footPosition - new Vector3(0f, 0f, 2000f)) < 5f);
        // VoidlingRework is told to start from its checkpoint phase, and the slot still records
        // phase 4.
        Assert.True(VoidlingRework.VoidlingReworkPlugin.CheckpointStartPhase9);
        Assert.Equal(4, SlotStore.Read(0, false).checkpoint.phase);

        // Rewriting the slot with its checkpoint scene changed to moon2 while the saved run is in
        // voidraid makes the restore log a warning and leave the gauntlet at index 0.
        var info = SlotStore.Read(0, true);
        info.checkpoint.scene = "moon2";
        SlotStore.Write(0, info, info.checkpoint, info.blob);
        Assert.True(Scenes.Reload(0));
        Assert.Contains("Checkpoint was saved in moon2 but the run loaded into voidraid", TestHost.Log);
        Assert.Equal(0, VoidRaidGauntletController.instance.gauntletIndex);
    }
}
