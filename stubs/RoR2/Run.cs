// Stand-in for the RoR2 game's run flow: the lobby, the run and its stages, players and their
// masters, the network session and scene changes, chat, and the console with the game's attribute
// search (HG.Reflection). GameHost is the host's part: booting the game and the objects each
// scene holds.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using RoR2.Networking;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RoR2
{
    // The host's part, not in the game's own API.
    public static class GameHost
    {
        // The objects each scene holds when it is loaded, built by the host.
        public static readonly Dictionary<string, Action> sceneContent = new Dictionary<string, Action>();

        // Starts the game as server with one local player and opens the character select lobby.
        public static void Boot(string userName, string profileFileName, SurvivorDef survivor)
        {
            NetworkServer.active = true;
            var system = new GameObject("NetworkManager");
            UnityEngine.Object.DontDestroyOnLoad(system);
            NetworkManager.singleton = system.AddComponent<NetworkManagerSystem>();
            system.AddComponent<NetworkSession>();
            system.AddComponent<Console>();
            LocalUserManager.localUsers.Add(new LocalUser { userProfile = new UserProfile { fileName = profileFileName } });
            AddNetworkUser(userName, true, survivor);
            RoR2Application.onLoad?.Invoke();
            NetworkManager.singleton.ServerChangeScene("lobby");
        }

        public static NetworkUser AddNetworkUser(string userName, bool isLocalPlayer, SurvivorDef survivor)
        {
            var go = new GameObject("NetworkUser");
            UnityEngine.Object.DontDestroyOnLoad(go);
            var user = go.AddComponent<NetworkUser>();
            user.userName = userName;
            user.isLocalPlayer = isLocalPlayer;
            user.id = new NetworkUserId(76561198000000000UL + (ulong)NetworkUser.instances.Count, string.Empty, 0);
            user.bodyIndexPreference = survivor && survivor.bodyPrefab ? survivor.bodyPrefab.GetComponent<CharacterBody>().bodyIndex : BodyIndex.None;
            return user;
        }
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;
        public static event Action<Run, GameEndingDef> onServerGameOver;

        public GameModeIndex gameModeIndex = GameModeIndex.Invalid;
        public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;
        public Xoroshiro128Plus runRNG, nextStageRng, stageRngGenerator, loopRngGenerator, rerollStageRng;
        public SceneDef nextStageScene;
        public int stageClearCount;
        public bool isGameOverServer;
        public float runStopwatch;

        private void Awake()
        {
            instance = this;
            DontDestroyOnLoad(gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            if (NetworkServer.active)
            {
                runRNG = new Xoroshiro128Plus((ulong)DateTime.UtcNow.Ticks);
                nextStageRng = new Xoroshiro128Plus(runRNG.nextUlong);
                stageRngGenerator = new Xoroshiro128Plus(runRNG.nextUlong);
                loopRngGenerator = new Xoroshiro128Plus(runRNG.nextUlong);
                rerollStageRng = new Xoroshiro128Plus(runRNG.nextUlong);
                foreach (var user in NetworkUser.instances) SpawnMaster(user);
            }
            onRunStartGlobal?.Invoke(this);
            if (!NetworkServer.active) return;
            GenerateStageRNG();
            if (!nextStageScene) nextStageScene = PickStage(1);
            NetworkManager.singleton.ServerChangeScene(nextStageScene.cachedName);
        }

        private void SpawnMaster(NetworkUser user)
        {
            var go = new GameObject("PlayerMaster");
            DontDestroyOnLoad(go);
            var master = go.AddComponent<CharacterMaster>();
            master.inventory = go.AddComponent<Inventory>();
            master.bodyPrefab = BodyCatalog.GetBodyPrefab(user.bodyIndexPreference);
            go.AddComponent<PlayerCharacterMasterController>().networkUser = user;
        }

        private void FixedUpdate()
        {
            if (Stage.instance && !isGameOverServer) runStopwatch += Time.fixedDeltaTime;
        }

        public float GetRunStopwatch() => runStopwatch;

        // A stage of the given order, chosen with the next-stage RNG.
        internal SceneDef PickStage(int stageOrder)
        {
            var choices = SceneCatalog.defs.Where(d => d.sceneType == SceneType.Stage && d.stageOrder == stageOrder).ToList();
            if (choices.Count == 0) choices = SceneCatalog.defs.Where(d => d.sceneType == SceneType.Stage && d.stageOrder == 1).ToList();
            return choices.Count == 0 ? null : choices[(int)(nextStageRng.nextUlong % (ulong)choices.Count)];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GenerateStageRNG() => _ = stageRngGenerator.nextUlong;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AdvanceStage(SceneDef nextScene)
        {
            stageClearCount++;
            nextStageScene = nextScene;
            GenerateStageRNG();
            NetworkManager.singleton.ServerChangeScene(nextScene.cachedName);
        }

        public void BeginGameOver(GameEndingDef gameEndingDef)
        {
            if (isGameOverServer) return;
            isGameOverServer = true;
            onServerGameOver?.Invoke(this, gameEndingDef);
            GameEndReportPanelController.Create().SetDisplayData(new GameEndReportPanelController.DisplayData
            {
                runReport = new RunReport { gameEnding = gameEndingDef },
            });
        }

        // Where the players go once the run has ended: the title screen.
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void HandlePostRunDestination() => NetworkManager.singleton.ServerChangeScene("title");

        internal void OnRunEnd()
        {
            HandlePostRunDestination();
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (instance != this) return;
            onRunDestroyGlobal?.Invoke(this);
            foreach (var pc in PlayerCharacterMasterController.instances.ToList()) Destroy(pc.gameObject);
            instance = null;
        }
    }

    public class RunReport
    {
        public GameEndingDef gameEnding;
    }

    public class Xoroshiro128Plus
    {
        public ulong state0, state1;

        public Xoroshiro128Plus(ulong seed)
        {
            state0 = SplitMix(ref seed);
            state1 = SplitMix(ref seed);
        }

        private static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        public ulong nextUlong
        {
            get
            {
                ulong s0 = state0, s1 = state1, result = s0 + s1;
                s1 ^= s0;
                state0 = ((s0 << 24) | (s0 >> 40)) ^ s1 ^ (s1 << 16);
                state1 = (s1 << 37) | (s1 >> 27);
                return result;
            }
        }
    }

    public class PreGameController : MonoBehaviour
    {
        public static PreGameController instance { get; private set; }
        public GameModeIndex gameModeIndex;
        public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;

        private void Awake() => instance = this;

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        public void StartRun()
        {
            var prefab = GameModeCatalog.GetGameModePrefabComponent(gameModeIndex);
            var run = Instantiate(prefab);
            run.gameModeIndex = gameModeIndex;
            run.selectedDifficulty = selectedDifficulty;
        }
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onServerStageBegin;
        public static event Action<Stage> onStageStartGlobal;

        public SceneDef sceneDef;
        public bool spawnedAnyPlayer;

        private void Awake() => instance = this;

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        private void Start()
        {
            if (NetworkServer.active)
            {
                onServerStageBegin?.Invoke(this);
                foreach (var pc in PlayerCharacterMasterController.instances.ToList())
                    if (pc.master) RespawnCharacter(pc.master);
            }
            onStageStartGlobal?.Invoke(this);
        }

        // A player comes into the stage at its spawn point.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RespawnCharacter(CharacterMaster characterMaster)
        {
            // The spawn point is always the origin in this stub, whereas the game's stage picks a
            // spawn point from the scene for each player.
            var args = new CharacterMaster.RespawnArgs
            {
                spawnBodyArgs = new CharacterMaster.SpawnBodyArgs { spawnPointPosition = Vector3.zero, spawnPointRotation = Quaternion.identity, spawnPointIsFootPos = true },
            };
            characterMaster.Respawn(ref args);
            spawnedAnyPlayer = true;
        }
    }

    public class SceneDirector : MonoBehaviour
    {
        public static event Action<SceneDirector> onPostPopulateSceneServer;

        private void Start()
        {
            if (NetworkServer.active) onPostPopulateSceneServer?.Invoke(this);
        }
    }

    public struct NetworkUserId
    {
        public ulong value;
        public string strValue;
        public byte subId;

        public NetworkUserId(ulong value, string strValue, byte subId)
        {
            this.value = value;
            this.strValue = strValue;
            this.subId = subId;
        }

        public override string ToString() => value + "|" + strValue + "|" + subId;
    }

    public class NetworkUser : MonoBehaviour
    {
        internal static readonly List<NetworkUser> instances = new List<NetworkUser>();
        public static ReadOnlyCollection<NetworkUser> readOnlyInstancesList => instances.AsReadOnly();

        public string userName = string.Empty;
        public bool isLocalPlayer;
        public NetworkUserId id;
        public BodyIndex bodyIndexPreference = BodyIndex.None;
        // Whether this player's game has caught up with the server (set by the host).
        public bool ready = true;

        private void Awake() => instances.Add(this);
        private void OnDestroy() => instances.Remove(this);

        public static bool AllParticipatingNetworkUsersReady() => instances.All(u => u.ready);
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> list = new List<PlayerCharacterMasterController>();
        public static ReadOnlyCollection<PlayerCharacterMasterController> instances => list.AsReadOnly();

        public NetworkUser networkUser;
        public CharacterMaster master => GetComponent<CharacterMaster>();

        private void Awake() => list.Add(this);
        private void OnDestroy() => list.Remove(this);
    }

    public class CharacterMaster : MonoBehaviour
    {
        public struct SpawnBodyArgs
        {
            public Vector3 spawnPointPosition;
            public Quaternion spawnPointRotation;
            public bool spawnPointIsFootPos;
        }

        public struct RespawnArgs
        {
            public SpawnBodyArgs spawnBodyArgs;
            public bool ignoreMetamorphosis;
        }

        public GameObject bodyPrefab;
        public Inventory inventory;
        [NonSerialized] private CharacterBody body;

        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        public CharacterBody GetBody() => body ? body : null;

        public CharacterBody Respawn(ref RespawnArgs args)
        {
            if (body) DestroyImmediate(body.gameObject);
            return SpawnBody(args.spawnBodyArgs);
        }

        public CharacterBody SpawnBody(SpawnBodyArgs args)
        {
            var go = Instantiate(bodyPrefab);
            go.transform.position = args.spawnPointPosition;
            go.transform.rotation = args.spawnPointRotation;
            body = go.GetComponent<CharacterBody>();
            body.master = this;
            return body;
        }
    }

    public class LocalUser
    {
        public UserProfile userProfile;
    }

    public class UserProfile
    {
        public string fileName = string.Empty;
    }

    public static class LocalUserManager
    {
        internal static readonly List<LocalUser> localUsers = new List<LocalUser>();
        public static ReadOnlyCollection<LocalUser> readOnlyLocalUsersList => localUsers.AsReadOnly();
    }

    // The platform's lobby, set by the host when the game runs in one.
    public class LobbyManager
    {
        public bool isInLobby { get; set; }
        public bool ownsLobby { get; set; }
    }

    public static class PlatformSystems
    {
        public static LobbyManager lobbyManager;
    }

    public class NetworkSession : MonoBehaviour
    {
        public static NetworkSession instance { get; private set; }

        private void Awake() => instance = this;

        public void EndRun()
        {
            if (Run.instance) Run.instance.OnRunEnd();
        }
    }

    public static class Chat
    {
        public abstract class ChatMessageBase
        {
            public abstract string ConstructChatString();
        }

        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public override string ConstructChatString() => Language.GetString(baseToken);
        }

        /// <summary>
        /// The message only goes to standard output in this stub, whereas the game's
        /// SendBroadcastChat sends it to the chat of every client.
        /// </summary>
        public static void SendBroadcastChat(ChatMessageBase message) => System.Console.WriteLine("[Chat] " + message.ConstructChatString());
    }

    [Flags]
    public enum ConVarFlags { None = 0 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ConCommandAttribute : HG.Reflection.SearchableAttribute
    {
        public string commandName;
        public ConVarFlags flags;
        public string helpText;
    }

    public struct ConCommandArgs
    {
        public List<string> userArgs;

        public int? TryGetArgInt(int index) =>
            index < userArgs.Count && int.TryParse(userArgs[index], out var value) ? value : (int?)null;
    }

    // The game's console: runs a typed line through the [ConCommand] method of that name.
    public class Console : MonoBehaviour
    {
        public static Console instance { get; private set; }
        private Dictionary<string, MethodInfo> commands;

        private void Awake() => instance = this;

        public void SubmitCmd(NetworkUser sender, string cmd)
        {
            var words = cmd.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            commands = commands ?? FindCommands();
            if (!commands.TryGetValue(words[0].ToLowerInvariant(), out var method))
            {
                Debug.Log("Command \"" + words[0] + "\" not found.");
                return;
            }
            var args = new ConCommandArgs { userArgs = words.Skip(1).ToList() };
            try { method.Invoke(null, new object[] { args }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        private static Dictionary<string, MethodInfo> FindCommands()
        {
            var found = new Dictionary<string, MethodInfo>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // The game's own assembly and the mods that opt in to the attribute search.
                if (assembly != typeof(Console).Assembly && assembly.GetCustomAttribute<HG.Reflection.SearchableAttribute.OptInAttribute>() == null) continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types)
                    foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                        foreach (var attribute in method.GetCustomAttributes<ConCommandAttribute>())
                            found[attribute.commandName.ToLowerInvariant()] = method;
            }
            return found;
        }
    }
}

namespace HG.Reflection
{
    // The game's attribute search: attributes derived from this one are found in the game's own
    // assembly and in the assemblies that carry OptIn.
    public class SearchableAttribute : Attribute
    {
        [AttributeUsage(AttributeTargets.Assembly)]
        public class OptInAttribute : Attribute { }
    }
}

namespace RoR2.Networking
{
    // The game's network manager: a scene change loads the scene and what it holds.
    public class NetworkManagerSystem : NetworkManager
    {
        public override void ServerChangeScene(string newSceneName)
        {
            // The scene loads only locally here, whereas the game's network manager also makes
            // every connected client change scene.
            SceneManager.LoadScene(newSceneName);
            if (newSceneName == "lobby") new GameObject("PreGameController").AddComponent<PreGameController>();
            var def = SceneCatalog.GetSceneDefFromSceneName(newSceneName);
            var run = Run.instance;
            if (run && def && (def.sceneType == SceneType.Stage || def.sceneType == SceneType.Intermission))
            {
                new GameObject("Stage").AddComponent<Stage>().sceneDef = def;
                new GameObject("SceneDirector").AddComponent<SceneDirector>();
                // The next stage is chosen by stageOrder + 1 here, with PickStage falling back to
                // order 1, whereas the game picks it from the destinations the current SceneDef
                // names.
                run.nextStageScene = run.PickStage(def.stageOrder + 1);
            }
            if (GameHost.sceneContent.TryGetValue(newSceneName, out var build)) build();
        }
    }
}
