/*
 * Replaces ProperSave's single save with numbered slots. Harmony prefixes stop ProperSave's own
 * saving, and the server writes the run's ProperSave header and body into the active slot at each
 * stage start and at checkpoint moments: Halcyon Shrine, teleporter, Mithrix, False Son and
 * Voidling phases. Loading reads a slot back into a header and body, hands them to ProperSave as
 * its current save and starts the run with Loading.IsLoading set. Static fields carry state across
 * the run. activeSlot and nextNewRunSlot pick the slot, justLoaded and pendingCheckpoint tell the
 * first stage after a load to restore a checkpoint, and restore tracks that restoration.
 * Checkpoint saves wait until the restoration is done, while a RespawnCharacter prefix places
 * players around the checkpoint spot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Missions.BrotherEncounter;
using HarmonyLib;
using ProperSave;
using ProperSave.Data;
using ProperSave.SaveData;
using ProperSave.Utils;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

[assembly: HG.Reflection.SearchableAttribute.OptIn]

namespace SaveSlots
{
    /// <summary>
    /// ProperSave is a hard dependency because its types are used and patched directly. The other
    /// two are soft: their types and members are looked up by name at run time, and each use is
    /// skipped when the lookup finds nothing.
    /// </summary>
    [BepInDependency("com.KingEnderBrine.ProperSave", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("custom.VoidlingRework", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("custom.GuaranteedHalcyonShrine", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(GUID, "SaveSlots", Version)]
    public class SaveSlotsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string GUID = "custom.SaveSlots";
        public const string Version = "1.3.2";
        /// <summary>
        /// Slots are indexed 0 to 5 in code and shown to players and console commands as 1 to 6, so
        /// every message prints slot + 1 and every command subtracts one.
        /// </summary>
        public const int SlotCount = 6;

        /// <summary>
        /// Set in Awake so static hooks and event handlers can start coroutines on the plugin's
        /// MonoBehaviour.
        /// </summary>
        internal static SaveSlotsPlugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// All entries are bound in Awake. They are static so the static Harmony patch methods can
        /// read them.
        /// </summary>
        internal static ConfigEntry<string> FolderConfig;
        internal static ConfigEntry<bool> SaveStageStart;
        internal static ConfigEntry<bool> CpShrine, CpTeleporter, CpMithrix, CpFalseSon, CpVoidling;
        internal static ConfigEntry<bool> RemoveUsed;
        internal static ConfigEntry<bool> DeathButton;
        internal static ConfigEntry<bool> ImportProperSave;
        internal static ConfigEntry<bool> ChatMessages;

        /// <summary>
        /// -1 means this run saves nowhere: SaveNow, SaveCheckpoint, SavingAllowed and the game
        /// over button all check for a negative value and do nothing.
        /// </summary>
        internal static int activeSlot = -1;       // slot the current run saves into
        /// <summary>
        /// Consumed and reset to -1 by RunStartPrefix when a new run begins, and cleared by
        /// LoadSlot, since a loaded run uses the loaded slot instead.
        /// </summary>
        internal static int nextNewRunSlot = -1;   // chosen slot for a run that hasn't started
        /// <summary>
        /// Set from the slot file in LoadSlot and taken (then nulled) by the first
        /// OnServerStageBegin after the load.
        /// </summary>
        internal static Checkpoint pendingCheckpoint;
        /// <summary>
        /// Cleared by that same stage begin, which is why the loaded stage gets no stage-start save
        /// of its own.
        /// </summary>
        internal static bool justLoaded;           // the run we're starting is a load
        /// <summary>
        /// While true, PrepareStageRng uses firstStageRng instead of ProperSave's recorded stage
        /// RNG. It is cleared when the run first advances a stage and whenever a load starts.
        /// </summary>
        internal static bool newRunFirstStage;     // the next stage is the first of a new run
        /// <summary>
        /// Captured once per new run by GenerateStageRngPrefix and dropped at each Run.Start and
        /// load.
        /// </summary>
        internal static RunRngData firstStageRng;
        /// <summary>
        /// Non-null from StartRestore until the next stage begin, Run.Start or run destruction.
        /// Coroutines compare it with their own Restore and stop as soon as it has been replaced.
        /// </summary>
        internal static Restore restore;
        /// <summary>
        /// Set by LoadAfterRunEnd, read by PostRunPrefix, and cleared by WaitForLobbyThenLoad once
        /// the lobby appears or its wait times out.
        /// </summary>
        internal static bool overridePostRunToLobby; // send the ended run to the lobby so a slot can be loaded there
        /// <summary>
        /// Chat line queued for the next server stage begin, where OnServerStageBegin says it once
        /// and nulls it.
        /// </summary>
        private static string announcement;

        /// <summary>
        /// Falls back to a folder under the BepInEx root both when the config isn't bound yet and
        /// when the setting is empty or only whitespace.
        /// </summary>
        internal static string Folder
        {
            get
            {
                var f = FolderConfig == null ? "" : FolderConfig.Value;
                if (string.IsNullOrWhiteSpace(f))
                    f = Path.Combine(Paths.BepInExRootPath, "SaveSlots");
                return f;
            }
        }

        /// <summary>
        /// Binds all settings first, because the hooks and event handlers below read them as soon
        /// as they fire.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Log = Logger;
            FolderConfig = Config.Bind("Slots", "Folder", "", "Folder for the save slot files. Empty = BepInEx/SaveSlots in this mod profile.");
            SaveStageStart = Config.Bind("Slots", "SaveAtStageStart", true, "Save into the run's slot at the start of every stage (like ProperSave).");
            ChatMessages = Config.Bind("Slots", "ChatMessages", true, "Say in chat when the run is saved and which slot it uses.");
            CpShrine = Config.Bind("Checkpoints", "HalcyonShrine", true, "Save when a Halcyon Shrine is activated. Loading it puts you beside the shrine and activates it again.");
            CpTeleporter = Config.Bind("Checkpoints", "Teleporter", true, "Save when the teleporter is activated. Loading it puts you beside the teleporter and activates it again (Mountain Shrine stacks and portal orbs are kept).");
            CpMithrix = Config.Bind("Checkpoints", "Mithrix", true, "Save when the Mithrix fight starts. Loading it puts you in the arena and starts the fight (no pillars or climb).");
            CpFalseSon = Config.Bind("Checkpoints", "FalseSon", true, "Save when the False Son fight starts. Loading it starts the fight (no climb).");
            CpVoidling = Config.Bind("Checkpoints", "Voidling", true, "Save at the end of VoidlingRework's phases 1, 5, 8 and 11. Loading one starts the next phase (2, 6, 9 or 12).");
            RemoveUsed = Config.Bind("Checkpoints", "KeepUsedInteractablesUsed", true, "Things used before a checkpoint stay used when it's loaded: chests, barrels, terminals and drones are gone, and shrines (Mountain, Halcyon, Descent and the rest) stay where they were but can't be used again. Their effects carry over: Mountain Shrine bosses, Access Nodes, portal orbs and extra portals.");
            ImportProperSave = Config.Bind("Slots", "ImportProperSaveSave", true, "When the host opens the Save Slots window, the save ProperSave itself would continue for this lobby (one made without SaveSlots, e.g. before switching to it) is copied into the first empty slot, once per save. The ProperSave file is left as it is.");
            DeathButton = Config.Bind("Death screen", "LoadButton", true, "Add a button to the game over screen that loads the run's slot again (not added when RespawnButton is installed; its button loads the slot instead).");

            // Every patch target is resolved by name inside InstallHooks, and a missing target is
            // logged and skipped rather than stopping the plugin.
            InstallHooks(new Harmony(GUID));
            // Each server stage start either saves into the active slot or, right after a load,
            // restores the slot's checkpoint.
            Stage.onServerStageBegin += OnServerStageBegin;
            // The used-interactables scan runs one second after the scene director has populated
            // the stage, so the spawned interactables exist when it looks. The Instance check
            // guards against the plugin object having been destroyed.
            SceneDirector.onPostPopulateSceneServer += sd => { if (Instance) Instance.StartCoroutine(ScanSoon()); };
            // A destroyed run leaves no restoration or used-object state behind for the next one.
            Run.onRunDestroyGlobal += _ => { restore = null; Interactables.Reset(); };
            // Any scene change closes the slot menu, so it never stays open over a different
            // scene.
            SceneManager.activeSceneChanged += (a, b) => SlotMenu.Close();
            Log.LogInfo("SaveSlots ready: " + SlotCount + " slots in " + Folder);
        }

        /// <summary>
        /// Time of the next periodic scan, in unscaled seconds.
        /// </summary>
        private static float nextScan;
        void Update()
        {
            // Only the host with a running run tracks interactables.
            if (!NetworkServer.active || !Run.instance) return;
            // The set of used interactables is built up while the stage is played.
            if (Time.unscaledTime >= nextScan)
            {
                // Scans at most every 8 unscaled seconds. Any exception is logged at debug level
                // and swallowed, so a failing scan never breaks the Update loop.
                nextScan = Time.unscaledTime + 8f;
                try { Interactables.Scan(); } catch (Exception e) { Log.LogDebug("Scan: " + e.Message); }
            }
        }

        /// <summary>
        /// One delayed scan started after scene population. It uses the same swallow-and-log
        /// handling as Update.
        /// </summary>
        private static IEnumerator ScanSoon()
        {
            yield return new WaitForSeconds(1f);
            try { Interactables.Scan(); } catch (Exception e) { Log.LogDebug("Scan: " + e.Message); }
        }

        // ------------------------------ hooks ------------------------------

        private static void InstallHooks(Harmony h)
        {
            // ProperSave's assembly is reached through its public SaveFile type. Saving and
            // LobbyUI are then looked up by name, and AccessTools.Method returns null for a
            // missing one, which Patch logs.
            var asm = typeof(SaveFile).Assembly;
            var saving = asm.GetType("ProperSave.Saving");
            var lobbyUi = asm.GetType("ProperSave.LobbyUI");
            // ProperSave's own saving is switched off completely and every run save goes to the active slot instead.
            Patch(h, AccessTools.Method(saving, "SaveGame"), nameof(SkipPrefix));
            Patch(h, AccessTools.Method(saving, "RunOnServerGameOver"), nameof(SkipPrefix));
            // ProperSave's lobby load is replaced by a slot load, and its lobby button opens the
            // slot menu instead.
            Patch(h, AccessTools.Method(typeof(Loading), "LoadLobby"), prefix: nameof(LoadLobbyPrefix));
            Patch(h, AccessTools.Method(lobbyUi, "LoadOnInputEvent"), prefix: nameof(LobbyButtonPrefix));
            Patch(h, AccessTools.Method(lobbyUi, "UpdateLobbyControls"), postfix: nameof(LobbyControlsPostfix));
            // Run.Start, GenerateStageRNG and AdvanceStage together decide the slot a new run uses
            // and which stage RNG its first-stage saves record.
            Patch(h, AccessTools.Method(typeof(Run), "Start"), prefix: nameof(RunStartPrefix));
            Patch(h, AccessTools.Method(typeof(Run), "GenerateStageRNG"), prefix: nameof(GenerateStageRngPrefix));
            Patch(h, AccessTools.Method(typeof(Run), "AdvanceStage"), prefix: nameof(AdvanceStagePrefix));
            // Lets a checkpoint restoration choose where each player respawns on the loaded stage.
            Patch(h, AccessTools.Method(typeof(Stage), "RespawnCharacter"), prefix: nameof(RespawnCharacterPrefix));
            // The next five hooks are the checkpoint triggers. Each one calls SaveCheckpoint only
            // when SavingAllowed passes for its config entry.
            Patch(h, AccessTools.Method(typeof(HalcyoniteShrineInteractable), "TrackInteractions"), prefix: nameof(ShrinePrefix));
            Patch(h, AccessTools.Method(typeof(TeleporterInteraction.IdleState), "OnInteractionBegin"), prefix: nameof(TeleporterPrefix));
            Patch(h, AccessTools.Method(typeof(PreEncounter), "OnEnter"), postfix: nameof(MithrixPostfix));
            Patch(h, AccessTools.Method(typeof(MeridianEventTriggerInteraction), "HandleInitializeMeridianEvent"), prefix: nameof(FalseSonPrefix));
            Patch(h, AccessTools.Method(typeof(VoidRaidGauntletController), "TryOpenGauntlet"), postfix: nameof(GauntletPostfix));
            // Priority 800 is Harmony's First priority, so this skip check runs ahead of any
            // normal-priority prefix on BeginEncounter.
            Patch(h, AccessTools.Method(typeof(ScriptedCombatEncounter), "BeginEncounter"), prefix: nameof(BeginEncounterPrefix), prefixPriority: 800);
            Patch(h, AccessTools.Method(typeof(GameEndReportPanelController), "SetDisplayData"), postfix: nameof(GameEndPostfix));
            // VoidlingRework is optional. Its EnterP4 and EndP11 hooks are only installed when the
            // type is loaded, and EndP11 only when that method exists.
            var vl = AccessTools.TypeByName("VoidlingRework.VLController");
            if (vl != null)
            {
                Patch(h, AccessTools.Method(vl, "EnterP4"), postfix: nameof(VoidlingP4Postfix));
                var p11 = AccessTools.Method(vl, "EndP11");
                if (p11 != null)
                    Patch(h, p11, postfix: nameof(VoidlingP12Postfix));
            }
            // Every Run type's own HandlePostRunDestination gets the redirect prefix, so a run
            // ended for a slot load goes to the lobby whatever its game mode.
            foreach (var m in PostRunMethods()) Patch(h, m, prefix: nameof(PostRunPrefix));
        }

        /// <summary>
        /// A prefix or postfix is named by a private static method of this class. prefixPriority
        /// stays at Harmony's default unless a value of 0 or more is given. A Harmony failure is
        /// logged and the remaining hooks still install.
        /// </summary>
        private static void Patch(Harmony h, MethodBase target, string prefix = null, string postfix = null, int prefixPriority = -1)
        {
            if (target == null) { Log.LogWarning("Hook target missing for " + (prefix ?? postfix)); return; }
            try
            {
                HarmonyMethod pre = null;
                if (prefix != null) { pre = new HarmonyMethod(typeof(SaveSlotsPlugin).GetMethod(prefix, BindingFlags.Static | BindingFlags.NonPublic)); if (prefixPriority >= 0) pre.priority = prefixPriority; }
                h.Patch(target, prefix: pre, postfix: postfix == null ? null : new HarmonyMethod(typeof(SaveSlotsPlugin).GetMethod(postfix, BindingFlags.Static | BindingFlags.NonPublic)));
            }
            catch (Exception e) { Log.LogError("Could not hook " + target.DeclaringType?.Name + "." + target.Name + ": " + e); }
        }

        /// <summary>
        /// Searches every loaded assembly for Run and its subclasses and returns each non-abstract
        /// HandlePostRunDestination they declare themselves. DeclaredOnly keeps an inherited method
        /// from being returned twice.
        /// </summary>
        private static IEnumerable<MethodInfo> PostRunMethods()
        {
            var list = new List<MethodInfo>();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; } // the types that did load
                catch { continue; }
                if (types == null) continue;
                foreach (var t in types)
                {
                    // && binds tighter than ||, so this skips null entries and any type that is
                    // neither Run nor derived from it.
                    if (t == null || t != typeof(Run) && !t.IsSubclassOf(typeof(Run))) continue;
                    // Both public and non-public instance methods are searched, since an
                    // override's visibility can differ from type to type.
                    var m = t.GetMethod("HandlePostRunDestination", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (m != null && !m.IsAbstract) list.Add(m);
                }
            }
            return list;
        }

        // ------------------------------ prefixes ------------------------------

        private static bool SkipPrefix() { return false; }

        /// <summary>
        /// LoadLobby is a coroutine, so its enumerator result is replaced. The active slot is used
        /// if one is set, otherwise SlotStore.MostRecent(). A negative result from that makes
        /// CanLoad report that there is no save.
        /// </summary>
        private static bool LoadLobbyPrefix(ref IEnumerator __result)
        {
            __result = LoadSlotRoutine(activeSlot >= 0 ? activeSlot : SlotStore.MostRecent());
            return false;
        }

        /// <summary>
        /// The original lobby click handler never runs. The menu takes over loading.
        /// </summary>
        private static bool LobbyButtonPrefix()
        {
            SlotMenu.Open();
            return false;
        }

        /// <summary>
        /// Runs after each LobbyUI control update, relabelling ProperSave's lobby button, which is
        /// read from LobbyUI's static lobbyButton field by reflection. The button stays clickable
        /// only for the host, and the tooltip shows which slot the next new run will use. Any
        /// failure is logged at debug level and leaves the button as it was.
        /// </summary>
        private static void LobbyControlsPostfix()
        {
            try
            {
                var lobbyUi = typeof(SaveFile).Assembly.GetType("ProperSave.LobbyUI");
                var button = AccessTools.Field(lobbyUi, "lobbyButton")?.GetValue(null) as GameObject;
                if (!button) return;
                bool host = IsLobbyHost();
                var hg = button.GetComponent<HGButton>();
                if (hg)
                {
                    hg.interactable = host;
                    hg.hoverToken = "Load a save slot, or pick the slot the next new run saves into.";
                }
                var txt = button.GetComponent<LanguageTextMeshController>();
                // The token is compared first so it isn't set again on every update.
                if (txt && txt.token != "Save Slots") txt.token = "Save Slots";
                var tip = button.GetComponent<TooltipProvider>();
                if (tip) tip.SetContent(new TooltipContent
                {
                    titleToken = "Save Slots",
                    overrideBodyText = host ? "Next new run saves into: " + NewRunSlotText() + "." : "Only the host can load or choose save slots.",
                    titleColor = Color.black,
                    disableBodyRichText = false,
                });
            }
            catch (Exception e) { Log.LogDebug("Lobby button: " + e.Message); }
        }

        /// <summary>
        /// A pure client (a client running without a server) is never host. Otherwise the local
        /// player counts as host when there is no lobby manager or when isInLobby equals ownsLobby:
        /// in a lobby and owning it gives true, not in any lobby gives true, and in someone else's
        /// lobby gives false. If the lookup throws, an active server counts as host.
        /// </summary>
        internal static bool IsLobbyHost()
        {
            try
            {
                if (!NetworkServer.active && NetworkClient.active) return false;
                return PlatformSystems.lobbyManager == null || PlatformSystems.lobbyManager.isInLobby == PlatformSystems.lobbyManager.ownsLobby;
            }
            catch { return NetworkServer.active; }
        }

        /// <summary>
        /// Runs for new runs and for loads alike, so the per-stage restoration state and the
        /// first-stage RNG are cleared in both cases before telling them apart.
        /// </summary>
        private static void RunStartPrefix()
        {
            if (!NetworkServer.active) return;
            restore = null;
            Interactables.Reset();
            firstStageRng = null;
            // Loading a save starts through the same Run.Start, but that's a load, not a new run.
            if (Loading.IsLoading) { newRunFirstStage = false; return; }
            // From here on the run is new: it saves its first stage with the RNG captured at
            // start, and any checkpoint left over from an earlier load is dropped.
            newRunFirstStage = true;
            justLoaded = false;
            pendingCheckpoint = null;
            // Example: nextNewRunSlot is 2, so activeSlot becomes 2 and the announcement says slot
            // 3. With no choice made and every slot full, FirstEmpty gives -1 and the run doesn't
            // save.
            activeSlot = nextNewRunSlot >= 0 ? nextNewRunSlot : SlotStore.FirstEmpty();
            // The choice applies to one run only.
            nextNewRunSlot = -1;
            // Said in chat on the first stage begin of the run.
            announcement = activeSlot >= 0 ? "This run saves into slot " + (activeSlot + 1) + "." : "All save slots are full, so this run isn't being saved. Delete a slot or choose one in the Save Slots menu.";
        }

        // The stage RNG the new run began with is kept for its first stage's save.
        private static void GenerateStageRngPrefix(Run __instance)
        {
            // Only the first call after Run.Start is recorded, since firstStageRng stays set until
            // the next run starts or loads. That keeps the RNG from before the first stage was
            // generated.
            if (NetworkServer.active && newRunFirstStage && firstStageRng == null) firstStageRng = MakeRng(__instance);
        }

        /// <summary>
        /// After the first stage, saves rely on ProperSave's own Saving.PreStageRng instead of
        /// firstStageRng.
        /// </summary>
        private static void AdvanceStagePrefix() { newRunFirstStage = false; }

        /// <summary>
        /// Snapshots the run's RNG generators in ProperSave's RunRngData form. Any generator that
        /// is still null is filled with one shared snapshot of runRNG, taken separately from
        /// runRng's own copy.
        /// </summary>
        internal static RunRngData MakeRng(Run run)
        {
            var next = RngData.Create(run.runRNG);
            return new RunRngData
            {
                runRng = RngData.Create(run.runRNG),
                nextStageRng = run.nextStageRng != null ? RngData.Create(run.nextStageRng) : next,
                stageRngGenerator = run.stageRngGenerator != null ? RngData.Create(run.stageRngGenerator) : next,
                loopRngGenerator = run.loopRngGenerator != null ? RngData.Create(run.loopRngGenerator) : next,
                rerollStageRng = run.rerollStageRng != null ? RngData.Create(run.rerollStageRng) : next,
            };
        }

        /// <summary>
        /// Example: no slot chosen and slot index 3 is the first empty one, so this gives "slot 4
        /// (first empty)". With every slot full, it says nothing will be saved.
        /// </summary>
        internal static string NewRunSlotText()
        {
            if (nextNewRunSlot >= 0) return "slot " + (nextNewRunSlot + 1);
            int free = SlotStore.FirstEmpty();
            return free < 0 ? "nothing, all slots are full" : "slot " + (free + 1) + " (first empty)";
        }

        // ------------------------------ saving ------------------------------

        private static void OnServerStageBegin(Stage stage)
        {
            // Called on every server stage begin. The previous stage's restoration and used-object
            // set are dropped first, because both belong to a single stage.
            if (!NetworkServer.active || !Run.instance) return;
            try
            {
                restore = null;
                Interactables.Reset();
                var sd = stage ? stage.sceneDef : null;
                // The scene name comes from the SceneDef when there is one, otherwise from the
                // active scene. It is compared with the name SaveCheckpoint recorded from the
                // active scene.
                string scene = sd ? sd.cachedName : SceneManager.GetActiveScene().name;
                if (announcement != null) { Say(announcement); announcement = null; }
                // The first stage after a load is the saved stage itself, so it isn't saved again.
                // Only its checkpoint, if any, is restored, and only when the scene matches. A
                // mismatch starts the stage normally.
                if (justLoaded)
                {
                    justLoaded = false;
                    var cp = pendingCheckpoint;
                    pendingCheckpoint = null;
                    if (cp != null && cp.kind != CpKind.None)
                    {
                        if (cp.scene == scene) StartRestore(stage, cp);
                        else Log.LogWarning("Checkpoint was saved in " + cp.scene + " but the run loaded into " + scene + "; it starts from the stage start.");
                    }
                    return;
                }
                // Menu and cutscene scenes, or a stage with no SceneDef, are never saved at stage
                // start.
                if (!sd || sd.sceneType == SceneType.Menu || sd.sceneType == SceneType.Cutscene) return;
                if (SaveStageStart.Value) SaveNow(null);
            }
            catch (Exception e) { Log.LogError("Stage start: " + e); }
        }

        /// <summary>
        /// Adds the players, the spawn spot, the stage effects and the used interactables to a
        /// checkpoint, then saves it. Nothing is written while a restoration is still running, so
        /// the events that the restore routines trigger themselves, such as the shrine's
        /// TrackInteractions call, don't save over the slot.
        /// </summary>
        internal static void SaveCheckpoint(Checkpoint cp)
        {
            if (!NetworkServer.active || !Run.instance || activeSlot < 0) return;
            if (restore != null && !restore.done) return;
            if (Loading.IsLoading) return;
            try
            {
                cp.scene = SceneManager.GetActiveScene().name;
                // Only living players with a key are recorded, each with their foot position, so a
                // load can put them back where they stood.
                foreach (var pc in PlayerCharacterMasterController.instances)
                {
                    var body = pc && pc.master ? pc.master.GetBody() : null;
                    var key = UserKey(pc);
                    if (body && key != null && body.healthComponent && body.healthComponent.alive)
                        cp.players.Add(new KeyValuePair<string, Vector3>(key, body.footPosition));
                }
                // A spot left at zero becomes the foot position of the living player nearest the
                // anchor, or the anchor itself when nobody is alive. The teleporter trigger sets
                // spot to the activator's feet instead.
                if (cp.spot == Vector3.zero) cp.spot = NearestPlayer(cp.anchor) ?? cp.anchor;
                CaptureStageEffects(cp);
                // The checkpoint's own object is excluded so it isn't marked used, since loading
                // has to trigger it again.
                if (RemoveUsed.Value) cp.used = Interactables.Used(cp.exclude);
            }
            catch (Exception e) { Log.LogWarning("Checkpoint data: " + e.Message); }
            // Runs even when gathering the checkpoint data threw, so the run is still saved with
            // whatever was collected.
            SaveNow(cp);
        }

        /// <summary>
        /// Writes the current run into the active slot as one ProperSave-format blob, header first
        /// and then body. The slot file also gets summary info and, for a checkpoint, its data. cp
        /// is null for stage-start saves.
        /// </summary>
        internal static void SaveNow(Checkpoint cp)
        {
            if (!NetworkServer.active || !Run.instance) return;
            int slot = activeSlot;
            if (slot < 0 || Loading.IsLoading) return;
            try
            {
                // ProperSave's pre-stage RNG and scene name are set before the header and body are
                // filled from the current run.
                PrepareStageRng();
                var header = new SaveFileHeader();
                header.FillFromCurrentRun();
                var body = new SaveFile();
                body.FillFromCurrentRun();

                byte[] blob;
                // The resilient write mode follows ProperSave's own setting and defaults to true
                // when that setting doesn't exist.
                bool resilient = ProperSavePlugin.Resilient == null || ProperSavePlugin.Resilient.Value;
                using (var ms = new MemoryStream())
                using (var w = new BinaryWriter(ms))
                {
                    header.Write(w, resilient);
                    body.Write(w, resilient);
                    w.Flush();
                    blob = ms.ToArray();
                }

                // The summary is built from the same header and checkpoint that go into the slot.
                var info = SlotInfo.FromCurrentRun(slot, header, cp);
                SlotStore.Write(slot, info, cp, blob);
                // ProperSave is also handed this save as its current one, in memory.
                ProperSavePlugin.CurrentSave = new SaveFileMetadata { Header = header, Body = body, ForceLoad = false };

                Say("Saved to slot " + (slot + 1) + ": " + info.kindLabel + ".");
                Log.LogInfo("Saved slot " + (slot + 1) + " (" + info.kindLabel + ", " + info.scene + ", " + blob.Length + " bytes).");
            }
            catch (Exception e) { Log.LogError("Save failed: " + e); Say("Saving to slot " + (slot + 1) + " failed (see the log)."); }
            finally { try { ObjectBuffer.Clear(); } catch { } }
        }

        /// <summary>
        /// Three cases. The first stage of a new run uses the RNG captured at Run.Start. Any later
        /// stage keeps ProperSave's recorded value. If no value was ever recorded, the current RNG
        /// is used with a warning that the stage won't regenerate exactly. In every case the scene
        /// name is filled in if it is empty.
        /// </summary>
        private static void PrepareStageRng()
        {
            if (newRunFirstStage)
            {
                if (firstStageRng == null) { Log.LogWarning("The first stage's RNG wasn't recorded; this save won't regenerate the stage exactly."); firstStageRng = MakeRng(Run.instance); }
                Saving.PreStageRng = firstStageRng;
                Saving.PreStageSceneName = SceneManager.GetActiveScene().name;
            }
            else if (Saving.PreStageRng == null)
            {
                Log.LogWarning("No stage RNG recorded; this save won't regenerate the stage exactly.");
                Saving.PreStageRng = MakeRng(Run.instance);
                Saving.PreStageSceneName = SceneManager.GetActiveScene().name;
            }
            if (string.IsNullOrEmpty(Saving.PreStageSceneName)) Saving.PreStageSceneName = SceneManager.GetActiveScene().name;
        }

        // ------------------------------ ProperSave import ------------------------------

        private static string ImportedListPath { get { return Path.Combine(Folder, "propersave_imported.txt"); } }

        /// <summary>
        /// Copies the save ProperSave would continue for this lobby into the first empty slot that isn't chosen for the next new run, once per save (the list of
        /// copied ones is kept in the saves folder). The ProperSave file itself is left as it is. Returns a line to show, or null.
        /// </summary>
        internal static string ImportProperSaveFile()
        {
            // Does nothing when the setting is off or when no lobby is open.
            if (ImportProperSave == null || !ImportProperSave.Value || !PreGameController.instance) return null;
            SaveFileMetadata file = null;
            try
            {
                // Tries ProperSave's save for this lobby first, then the solo fallback. The import
                // stops unless the file really exists in ProperSave's save file system.
                file = SaveFileMetadata.GetCurrentLobbySaveMetadata(null) ?? SoloProperSave();
                if (file == null || file.Header == null || file.FilePath == null || ProperSavePlugin.SavesFileSystem == null || !ProperSavePlugin.SavesFileSystem.FileExists(file.FilePath.Value)) return null;

                // Example: a header date with a year before 2000, or one older than the file's
                // last write, is replaced by the write time. Re-saving the same file therefore
                // changes the id.
                var saved = file.Header.SaveDate;
                try
                {
                    var written = ProperSavePlugin.SavesFileSystem.GetLastWriteTime(file.FilePath.Value);
                    if (saved.Year < 2000 || written > saved) saved = written; // the file's write time when it's later or the header's date is unset
                }
                catch { }
                // The id is the file name plus the date's ticks, so a newer save in the same file
                // imports again, while the same save is skipped.
                var id = file.FileName + "|" + saved.Ticks;
                var imported = ReadImported();
                if (imported.Contains(id)) return null; // that exact save was already copied

                // The slot chosen for the next new run is kept free, since that run writes over it.
                int slot = SlotStore.FirstEmpty(nextNewRunSlot);
                if (slot < 0) return "Your ProperSave save can't be imported: every slot is full. Delete one and open this window again.";

                byte[] blob;
                // The whole file is copied unchanged into the blob, with no other process allowed
                // to share it while it is read.
                using (var s = ProperSavePlugin.SavesFileSystem.OpenFile(file.FilePath.Value, FileMode.Open, FileAccess.Read, FileShare.None))
                using (var ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    blob = ms.ToArray();
                }
                // Only the header is parsed. A file that can't be read throws into the catch below
                // before any slot is written.
                using (var ms = new MemoryStream(blob))
                using (var r = new BinaryReader(ms))
                    SaveFileHeader.Read(r); // checks the file is a readable save

                // The slot stores the save time in UTC. A non-UTC value is converted first.
                var info = SlotInfo.FromHeader(slot, file.Header, saved.Kind == DateTimeKind.Utc ? saved : saved.ToUniversalTime());
                // No checkpoint data is stored, so loading this slot starts from the stage start.
                SlotStore.Write(slot, info, null, blob);
                // The id is recorded only after the slot write succeeded, so a failed import is
                // tried again the next time the window opens.
                imported.Add(id);
                Directory.CreateDirectory(Folder);
                File.WriteAllLines(ImportedListPath, imported.ToArray());
                Log.LogInfo("Imported ProperSave's save \"" + file.FileName + "\" into slot " + (slot + 1) + " (" + info.OneLine() + ").");
                return "Imported your ProperSave save into slot " + (slot + 1) + ".";
            }
            catch (Exception e)
            {
                Log.LogError("ProperSave import" + (file == null ? "" : " (\"" + file.FileName + "\")") + ": " + e);
                return "Your ProperSave save couldn't be imported (see the log).";
            }
            finally { try { ObjectBuffer.Clear(); } catch { } }
        }

        // In a solo lobby, the save made by this profile in the lobby's game mode.
        private static SaveFileMetadata SoloProperSave()
        {
            try
            {
                // Only a lobby with exactly one network user and at least one local user
                // qualifies.
                if (NetworkUser.readOnlyInstancesList.Count != 1 || LocalUserManager.readOnlyLocalUsersList.Count == 0 || !PreGameController.instance) return null;
                // The local profile's file name without extension is matched against each save's
                // UserProfileId, and the first one-user save in the lobby's game mode is returned.
                string profile = Path.GetFileNameWithoutExtension(LocalUserManager.readOnlyLocalUsersList[0].userProfile.fileName ?? "");
                var mode = PreGameController.instance.gameModeIndex;
                return SaveFileMetadata.SavesMetadata.FirstOrDefault(m => m != null && m.Header != null && m.Header.Users != null
                    && m.Header.Users.Length == 1 && m.Header.GameMode == mode
                    && Path.GetFileNameWithoutExtension(m.Header.UserProfileId ?? "") == profile);
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the trimmed, non-blank lines of the list file. A missing file, or one that can't
        /// be read, gives an empty set, and a read error is logged as a warning.
        /// </summary>
        private static HashSet<string> ReadImported()
        {
            var set = new HashSet<string>();
            try { if (File.Exists(ImportedListPath)) foreach (var line in File.ReadAllLines(ImportedListPath)) if (!string.IsNullOrWhiteSpace(line)) set.Add(line.Trim()); }
            catch (Exception e) { Log.LogWarning("Imported list: " + e.Message); }
            return set;
        }

        // ------------------------------ loading ------------------------------

        internal static IEnumerator LoadSlotRoutine(int slot)
        {
            // Waits one frame before loading, since the replaced LoadLobby coroutine is started by
            // ProperSave and this body runs as that coroutine.
            yield return null;
            LoadSlot(slot);
        }

        /// <summary>
        /// Every check, the file read and the game mode test come before any static state changes,
        /// so a failed load leaves the current slot choice untouched and shows why in the menu.
        /// Returns true once the run has been started.
        /// </summary>
        internal static bool LoadSlot(int slot)
        {
            string why = CanLoad(slot);
            if (why != null) { SlotMenu.ShowStatus(why); Log.LogInfo("Can't load slot " + (slot + 1) + ": " + why); return false; }
            // Reads the slot with its blob and any checkpoint.
            var info = SlotStore.Read(slot, true);
            if (info == null || !info.exists || info.blob == null) { SlotMenu.ShowStatus("Slot " + (slot + 1) + " couldn't be read" + (info != null && info.error != null ? ": " + info.error : ".")); return false; }

            SaveFileHeader header;
            SaveFile body;
            try
            {
                using (var ms = new MemoryStream(info.blob))
                using (var r = new BinaryReader(ms))
                {
                    header = SaveFileHeader.Read(r);
                    // Read in the same order SaveNow wrote them: header, then body.
                    body = SaveFile.Read(r);
                }
            }
            catch (Exception e) { Log.LogError("Reading slot " + (slot + 1) + ": " + e); SlotMenu.ShowStatus("Slot " + (slot + 1) + " couldn't be read (see the log)."); return false; }
            finally { try { ObjectBuffer.Clear(); } catch { } }

            // A game mode mismatch refuses the load, while a content hash mismatch only logs a
            // warning.
            if (PreGameController.instance.gameModeIndex != header.GameMode)
            {
                SlotMenu.ShowStatus("Slot " + (slot + 1) + " is a " + ModeName(header.GameMode) + " run; switch the lobby to that mode first.");
                return false;
            }
            if (header.ContentHash != ProperSavePlugin.ContentHash)
                Log.LogWarning("Slot " + (slot + 1) + " was saved with a different mod list; loading anyway.");

            // From here on the lobby is committed to this slot: the next run saves back into it
            // and its first stage begin restores the checkpoint.
            activeSlot = slot;
            nextNewRunSlot = -1;
            pendingCheckpoint = info.checkpoint;
            justLoaded = true;
            newRunFirstStage = false;
            firstStageRng = null;
            // Seeds ProperSave's pre-stage RNG and scene from the loaded body. Because
            // newRunFirstStage is false, PrepareStageRng keeps these values for later saves of the
            // loaded stage.
            Saving.PreStageRng = body.RunData.runRng;
            Saving.PreStageSceneName = body.RunData.previousSceneName;
            ProperSavePlugin.CurrentSave = new SaveFileMetadata { Header = header, Body = body, ForceLoad = false };
            announcement = "Loaded slot " + (slot + 1) + ": " + info.kindLabel + ".";
            Log.LogInfo("Loading slot " + (slot + 1) + " (" + info.kindLabel + ", " + info.scene + ").");

            SlotMenu.Close();
            // Marks the run that starts now as a load.
            Loading.IsLoading = true;
            // RunStartPrefix sees Loading.IsLoading and treats this start as a load.
            PreGameController.instance.StartRun();
            return true;
        }

        /// <summary>
        /// Returns the first reason a load can't happen, in this order, or null. Example:
        /// saveslots_load with no argument gives slot -1, so the result is "There's no save to
        /// load."
        /// </summary>
        internal static string CanLoad(int slot)
        {
            if (slot < 0 || slot >= SlotCount) return "There's no save to load.";
            if (Run.instance) return "A run is already in progress.";
            if (Loading.IsLoading) return "Already loading.";
            if (!PreGameController.instance) return "Load from the character select screen.";
            if (!IsLobbyHost()) return "Only the host can load.";
            if (!SlotStore.Exists(slot)) return "Slot " + (slot + 1) + " is empty.";
            return null;
        }

        /// <summary>
        /// Turns the catalog name into a short label, so a name such as "EclipseRun" becomes
        /// "Eclipse". An empty name or a failed lookup gives "different".
        /// </summary>
        internal static string ModeName(GameModeIndex index)
        {
            try
            {
                string n = GameModeCatalog.GetGameModeName(index);
                return string.IsNullOrEmpty(n) ? "different" : n.Replace("Run", "");
            }
            catch { return "different"; }
        }

        // ------------------------------ restoring a checkpoint ------------------------------

        private static void StartRestore(Stage stage, Checkpoint cp)
        {
            // A new Restore replaces any earlier one, which makes every coroutine holding the old
            // one stop at its next check.
            restore = new Restore { cp = cp, stage = stage };
            Log.LogInfo("Restoring checkpoint: " + cp.Label());
            // A Voidling checkpoint tries to open its arena at once, before players respawn. The
            // respawn prefix and the routine below keep trying until it works.
            if (cp.kind == CpKind.Voidling) TryOpenVoidGauntlets();
            Instance.StartCoroutine(RestoreRoutine(restore));
        }

        private static IEnumerator RestoreRoutine(Restore r)
        {
            // Runs the restoration in order: open the Voidling arena if needed, wait for players
            // to spawn, reapply used interactables and stage effects, then run the routine for the
            // checkpoint's kind and mark the Restore done.
            var cp = r.cp;
            float t0 = Time.time;
            if (cp.kind == CpKind.Voidling)
            {
                // The arena of the checkpoint's phase is opened before the players spawn.
                while (!r.voidOpened && Time.time - t0 < 20f)
                {
                    if (restore != r) yield break;
                    TryOpenVoidGauntlets();
                    yield return new WaitForSeconds(0.25f);
                }
            }
            t0 = Time.time;
            // Waits up to 20 seconds for every networked player to have a body, then one more
            // second before changing the stage.
            while (Time.time - t0 < 20f && !AllPlayersSpawned())
            {
                if (restore != r) yield break;
                yield return new WaitForSeconds(0.25f);
            }
            yield return new WaitForSeconds(1f);
            if (restore != r) yield break;

            // Each step has its own try, so a failure in one doesn't stop the rest of the
            // restoration.
            try { if (RemoveUsed.Value && cp.used.Count > 0) Interactables.Apply(cp.used); } catch (Exception e) { Log.LogWarning("Used interactables: " + e.Message); }
            try { RestoreStageEffects(cp); } catch (Exception e) { Log.LogWarning("Stage effects: " + e.Message); }

            IEnumerator routine = null;
            switch (cp.kind)
            {
                case CpKind.Teleporter: routine = RestoreTeleporter(r); break;
                case CpKind.Shrine: routine = RestoreShrine(r); break;
                case CpKind.Mithrix: routine = RestoreMithrix(r); break;
                case CpKind.FalseSon: routine = RestoreFalseSon(r); break;
                case CpKind.Voidling: routine = RestoreVoidling(r); break;
            }
            // The kind's routine is stepped by hand because C# doesn't allow yield return inside a
            // try that has a catch. An exception ends that routine, is logged, and the restoration
            // still finishes.
            if (routine != null)
            {
                while (true)
                {
                    bool more;
                    try { more = routine.MoveNext(); }
                    catch (Exception e) { Log.LogError("Restoring " + cp.Label() + ": " + e); break; }
                    if (!more) break;
                    yield return routine.Current;
                    if (restore != r) yield break;
                }
            }
            if (restore != r) yield break;
            // Once done, checkpoints can save again and the respawn prefix goes back to normal
            // spawning.
            r.done = true;
            Log.LogInfo("Checkpoint restored: " + cp.Label());
        }

        /// <summary>
        /// True when no player with a network user is still waiting for a body. Controllers without
        /// a network user are ignored.
        /// </summary>
        private static bool AllPlayersSpawned()
        {
            foreach (var pc in PlayerCharacterMasterController.instances)
                if (pc && pc.networkUser && pc.master && !pc.master.GetBody()) return false;
            return true;
        }

        /// <summary>
        /// Returns the Interactor of the first living player's body, or null when nobody alive has
        /// one. The restore routines use it to activate things.
        /// </summary>
        private static Interactor FirstInteractor()
        {
            foreach (var pc in PlayerCharacterMasterController.instances)
            {
                var body = pc && pc.master ? pc.master.GetBody() : null;
                if (body && body.healthComponent && body.healthComponent.alive)
                {
                    var i = body.GetComponent<Interactor>();
                    if (i) return i;
                }
            }
            return null;
        }

        /// <summary>
        /// Waits up to 10 seconds for the teleporter. If GuaranteedHalcyonShrine is loaded, its
        /// static shrineDefeated field is set to true first. The teleporter is activated by the
        /// first living player, and only if it is still idle.
        /// </summary>
        private static IEnumerator RestoreTeleporter(Restore r)
        {
            float t0 = Time.time;
            while (!TeleporterInteraction.instance && Time.time - t0 < 10f)
                yield return new WaitForSeconds(0.25f);
            var tp = TeleporterInteraction.instance;
            if (!tp) { Log.LogWarning("No teleporter found to activate."); yield break; }
            try
            {
                var halcyon = AccessTools.TypeByName("GuaranteedHalcyonShrine.GuaranteedHalcyonShrinePlugin");
                var defeated = halcyon == null ? null : AccessTools.Field(halcyon, "shrineDefeated");
                if (defeated != null) defeated.SetValue(null, true);
            }
            catch (Exception e) { Log.LogDebug("Halcyon lock: " + e.Message); }
            var who = FirstInteractor();
            if (!who) { Log.LogWarning("No player to activate the teleporter."); yield break; }
            if (tp.isIdle) tp.OnInteractionBegin(who);
        }

        /// <summary>
        /// Finds the shrine nearest the saved anchor, waiting up to 10 seconds. An already used
        /// shrine is left alone. Otherwise it is bought by the first living player when its
        /// purchase is available. If it still shows no interactions half a second later,
        /// TrackInteractions is called directly.
        /// </summary>
        private static IEnumerator RestoreShrine(Restore r)
        {
            var cp = r.cp;
            HalcyoniteShrineInteractable shrine = null;
            float t0 = Time.time;
            while (Time.time - t0 < 10f)
            {
                shrine = NearestShrine(cp.anchor);
                if (shrine) break;
                yield return new WaitForSeconds(0.25f);
            }
            if (!shrine) { Log.LogWarning("No Halcyon Shrine found to activate."); yield break; }
            if (shrine.interactions > 0) yield break;
            var who = FirstInteractor();
            var purchase = shrine.GetComponent<PurchaseInteraction>();
            if (who && purchase && purchase.available)
                purchase.OnInteractionBegin(who);
            yield return new WaitForSeconds(0.5f);
            if (shrine && shrine.interactions == 0)
                shrine.TrackInteractions();
        }

        /// <summary>
        /// Nearest by squared distance. Returns null when the scene has no Halcyon Shrine.
        /// </summary>
        private static HalcyoniteShrineInteractable NearestShrine(Vector3 pos)
        {
            HalcyoniteShrineInteractable best = null;
            float bestD = float.MaxValue;
            foreach (var s in Object.FindObjectsOfType<HalcyoniteShrineInteractable>())
            {
                float d = (s.transform.position - pos).sqrMagnitude;
                if (d < bestD) { bestD = d; best = s; }
            }
            return best;
        }

        /// <summary>
        /// Waits up to 10 seconds for the arena's state machine. If the arena is inactive, it and
        /// every parent above it are switched on. Half a second later the arena enters
        /// PreEncounter, unless it is already in PreEncounter or a later encounter state.
        /// </summary>
        private static IEnumerator RestoreMithrix(Restore r)
        {
            var cp = r.cp;
            EntityStateMachine esm = null;
            float t0 = Time.time;
            while (Time.time - t0 < 10f)
            {
                esm = FindBrotherEncounter(cp.objectPath);
                if (esm) break;
                yield return new WaitForSeconds(0.25f);
            }
            if (!esm) { Log.LogWarning("Mithrix's arena wasn't found."); yield break; }
            if (!esm.gameObject.activeInHierarchy)
                for (var t = esm.transform; t; t = t.parent) t.gameObject.SetActive(true);
            yield return new WaitForSeconds(0.5f);
            if (esm && !(esm.state is PreEncounter) && !(esm.state is BrotherEncounterBaseState))
                esm.SetNextState(new PreEncounter());
        }

        /// <summary>
        /// Resources.FindObjectsOfTypeAll also returns inactive objects, so only the active scene's
        /// machines are kept. The one at the saved path wins. Without a path match, the first arena
        /// found is used.
        /// </summary>
        private static EntityStateMachine FindBrotherEncounter(string path)
        {
            var scene = SceneManager.GetActiveScene();
            EntityStateMachine first = null;
            foreach (var esm in Resources.FindObjectsOfTypeAll<EntityStateMachine>())
            {
                if (!esm || esm.gameObject.scene != scene) continue;
                var cl = esm.GetComponent<ChildLocator>();
                if (!cl || !cl.FindChild("PreEncounter") || !cl.FindChild("ArenaWalls")) continue; // only the Mithrix arena has these two
                if (!string.IsNullOrEmpty(path) && PathOf(esm.transform) == path) return esm;
                if (!first) first = esm;
            }
            return first;
        }

        /// <summary>
        /// Builds the transform's path from the root down. Example: Arena under World gives
        /// "/World/Arena". A null transform gives an empty string.
        /// </summary>
        internal static string PathOf(Transform t)
        {
            var sb = new StringBuilder();
            for (; t; t = t.parent) sb.Insert(0, "/" + t.name);
            return sb.ToString();
        }

        /// <summary>
        /// Uses the trigger's static instance or, failing that, one found in the active scene even
        /// when inactive, waiting up to 10 seconds. An inactive trigger is switched on and given a
        /// frame. An already triggered one is left alone. After starting the event its BoxCollider
        /// is disabled.
        /// </summary>
        private static IEnumerator RestoreFalseSon(Restore r)
        {
            MeridianEventTriggerInteraction trigger = null;
            float t0 = Time.time;
            while (Time.time - t0 < 10f)
            {
                trigger = MeridianEventTriggerInteraction.instance;
                if (!trigger) trigger = Resources.FindObjectsOfTypeAll<MeridianEventTriggerInteraction>().FirstOrDefault(m => m && m.gameObject.scene == SceneManager.GetActiveScene());
                if (trigger) break;
                yield return new WaitForSeconds(0.25f);
            }
            if (!trigger) { Log.LogWarning("False Son's event trigger wasn't found."); yield break; }
            if (!trigger.gameObject.activeInHierarchy) { trigger.gameObject.SetActive(true); yield return null; }
            if (trigger.isTriggered) yield break;
            trigger.HandleInitializeMeridianEvent();
            var col = trigger.GetComponent<BoxCollider>();
            if (col) col.enabled = false;
        }

        // The way to the arena of the checkpoint's phase is opened, gauntlet by gauntlet.
        internal static void TryOpenVoidGauntlets()
        {
            // Does nothing unless a Voidling restore is running, its arena isn't open yet and the
            // controller has shuffled its arenas. That is why it is called repeatedly until
            // voidOpened is set.
            var r = restore;
            if (r == null || r.cp.kind != CpKind.Voidling || r.voidOpened) return;
            var vrc = VoidRaidGauntletController.instance;
            if (!vrc || !vrc.hasShuffled || vrc.followingDonuts == null || vrc.followingDonuts.Length == 0) return;
            // Phases 2 and 3 come from GauntletPostfix, and 4 and 5 from the VoidlingRework hooks.
            // Example: phase 2 gives arena 2 and encounter 1, phase 3 gives encounter 2, and
            // phases 4 and 5 both give encounter 2, the last of the three scripted fights.
            int arena = Mathf.Clamp(r.cp.phase, 2, 5);
            int encounter = Mathf.Min(arena - 1, 2); // each gauntlet's scripted fight, 0..2
            r.voidGauntletTarget = encounter; r.voidEncounterIndex = encounter;
            int guard = 0;
            // Opens gauntlets one at a time from the current or initial arena's crab position
            // until the controller's index reaches the target. It makes at most four attempts and
            // stops early if one fails.
            while (vrc.gauntletIndex < encounter && guard++ < 4)
            {
                var from = vrc.currentDonut ?? vrc.initialDonut;
                var pos = from != null && from.crabPosition ? from.crabPosition.position : Vector3.zero;
                if (!vrc.TryOpenGauntlet(pos, NetworkInstanceId.Invalid)) break;
            }
            // Example: encounter 2 uses followingDonuts[1]. The index is clamped so that an
            // encounter of 0 or a short array stays in range.
            var info = vrc.followingDonuts[Mathf.Clamp(encounter - 1, 0, vrc.followingDonuts.Length - 1)];
            if (info == null) return;
            if (info.root && !info.root.activeSelf) info.root.SetActive(true);
            // Players arrive at the arena's return point, or else at the crab position, or else at
            // the origin, and face the crab position.
            r.voidSpawn = info.returnPoint ? info.returnPoint.position : (info.crabPosition ? info.crabPosition.position : Vector3.zero);
            r.voidFace = info.crabPosition ? info.crabPosition.position : r.voidSpawn;
            r.voidOpened = true;
            Log.LogInfo("Voidling checkpoint: opened the way to phase " + Checkpoint.VoidlingPhaseNumber(arena) + "'s arena.");
        }

        /// <summary>
        /// Players more than 60 flat units from the arena spawn are respawned in a ring there.
        /// After 1.5 seconds the checkpoint's encounter begins if it hasn't spawned yet. For phases
        /// 4 and 5, VoidlingRework's start property is set first when it exists.
        /// </summary>
        private static IEnumerator RestoreVoidling(Restore r)
        {
            var vrc = VoidRaidGauntletController.instance;
            if (!vrc || !r.voidOpened) { Log.LogWarning("Voidling's arenas weren't found."); yield break; }
            int index = 0;
            foreach (var pc in PlayerCharacterMasterController.instances)
            {
                var master = pc ? pc.master : null;
                var body = master ? master.GetBody() : null;
                if (body && Flat(body.footPosition - r.voidSpawn) > 60f)
                {
                    var pos = Ring(r.voidSpawn, index++);
                    var args = new CharacterMaster.RespawnArgs
                    {
                        spawnBodyArgs = new CharacterMaster.SpawnBodyArgs { spawnPointPosition = pos, spawnPointRotation = Face(pos, r.voidFace), spawnPointIsFootPos = true },
                        ignoreMetamorphosis = true,
                    };
                    master.Respawn(ref args);
                }
            }
            yield return new WaitForSeconds(1.5f);

            var encounters = vrc.phaseEncounters;
            if (encounters == null || r.voidEncounterIndex >= encounters.Length) yield break;
            var encounter = encounters[r.voidEncounterIndex];
            bool startSet = false;
            if (r.cp.phase >= 4)
            {
                try
                {
                    var plugin = AccessTools.TypeByName("VoidlingRework.VoidlingReworkPlugin");
                    // Phase 5 sets CheckpointStartPhase12 and phase 4 sets CheckpointStartPhase9.
                    // A missing property only warns for phase 5, because phase 4 has the fallback
                    // below.
                    var start = plugin == null ? null : AccessTools.Property(plugin, r.cp.phase >= 5 ? "CheckpointStartPhase12" : "CheckpointStartPhase9");
                    if (start != null) { start.SetValue(null, true, null); startSet = true; }
                    else if (r.cp.phase >= 5) Log.LogWarning("This VoidlingRework can't start at phase 12; the last arena's fight starts from phase 6.");
                }
                catch (Exception e) { Log.LogWarning("Phase " + (r.cp.phase >= 5 ? "12" : "9") + " start: " + e.Message); }
            }
            if (encounter && !encounter.hasSpawnedServer) encounter.BeginEncounter();
            // Every case except phase 4 without its start property ends here.
            if (r.cp.phase != 4 || startSet) yield break;

            // Without the start setting, phase 9 is entered by hand once the last arena's voidling is there.
            var vl = AccessTools.TypeByName("VoidlingRework.VLController");
            if (vl == null) yield break;
            var phaseField = AccessTools.Field(vl, "phase");
            var stageField = AccessTools.Field(vl, "stage");
            var enterP4 = AccessTools.Method(vl, "EnterP4");
            if (phaseField == null || stageField == null || enterP4 == null) yield break;
            float t0 = Time.time;
            float ready = -1f;
            // For up to 90 seconds, looks for a VLController whose phase field is 3. A stage value
            // of 40 or more ends the wait. Once it reaches 30, EnterP4 is invoked after it has
            // stayed there for three seconds.
            while (Time.time - t0 < 90f)
            {
                var controller = Object.FindObjectsOfType(vl).FirstOrDefault(o => o && (int)phaseField.GetValue(o) == 3);
                if (controller != null)
                {
                    int stage = (int)stageField.GetValue(controller);
                    if (stage >= 40) yield break;
                    if (stage >= 30)
                    {
                        if (ready < 0f) ready = Time.time;
                        if (Time.time - ready >= 3f)
                        {
                            enterP4.Invoke(controller, null);
                            Log.LogInfo("Voidling checkpoint: phase 9 started.");
                            yield break;
                        }
                    }
                }
                yield return new WaitForSeconds(0.25f);
            }
            Log.LogWarning("The last arena's voidling never appeared, so phase 9 couldn't start.");
        }

        // Phase encounters before the checkpoint's one are skipped.
        private static bool BeginEncounterPrefix(ScriptedCombatEncounter __instance)
        {
            try
            {
                var r = restore;
                if (!NetworkServer.active || r == null || r.cp.kind != CpKind.Voidling) return true;
                var vrc = VoidRaidGauntletController.instance;
                if (!vrc || vrc.phaseEncounters == null) return true;
                int index = Array.IndexOf(vrc.phaseEncounters, __instance);
                int target = Mathf.Min(Mathf.Clamp(r.cp.phase, 2, 5) - 1, 2);
                if (index >= 0 && index < target)
                {
                    Log.LogInfo("Voidling checkpoint: phase " + (index + 1) + " skipped.");
                    return false;
                }
            }
            catch (Exception e) { Log.LogWarning("BeginEncounterPrefix: " + e.Message); }
            return true;
        }

        /// <summary>
        /// While a restore isn't done, each player's first respawn on the stage is placed by
        /// checkpoint kind instead of by the stage. The spawned set ensures later respawns of the
        /// same player go through normally. Non-player masters, and kinds with no placement, fall
        /// through to the original.
        /// </summary>
        private static bool RespawnCharacterPrefix(Stage __instance, CharacterMaster characterMaster)
        {
            try
            {
                var r = restore;
                if (!NetworkServer.active || r == null || r.done || !characterMaster || !characterMaster.playerCharacterMasterController) return true;
                if (r.spawned.Contains(characterMaster)) return true;
                var cp = r.cp;
                Vector3 pos, face;
                switch (cp.kind)
                {
                    case CpKind.Shrine:
                    case CpKind.Teleporter:
                        {
                            string key = UserKey(characterMaster.playerCharacterMasterController);
                            var saved = cp.players.FirstOrDefault(p => p.Key == key);
                            // A player keeps their saved position if it lies within 60 flat units
                            // of the spot. Otherwise they take the next ring position around it.
                            // Everyone faces the anchor.
                            bool keepPlace = saved.Key != null && Flat(saved.Value - cp.spot) <= 60f;
                            pos = keepPlace ? saved.Value : Ring(cp.spot, r.spawnCount);
                            face = cp.anchor;
                            break;
                        }
                    case CpKind.Mithrix:
                    case CpKind.FalseSon:
                        pos = Ring(cp.spot, r.spawnCount);
                        face = cp.anchor;
                        break;
                    case CpKind.Voidling:
                        TryOpenVoidGauntlets();
                        if (!r.voidOpened) return true; // the arena isn't open, so the pod's own trigger does it
                        pos = Ring(r.voidSpawn, r.spawnCount);
                        face = r.voidFace;
                        break;
                    default:
                        return true;
                }
                r.spawned.Add(characterMaster);
                // spawnCount counts every placed player, so the ring indexes run 0, 1, 2 and so on
                // across players and no two share a spot.
                r.spawnCount++;
                var args = new CharacterMaster.RespawnArgs
                {
                    spawnBodyArgs = new CharacterMaster.SpawnBodyArgs { spawnPointPosition = pos, spawnPointRotation = Face(pos, face), spawnPointIsFootPos = true },
                    ignoreMetamorphosis = true,
                };
                characterMaster.Respawn(ref args);
                // The original method is skipped, so the stage is told a player spawned, just as
                // the original would have done.
                __instance.spawnedAnyPlayer = true;
                return false;
            }
            catch (Exception e) { Log.LogWarning("Checkpoint spawn: " + e.Message); return true; }
        }

        /// <summary>
        /// Horizontal distance only. Example: (3, 10, 4) gives 5.
        /// </summary>
        internal static float Flat(Vector3 v) { v.y = 0; return v.magnitude; }

        /// <summary>
        /// Index 0 is the center itself. Other indexes step 72 degrees, giving five places per lap,
        /// and integer division widens the radius by 1.5 every five indexes. Example: indexes 1 to
        /// 5 sit at radius 2.5 and index 6 sits at radius 4.0 and 72 degrees, all 0.5 units up.
        /// </summary>
        internal static Vector3 Ring(Vector3 center, int index)
        {
            if (index <= 0) return center;
            // A ring around the spot, widening with each lap so more than a handful of players all fit.
            float angle = index * 72f * Mathf.Deg2Rad;
            float radius = 2.5f + 1.5f * ((index - 1) / 5);
            return center + new Vector3(Mathf.Cos(angle) * radius, 0.5f, Mathf.Sin(angle) * radius);
        }

        /// <summary>
        /// Faces the target on the horizontal plane. When the target is within about 0.1 units
        /// horizontally, the identity rotation is used instead.
        /// </summary>
        internal static Quaternion Face(Vector3 from, Vector3 to)
        {
            var d = to - from; d.y = 0;
            return d.sqrMagnitude > 0.01f ? Quaternion.LookRotation(d) : Quaternion.identity;
        }

        /// <summary>
        /// Foot position of the living player closest to pos, or null when nobody is alive.
        /// </summary>
        internal static Vector3? NearestPlayer(Vector3 pos)
        {
            Vector3? best = null;
            float bestD = float.MaxValue;
            foreach (var pc in PlayerCharacterMasterController.instances)
            {
                var body = pc && pc.master ? pc.master.GetBody() : null;
                if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                float d = (body.footPosition - pos).sqrMagnitude;
                if (d < bestD) { bestD = d; best = body.footPosition; }
            }
            return best;
        }

        /// <summary>
        /// Key used to match saved positions with players after a load. It is built from the
        /// network user's id parts. A controller without a network user falls back to its master's
        /// name.
        /// </summary>
        internal static string UserKey(PlayerCharacterMasterController pc)
        {
            if (!pc) return null;
            var nu = pc.networkUser;
            if (!nu) return "master:" + (pc.master ? pc.master.name : "?");
            var id = nu.id;
            return id.value + "|" + id.strValue + "|" + id.subId;
        }

        // ------------------------------ stage effects beyond the object sets ------------------------------

        private static void CaptureStageEffects(Checkpoint cp)
        {
            // Records the teleporter's Mountain Shrine stacks and portal flags, the next stage
            // scene, the portal spawners already registered with the teleporter (cleaned name and
            // position) and the Access Node ids that are active, accessed or complete. A failure
            // is logged and leaves whatever was gathered.
            try
            {
                var tp = TeleporterInteraction.instance;
                if (tp)
                {
                    cp.shrineStacks = tp.shrineBonusStacks;
                    cp.shopPortal = tp.shouldAttemptToSpawnShopPortal;
                    cp.goldPortal = tp.shouldAttemptToSpawnGoldshoresPortal;
                    cp.msPortal = tp.shouldAttemptToSpawnMSPortal;
                    cp.hiddenPortal = tp.shouldAttemptToSpawnHiddenRealmsPortal;
                    cp.accessDone = tp.showAccessCodesIndicator;
                }
                if (Run.instance && Run.instance.nextStageScene) cp.nextScene = Run.instance.nextStageScene.cachedName ?? "";
                foreach (var sp in Object.FindObjectsOfType<PortalSpawner>())
                    if (sp && sp.hasRegisteredToTeleporter) cp.portals.Add(new KeyValuePair<string, Vector3>(Interactables.Clean(sp.gameObject.name), sp.transform.position));
                var amc = AccessCodesMissionController.instance;
                if (amc && amc.nodes != null)
                {
                    foreach (var n in amc.nodes)
                    {
                        var esm = n.node ? n.node.GetComponent<EntityStateMachine>() : null;
                        if (!esm) continue;
                        if (esm.state is EntityStates.Missions.AccessCodes.Node.NodeActive || esm.state is EntityStates.Missions.AccessCodes.Node.NodeAccessed || esm.state is EntityStates.Missions.AccessCodes.Node.Complete)
                            cp.accessNodes.Add(n.id);
                    }
                    // Every node accessed counts as done.
                    if (cp.accessNodes.Count > 0 && cp.accessNodes.Count >= amc.nodes.Length) cp.accessDone = true;
                }
            }
            catch (Exception e) { Log.LogWarning("Stage effects: " + e.Message); }
        }

        /// <summary>
        /// Stacks and portal flags are only applied while the teleporter is still idle. Flags are
        /// only ever turned on, never off. The next stage scene is set if it differs from the saved
        /// one.
        /// </summary>
        private static void RestoreStageEffects(Checkpoint cp)
        {
            var tp = TeleporterInteraction.instance;
            bool tpIdle = tp && tp.isIdle;
            if (tpIdle)
            {
                int guard = 0;
                while (tp.shrineBonusStacks < cp.shrineStacks && guard++ < 100) tp.AddShrineStack();
                if (guard > 0) Log.LogInfo("Mountain Shrine stacks restored: " + tp.shrineBonusStacks + ".");
                if (cp.shopPortal) tp.shouldAttemptToSpawnShopPortal = true;
                if (cp.goldPortal) tp.shouldAttemptToSpawnGoldshoresPortal = true;
                if (cp.msPortal) tp.shouldAttemptToSpawnMSPortal = true;
                if (cp.hiddenPortal) tp.shouldAttemptToSpawnHiddenRealmsPortal = true;
            }
            if (!string.IsNullOrEmpty(cp.nextScene) && Run.instance)
            {
                var sd = SceneCatalog.GetSceneDefFromSceneName(cp.nextScene);
                if (sd && Run.instance.nextStageScene != sd) { Run.instance.nextStageScene = sd; Log.LogInfo("Next stage restored: " + cp.nextScene + "."); }
            }
            if (cp.portals.Count > 0)
            {
                var spawners = Object.FindObjectsOfType<PortalSpawner>();
                foreach (var want in cp.portals)
                {
                    PortalSpawner best = null;
                    // 2.25 is 1.5 squared: a saved portal matches a spawner with the same cleaned
                    // name within 1.5 units, and the closest one wins.
                    float bestD = 2.25f;
                    foreach (var sp in spawners)
                    {
                        if (!sp || Interactables.Clean(sp.gameObject.name) != want.Key) continue;
                        float d = (sp.transform.position - want.Value).sqrMagnitude;
                        if (d < bestD) { bestD = d; best = sp; }
                    }
                    if (best && !best.hasRegisteredToTeleporter)
                    {
                        // A matching spawner that isn't registered yet is set to spawn, then
                        // registered remotely or through the teleporter, depending on its own
                        // setting.
                        if (!best.willSpawn) best.NetworkwillSpawn = true;
                        if (best.registerSelfToPortalRemotelyOnActivation) best.TryToRemotelyRegisterToPortal();
                        else if (tp) { tp.TryAddingPortal(best); best.hasRegisteredToTeleporter = true; }
                        Log.LogInfo("Portal restored: " + want.Key + ".");
                    }
                }
            }
            var amc = AccessCodesMissionController.instance;
            // Access Nodes are only restored while the teleporter is idle.
            if (!tpIdle || !amc || amc.nodes == null) return;
            if (cp.accessDone)
            {
                // When every node was done, the code is activated, unless the teleporter already
                // shows the indicator.
                if (!tp.showAccessCodesIndicator) { amc.ActivateCode(); Log.LogInfo("Access Nodes restored: complete."); }
            }
            else if (cp.accessNodes.Count > 0)
            {
                // Nodes that were accessed are set back to their active state.
                int done = 0;
                foreach (var n in amc.nodes)
                {
                    if (!cp.accessNodes.Contains(n.id) || !n.node) continue;
                    var esm = n.node.GetComponent<EntityStateMachine>();
                    if (esm) { esm.SetNextState(new EntityStates.Missions.AccessCodes.Node.NodeActive { Id = n.id }); done++; }
                }
                // The controller's code count is set to the number of nodes that were put back.
                amc.Network_currentCode = done;
                Log.LogInfo("Access Nodes restored: " + done + " accessed.");
            }
        }

        // ------------------------------ checkpoint and game over hooks ------------------------------

        private static bool SavingAllowed(ConfigEntry<bool> entry) { return NetworkServer.active && entry.Value && activeSlot >= 0 && (restore == null || restore.done) && Run.instance && !Run.instance.isGameOverServer; }

        /// <summary>
        /// Saves only on the shrine's first interaction, so later interactions with the same shrine
        /// don't overwrite the checkpoint.
        /// </summary>
        private static void ShrinePrefix(HalcyoniteShrineInteractable __instance)
        {
            try
            {
                if (!__instance || __instance.interactions != 0 || !SavingAllowed(CpShrine)) return;
                SaveCheckpoint(new Checkpoint { kind = CpKind.Shrine, anchor = __instance.transform.position, exclude = __instance.gameObject });
            }
            catch (Exception e) { Log.LogError("Shrine checkpoint: " + e); }
        }

        /// <summary>
        /// Runs before the idle teleporter starts charging, while it is still idle, with the
        /// activator's feet as the spawn spot.
        /// </summary>
        private static void TeleporterPrefix(Interactor activator)
        {
            try
            {
                var tp = TeleporterInteraction.instance;
                if (!tp || !tp.isIdle || !SavingAllowed(CpTeleporter)) return;
                var body = activator ? activator.GetComponent<CharacterBody>() : null;
                SaveCheckpoint(new Checkpoint { kind = CpKind.Teleporter, anchor = tp.transform.position, spot = body ? body.footPosition : Vector3.zero, exclude = tp.gameObject });
            }
            catch (Exception e) { Log.LogError("Teleporter checkpoint: " + e); }
        }

        /// <summary>
        /// Saves after PreEncounter has entered. The arena's path is stored so a load finds the
        /// same state machine.
        /// </summary>
        private static void MithrixPostfix(PreEncounter __instance)
        {
            try
            {
                if (__instance == null || !__instance.outer || !SavingAllowed(CpMithrix)) return;
                var t = __instance.outer.transform;
                SaveCheckpoint(new Checkpoint { kind = CpKind.Mithrix, anchor = t.position, objectPath = PathOf(t) });
            }
            catch (Exception e) { Log.LogError("Mithrix checkpoint: " + e); }
        }

        /// <summary>
        /// Saves before the event initializes, and only while the trigger isn't triggered yet.
        /// </summary>
        private static void FalseSonPrefix(MeridianEventTriggerInteraction __instance)
        {
            try
            {
                if (!__instance || __instance.isTriggered || !SavingAllowed(CpFalseSon)) return;
                SaveCheckpoint(new Checkpoint { kind = CpKind.FalseSon, anchor = __instance.transform.position });
            }
            catch (Exception e) { Log.LogError("False Son checkpoint: " + e); }
        }

        // Saved when gauntlet 1 or 2 has opened.
        private static void GauntletPostfix(VoidRaidGauntletController __instance, bool __result)
        {
            try
            {
                // __result is true only when TryOpenGauntlet actually opened one.
                if (!__result || !__instance || !SavingAllowed(CpVoidling)) return;
                int g = __instance.gauntletIndex;
                // Example: gauntletIndex 1 is stored as phase 2 and index 2 as phase 3. These are
                // the values TryOpenVoidGauntlets turns into encounters 1 and 2.
                if (g == 1 || g == 2) SaveCheckpoint(new Checkpoint { kind = CpKind.Voidling, phase = g + 1, anchor = Vector3.zero });
            }
            catch (Exception e) { Log.LogError("Voidling checkpoint: " + e); }
        }

        private static void VoidlingP4Postfix()
        {
            // Stored as phase 4, which RestoreVoidling starts through CheckpointStartPhase9 or its
            // EnterP4 fallback.
            try { if (SavingAllowed(CpVoidling)) SaveCheckpoint(new Checkpoint { kind = CpKind.Voidling, phase = 4, anchor = Vector3.zero }); }
            catch (Exception e) { Log.LogError("Voidling phase 4 checkpoint: " + e); }
        }

        private static void VoidlingP12Postfix()
        {
            // Stored as phase 5, which RestoreVoidling starts through CheckpointStartPhase12.
            try { if (SavingAllowed(CpVoidling)) SaveCheckpoint(new Checkpoint { kind = CpKind.Voidling, phase = 5, anchor = Vector3.zero }); }
            catch (Exception e) { Log.LogError("Voidling phase 12 checkpoint: " + e); }
        }

        /// <summary>
        /// A button on the game over screen that loads the run's slot again, shown to the host after a lost run.
        /// </summary>
        private static void GameEndPostfix(GameEndReportPanelController __instance, GameEndReportPanelController.DisplayData newDisplayData)
        {
            try
            {
                // The button is a clone of the continue button, made once and found again by name
                // on later calls, so it is never duplicated.
                if (!__instance || !__instance.continueButton) return;
                var parent = __instance.continueButton.transform.parent;
                var existing = parent.Find("SaveSlotsLoadButton");

                var report = newDisplayData.runReport;
                // Shown only to the host after a lost run with an existing active slot, when the
                // setting is on and RespawnButton isn't installed. Otherwise any earlier clone is
                // hidden.
                bool wanted = DeathButton.Value && !BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("Gorakh.RespawnButton")
                    && NetworkServer.active && report != null && report.gameEnding && !report.gameEnding.isWin
                    && activeSlot >= 0 && SlotStore.Exists(activeSlot) && Run.instance && Run.instance.GetType() == typeof(Run); // only a plain Run, not a subclass
                if (!wanted)
                {
                    if (existing) existing.gameObject.SetActive(false);
                    return;
                }
                // The slot is captured now, so the button loads the slot that was active when the
                // panel was filled.
                int slot = activeSlot;
                if (!existing)
                {
                    var go = Object.Instantiate(__instance.continueButton.gameObject, parent);
                    go.name = "SaveSlotsLoadButton";
                    go.transform.SetAsLastSibling();
                    var glyph = go.transform.Find("GenericGlyph");
                    if (glyph) glyph.gameObject.SetActive(false);
                    existing = go.transform;
                }
                existing.gameObject.SetActive(true);
                var b = existing.GetComponent<HGButton>();
                if (b)
                {
                    // A new click event replaces the handlers copied from the continue button, so
                    // clicking only loads the slot.
                    b.onClick = new Button.ButtonClickedEvent();
                    b.onClick.AddListener(() => LoadAfterRunEnd(slot));
                    b.interactable = true;
                }
                var label = existing.GetComponentInChildren<LanguageTextMeshController>();
                if (label) label.token = "Load slot " + (slot + 1);
            }
            catch (Exception e) { Log.LogWarning("Game over button: " + e.Message); }
        }

        /// <summary>
        /// Ends the run with the lobby redirect switched on, then waits for the lobby before
        /// loading. Without a run, an active server or a network session it does nothing.
        /// </summary>
        internal static void LoadAfterRunEnd(int slot)
        {
            if (!Run.instance || !NetworkServer.active || !NetworkSession.instance) return;
            overridePostRunToLobby = true;
            NetworkSession.instance.EndRun();
            Instance.StartCoroutine(WaitForLobbyThenLoad(slot));
        }

        private static IEnumerator WaitForLobbyThenLoad(int slot)
        {
            float t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 30f && (!PreGameController.instance || Run.instance)) yield return null;
            overridePostRunToLobby = false;
            if (!PreGameController.instance) { Log.LogWarning("The lobby didn't open, so slot " + (slot + 1) + " wasn't loaded."); yield break; }
            t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 15f && !NetworkUser.AllParticipatingNetworkUsersReady()) yield return null;
            yield return new WaitForSeconds(0.5f);
            LoadSlot(slot);
        }

        /// <summary>While a slot is being loaded after a run, the run ends in the lobby.</summary>
        private static bool PostRunPrefix()
        {
            // Outside a slot load this lets the run's normal destination run. During one, the
            // server changes to the lobby scene instead.
            if (!overridePostRunToLobby) return true;
            if (NetworkServer.active) NetworkManager.singleton.ServerChangeScene("lobby");
            return false;
        }

        // ------------------------------ chat ------------------------------

        internal static void Say(string text)
        {
            // Only the server broadcasts. With chat messages turned off, the text goes to the log
            // instead. Braces are swapped for parentheses before the text is used as the message's
            // token.
            if (string.IsNullOrEmpty(text) || !NetworkServer.active) return;
            if (ChatMessages != null && !ChatMessages.Value) { Log.LogInfo(text); return; }
            try { Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<color=#9fd8ff>" + text.Replace("{", "(").Replace("}", ")") + "</color>" }); }
            catch (Exception e) { Log.LogDebug("Chat: " + e.Message); }
        }

        // ------------------------------ console commands ------------------------------

        [ConCommand(commandName = "saveslots_list", flags = ConVarFlags.None, helpText = "[SaveSlots] List the save slots.")]
        private static void CCList(ConCommandArgs args)
        {
            // Reads each slot without its blob, just for the summary line.
            for (int i = 0; i < SlotCount; i++)
            {
                var info = SlotStore.Read(i, false);
                Debug.Log("Slot " + (i + 1) + ": " + (info == null || !info.exists ? "empty" : info.OneLine()));
            }
        }

        [ConCommand(commandName = "saveslots_load", flags = ConVarFlags.None, helpText = "[SaveSlots] Load slot N (1-6) from the character select screen.")]
        private static void CCLoad(ConCommandArgs args)
        {
            // The argument is 1-based, and a missing one gives -1, which CanLoad rejects. On
            // failure the menu's status text explains why.
            if (!LoadSlot((args.TryGetArgInt(0) ?? 0) - 1)) Debug.Log(SlotMenu.status ?? "Couldn't load.");
        }

        [ConCommand(commandName = "saveslots_newrun", flags = ConVarFlags.None, helpText = "[SaveSlots] The next new run saves into slot N (1-6).")]
        private static void CCNewRun(ConCommandArgs args)
        {
            // N is 1-based. A value outside 1 to 6 is ignored without any message.
            int slot = (args.TryGetArgInt(0) ?? 0) - 1;
            if (slot < 0 || slot >= SlotCount) return;
            nextNewRunSlot = slot;
            Debug.Log("The next new run saves into slot " + (slot + 1) + ".");
        }

        [ConCommand(commandName = "saveslots_delete", flags = ConVarFlags.None, helpText = "[SaveSlots] Delete slot N (1-6).")]
        private static void CCDelete(ConCommandArgs args)
        {
            int slot = (args.TryGetArgInt(0) ?? 0) - 1;
            if (slot < 0 || slot >= SlotCount) return;
            // Deletes through SlotStore. The slot's number is printed afterwards whatever the
            // delete did.
            SlotStore.Delete(slot);
            Debug.Log("Slot " + (slot + 1) + " deleted.");
        }

        [ConCommand(commandName = "saveslots_menu", flags = ConVarFlags.None, helpText = "[SaveSlots] Open the save slots menu.")]
        private static void CCMenu(ConCommandArgs args)
        {
            // Opens the same menu as the lobby button.
            SlotMenu.Open();
        }
    }
}
