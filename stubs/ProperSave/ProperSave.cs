// Stand-in for the ProperSave mod: saves of a run (header and body in its own binary layout) in a
// saves folder that is a Zio file system, its stage-start save, loading a save into the run that
// starts, and its lobby button.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using ProperSave.Data;
using ProperSave.SaveData;
using ProperSave.Utils;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zio;
using Zio.FileSystems;

namespace ProperSave
{
    /// <summary>
    /// Awake binds the Resilient setting and roots a Zio sub file system at ProperSave/Saves under
    /// the persistent data folder. It also installs a Harmony prefix on GenerateStageRNG that
    /// records the RNG and hooks run start, stage start, game over and the lobby scene. Each stage
    /// start writes the header, then the body, to save_ plus the hex of the first eight bytes of a
    /// SHA-256 of the sorted user ids, so one lobby keeps one file, and game over deletes it. The
    /// lobby button picks the newest save whose users equal the lobby's and starts a run with
    /// IsLoading set. LoadIntoRun then copies that save's count, stopwatch, RNG and scene into the
    /// run, and the next stage start clears IsLoading instead of saving.
    /// </summary>
    [BepInPlugin(GUID, "ProperSave", "2.0.0")]
    public class ProperSavePlugin : BaseUnityPlugin
    {
        public const string GUID = "com.KingEnderBrine.ProperSave";

        internal static ProperSavePlugin Instance;
        public static IFileSystem SavesFileSystem { get; private set; }
        public static SaveFileMetadata CurrentSave { get; set; }
        public static ConfigEntry<bool> Resilient { get; private set; }

        // The loaded plug-ins, so a save made with another mod list can be told apart.
        public static string ContentHash => Hash(Chainloader.PluginInfos.Values.Select(p => p.Metadata.GUID + "@" + p.Metadata.Version));

        internal static string Hash(IEnumerable<string> parts)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join(";", parts.OrderBy(s => s)))).Take(8).Select(b => b.ToString("x2")));
        }

        private void Awake()
        {
            Instance = this;
            Resilient = Config.Bind("Main", "Resilient", true, "Write each part of a save with its length, so a changed mod list can still read it.");
            var folder = Path.Combine(Application.persistentDataPath, "ProperSave", "Saves");
            Directory.CreateDirectory(folder);
            var physical = new PhysicalFileSystem();
            SavesFileSystem = new SubFileSystem(physical, physical.ConvertPathFromInternal(folder));
            new Harmony(GUID).Patch(AccessTools.Method(typeof(Run), "GenerateStageRNG"), prefix: new HarmonyMethod(typeof(Saving), nameof(Saving.RecordStageRng)));
            Run.onRunStartGlobal += Loading.LoadIntoRun;
            Run.onServerGameOver += Saving.RunOnServerGameOver;
            Stage.onServerStageBegin += Saving.OnStageBegin;
            SceneManager.activeSceneChanged += (from, to) => { if (to.name == "lobby") LobbyUI.Create(); };
        }

        private void Update()
        {
            if (LobbyUI.lobbyButton) LobbyUI.UpdateLobbyControls();
        }
    }

    public class SaveFileMetadata
    {
        public string FileName;
        public UPath? FilePath;
        public SaveFileHeader Header;
        public SaveFile Body;
        public bool ForceLoad;

        // Every readable save in the saves folder.
        public static IEnumerable<SaveFileMetadata> SavesMetadata
        {
            get
            {
                var fs = ProperSavePlugin.SavesFileSystem;
                var list = new List<SaveFileMetadata>();
                foreach (var path in fs.EnumerateFiles(UPath.Root, "*.sav"))
                {
                    try
                    {
                        using (var r = new BinaryReader(fs.OpenFile(path, FileMode.Open, FileAccess.Read, FileShare.Read)))
                            list.Add(new SaveFileMetadata { FileName = path.GetNameWithoutExtension(), FilePath = path, Header = SaveFileHeader.Read(r) });
                    }
                    catch (Exception e) { Debug.LogWarning("ProperSave: " + path + " can't be read: " + e.Message); }
                }
                return list;
            }
        }

        // The latest save made by exactly the users in this lobby.
        public static SaveFileMetadata GetCurrentLobbySaveMetadata(NetworkUser exceptUser = null)
        {
            var users = NetworkUser.readOnlyInstancesList.Where(u => u != exceptUser).Select(u => u.id.ToString()).OrderBy(s => s).ToList();
            return SavesMetadata.Where(m => m.Header.Users.Select(u => u.UserId).OrderBy(s => s).SequenceEqual(users))
                .OrderByDescending(m => m.Header.SaveDate).FirstOrDefault();
        }

        internal static string FileNameFor(IEnumerable<string> userIds) => "save_" + ProperSavePlugin.Hash(userIds);
    }

    public class SaveFileHeader
    {
        private const string Magic = "PROPERSAVE";

        public string SceneName = string.Empty;
        public int StageClearCount;
        public int Time;
        public string ContentHash = string.Empty;
        public GameModeIndex GameMode = GameModeIndex.Invalid;
        public DifficultyIndex Difficulty = DifficultyIndex.Invalid;
        public DateTime SaveDate;
        public string UserProfileId = string.Empty;
        public HeaderUserData[] Users = new HeaderUserData[0];

        public void FillFromCurrentRun()
        {
            var run = Run.instance;
            SceneName = SceneManager.GetActiveScene().name;
            StageClearCount = run.stageClearCount;
            Time = (int)run.GetRunStopwatch();
            ContentHash = ProperSavePlugin.ContentHash;
            GameMode = run.gameModeIndex;
            Difficulty = run.selectedDifficulty;
            SaveDate = DateTime.Now;
            UserProfileId = LocalUserManager.readOnlyLocalUsersList.FirstOrDefault()?.userProfile.fileName ?? string.Empty;
            Users = PlayerCharacterMasterController.instances.Where(pc => pc.networkUser).Select(pc => new HeaderUserData
            {
                UserId = pc.networkUser.id.ToString(),
                Body = pc.master && pc.master.bodyPrefab ? pc.master.bodyPrefab.GetComponent<CharacterBody>().bodyIndex : BodyIndex.None,
            }).ToArray();
        }

        public void Write(BinaryWriter writer, bool resilient) => Block.Write(writer, resilient, w =>
        {
            w.Write(Magic);
            w.Write(SceneName);
            w.Write(StageClearCount);
            w.Write(Time);
            w.Write(ContentHash);
            w.Write((int)GameMode);
            w.Write((int)Difficulty);
            w.Write(SaveDate.ToBinary());
            w.Write(UserProfileId);
            w.Write(Users.Length);
            foreach (var user in Users)
            {
                w.Write(user.UserId);
                w.Write((int)user.Body);
            }
        });

        public static SaveFileHeader Read(BinaryReader reader) => Block.Read(reader, r =>
        {
            if (r.ReadString() != Magic) throw new InvalidDataException("Not a ProperSave save.");
            var h = new SaveFileHeader
            {
                SceneName = r.ReadString(),
                StageClearCount = r.ReadInt32(),
                Time = r.ReadInt32(),
                ContentHash = r.ReadString(),
                GameMode = (GameModeIndex)r.ReadInt32(),
                Difficulty = (DifficultyIndex)r.ReadInt32(),
                SaveDate = DateTime.FromBinary(r.ReadInt64()),
                UserProfileId = r.ReadString(),
            };
            h.Users = new HeaderUserData[r.ReadInt32()];
            for (int i = 0; i < h.Users.Length; i++) h.Users[i] = new HeaderUserData { UserId = r.ReadString(), Body = (BodyIndex)r.ReadInt32() };
            return h;
        });
    }

    public class SaveFile
    {
        public RunData RunData = new RunData();

        public void FillFromCurrentRun()
        {
            var run = Run.instance;
            RunData.runRng = Saving.PreStageRng ?? RunRngData.Create(run);
            RunData.previousSceneName = Saving.PreStageSceneName ?? string.Empty;
            RunData.stageClearCount = run.stageClearCount;
            RunData.runStopwatch = run.GetRunStopwatch();
        }

        public void Write(BinaryWriter writer, bool resilient) => Block.Write(writer, resilient, w =>
        {
            RunData.runRng.Write(w);
            w.Write(RunData.previousSceneName);
            w.Write(RunData.stageClearCount);
            w.Write(RunData.runStopwatch);
        });

        public static SaveFile Read(BinaryReader reader) => Block.Read(reader, r => new SaveFile
        {
            RunData = new RunData { runRng = RunRngData.Read(r), previousSceneName = r.ReadString(), stageClearCount = r.ReadInt32(), runStopwatch = r.ReadSingle() },
        });
    }

    // A part of a save: a resilient one is written with its length, so it is read as one piece.
    internal static class Block
    {
        internal static void Write(BinaryWriter writer, bool resilient, Action<BinaryWriter> write)
        {
            writer.Write(resilient);
            if (!resilient) { write(writer); return; }
            using (var ms = new MemoryStream())
            {
                using (var w = new BinaryWriter(ms, Encoding.UTF8, true)) write(w);
                writer.Write((int)ms.Length);
                writer.Write(ms.ToArray());
            }
        }

        internal static T Read<T>(BinaryReader reader, Func<BinaryReader, T> read)
        {
            if (!reader.ReadBoolean()) return read(reader);
            using (var r = new BinaryReader(new MemoryStream(reader.ReadBytes(reader.ReadInt32()))))
                return read(r);
        }
    }

    public static class Saving
    {
        // The run's RNG before the current stage was generated, and that stage's scene.
        public static RunRngData PreStageRng;
        public static string PreStageSceneName;

        internal static void RecordStageRng(Run __instance)
        {
            PreStageRng = RunRngData.Create(__instance);
            PreStageSceneName = __instance.nextStageScene ? __instance.nextStageScene.cachedName : null;
        }

        internal static void OnStageBegin(Stage stage)
        {
            if (Loading.IsLoading) Loading.IsLoading = false;
            else SaveGame();
        }

        // The stage-start save of this lobby's run.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SaveGame()
        {
            var header = new SaveFileHeader();
            header.FillFromCurrentRun();
            var body = new SaveFile();
            body.FillFromCurrentRun();
            var path = new UPath("/" + SaveFileMetadata.FileNameFor(header.Users.Select(u => u.UserId)) + ".sav");
            using (var w = new BinaryWriter(ProperSavePlugin.SavesFileSystem.OpenFile(path, FileMode.Create, FileAccess.Write, FileShare.None)))
            {
                header.Write(w, ProperSavePlugin.Resilient.Value);
                body.Write(w, ProperSavePlugin.Resilient.Value);
            }
            ProperSavePlugin.CurrentSave = new SaveFileMetadata { FileName = path.GetNameWithoutExtension(), FilePath = path, Header = header, Body = body };
        }

        // A lost or won run can't be continued, so its save is removed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RunOnServerGameOver(Run run, GameEndingDef ending)
        {
            var save = SaveFileMetadata.GetCurrentLobbySaveMetadata();
            if (save?.FilePath != null) ProperSavePlugin.SavesFileSystem.DeleteFile(save.FilePath.Value);
        }
    }

    public static class Loading
    {
        public static bool IsLoading { get; set; }

        // Continues the chosen save from the lobby.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerator LoadLobby()
        {
            yield return null;
            if (ProperSavePlugin.CurrentSave == null || !PreGameController.instance) yield break;
            IsLoading = true;
            PreGameController.instance.StartRun();
        }

        // The run that starts while loading takes the save's stage count, scene and RNG.
        internal static void LoadIntoRun(Run run)
        {
            var save = ProperSavePlugin.CurrentSave;
            if (!IsLoading || save == null) return;
            if (save.Body == null)
            {
                using (var r = new BinaryReader(ProperSavePlugin.SavesFileSystem.OpenFile(save.FilePath.Value, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    SaveFileHeader.Read(r);
                    save.Body = SaveFile.Read(r);
                }
            }
            run.stageClearCount = save.Body.RunData.stageClearCount;
            run.runStopwatch = save.Body.RunData.runStopwatch;
            save.Body.RunData.runRng.LoadInto(run);
            run.nextStageScene = SceneCatalog.GetSceneDefFromSceneName(save.Header.SceneName);
        }
    }

    internal static class LobbyUI
    {
        internal static GameObject lobbyButton;

        internal static void Create()
        {
            lobbyButton = new GameObject("ProperSaveContinue", typeof(RectTransform), typeof(TextMeshProUGUI));
            lobbyButton.AddComponent<HGButton>().onClick.AddListener(LoadOnInputEvent);
            lobbyButton.AddComponent<LanguageTextMeshController>().token = "PROPER_SAVE_CONTINUE";
            lobbyButton.AddComponent<TooltipProvider>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void LoadOnInputEvent()
        {
            var save = SaveFileMetadata.GetCurrentLobbySaveMetadata();
            if (save == null) return;
            ProperSavePlugin.CurrentSave = save;
            ProperSavePlugin.Instance.StartCoroutine(Loading.LoadLobby());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void UpdateLobbyControls()
        {
            lobbyButton.GetComponent<HGButton>().interactable = SaveFileMetadata.GetCurrentLobbySaveMetadata() != null;
        }
    }
}

namespace ProperSave.Data
{
    public class HeaderUserData
    {
        public string UserId = string.Empty;
        public BodyIndex Body = BodyIndex.None;
    }

    public class RngData
    {
        public ulong state0, state1;

        public static RngData Create(Xoroshiro128Plus rng) => new RngData { state0 = rng.state0, state1 = rng.state1 };

        internal Xoroshiro128Plus Load() => new Xoroshiro128Plus(0) { state0 = state0, state1 = state1 };
    }

    public class RunRngData
    {
        public RngData runRng, nextStageRng, stageRngGenerator, loopRngGenerator, rerollStageRng;

        internal static RunRngData Create(Run run) => new RunRngData
        {
            runRng = RngData.Create(run.runRNG),
            nextStageRng = RngData.Create(run.nextStageRng),
            stageRngGenerator = RngData.Create(run.stageRngGenerator),
            loopRngGenerator = RngData.Create(run.loopRngGenerator),
            rerollStageRng = RngData.Create(run.rerollStageRng),
        };

        internal void LoadInto(Run run)
        {
            run.runRNG = runRng.Load();
            run.nextStageRng = nextStageRng.Load();
            run.stageRngGenerator = stageRngGenerator.Load();
            run.loopRngGenerator = loopRngGenerator.Load();
            run.rerollStageRng = rerollStageRng.Load();
        }

        private RngData[] All => new[] { runRng, nextStageRng, stageRngGenerator, loopRngGenerator, rerollStageRng };

        internal void Write(BinaryWriter w)
        {
            foreach (var rng in All)
            {
                w.Write(rng.state0);
                w.Write(rng.state1);
            }
        }

        internal static RunRngData Read(BinaryReader r)
        {
            RngData Next() => new RngData { state0 = r.ReadUInt64(), state1 = r.ReadUInt64() };
            return new RunRngData { runRng = Next(), nextStageRng = Next(), stageRngGenerator = Next(), loopRngGenerator = Next(), rerollStageRng = Next() };
        }
    }
}

namespace ProperSave.SaveData
{
    public class RunData
    {
        public RunRngData runRng;
        public string previousSceneName = string.Empty;
        public int stageClearCount;
        public float runStopwatch;
    }
}

namespace ProperSave.Utils
{
    // ProperSave's objects held while a save is written or read; this stand-in's saves hold none.
    public static class ObjectBuffer
    {
        public static void Clear() { }
    }
}
