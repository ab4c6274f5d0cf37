// Stand-in for the Unity engine's services (Time, Debug, Application, Resources, JsonUtility,
// assets and components outside the UI), the scene manager, UNet and Addressables, plus the
// host's part: the frame loop and prefab assets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // The host's part, not in the engine's own API: the frame loop and prefab assets.
    public static class Host
    {
        // One frame: Start, FixedUpdate and Update of live behaviours, coroutines, then the
        // destroys asked for during the frame.
        public static void Frame(float deltaTime = 0.02f) => World.Frame(deltaTime);

        // A GameObject that is an asset, as a prefab is: in no scene, never updated, found only
        // by Resources.FindObjectsOfTypeAll, and woken in its copies.
        public static GameObject Prefab(string name) => new GameObject(name, default(Scene));
    }

    public static class Time
    {
        public static float time, unscaledTime, fixedDeltaTime = 0.02f;
        public static int frameCount;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogException(Exception e) => Console.WriteLine(e);
    }

    public static class Application
    {
        // Set by the host to the folder it keeps the game's data in.
        public static string persistentDataPath { get; set; } = System.IO.Path.GetTempPath();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => World.Find(typeof(T), true).Cast<T>().ToArray();
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class ScriptableObject : Object { }

    public class Texture : Object { }

    public enum RenderMode { ScreenSpaceOverlay }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder, sortingLayerID;
        public bool overrideSorting;
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class BoxCollider : Collider { }

    // The engine's JSON: public and [SerializeField] fields of [Serializable] types, no properties.
    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { ContractResolver = new FieldsOnly() };

        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj, Settings);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);
        public static object FromJson(string json, Type type) => JsonConvert.DeserializeObject(json, type, Settings);

        private sealed class FieldsOnly : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type type)
            {
                var fields = new List<MemberInfo>();
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                    fields.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.IsNotSerialized && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null)));
                return fields;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                property.Readable = property.Writable = true;
                return property;
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        public string name { get; internal set; }
        public bool IsValid() => handle != 0;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object other) => other is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        private static int lastHandle = 1;
        private static Scene active = new Scene { handle = 1, name = string.Empty };
        internal static readonly Scene dontDestroyOnLoad = new Scene { handle = -1, name = "DontDestroyOnLoad" };

        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => active;

        // Unloads every object of the current scene, then makes the named scene active.
        public static void LoadScene(string sceneName)
        {
            var old = active;
            foreach (var go in World.objects.ToList())
                if (!go.destroyed && go.transform.parent == null && go.sceneField == old) World.DestroyNow(go);
            active = new Scene { handle = ++lastHandle, name = sceneName };
            activeSceneChanged?.Invoke(old, active);
        }
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        // Set by the host: this machine is the server.
        public static bool active;
        public static void Destroy(GameObject obj) => Object.Destroy(obj);
    }

    public static class NetworkClient
    {
        public static bool active;
    }

    public sealed class NetworkIdentity : MonoBehaviour { }

    public struct NetworkInstanceId
    {
        public uint Value;
        public static NetworkInstanceId Invalid => new NetworkInstanceId { Value = uint.MaxValue };
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;
        public virtual void ServerChangeScene(string newSceneName) { }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public sealed class AsyncOperationHandle<T>
    {
        public T Result { get; internal set; }

        // The assets here are loaded at once, so a handler runs as soon as it is added.
        public event Action<AsyncOperationHandle<T>> Completed { add => value(this); remove { } }
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        // Filled by the host: the assets under their keys.
        public static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object =>
            new AsyncOperationHandle<T> { Result = assets.TryGetValue(key as string ?? string.Empty, out var asset) ? asset as T : null };
    }
}
