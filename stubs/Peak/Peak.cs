// Stand-in for the game whose code is namespace Peak: its quicksave and its main menu page, with
// the libraries it ships (Zorro's modal, Portningsbolaget's platform and text helpers, Photon,
// Steamworks). The host sets the run, the players and the platform user.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Photon.Realtime;
using Portningsbolaget;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Statics set by the host hold the run, the players, the platform user, the Photon room and the
/// Steam friends list. The quicksave serializes the current run and the hashed player ids to
/// quicksave.peak in the persistent data folder. It reads the file back only when the version
/// matches. The menu page shows Continue only when that file exists, and a successful load from it
/// switches to the Airport scene. The modal builds its labels and buttons on a canvas drawn above
/// the rest.
/// </summary>
public enum Segment { Beach, Tropics, Alpine, Caldera, TheKiln, Peak }

namespace Peak
{
    public static class Quicksave
    {
        public const int SaveVersion = 4;

        public enum LobbyMode { Offline, Online }

        [Serializable]
        public class RunProgress
        {
            public string runId;
            [SerializeField] private Segment biomeReached;
            [SerializeField] private int ascent;
            [SerializeField] private int day;
            [SerializeField] private float runTimer;
            [field: SerializeField] public LobbyMode LobbyType { get; private set; }

            public RunProgress() { }

            public RunProgress(string runId, Segment biomeReached, int ascent, int day, float runTimer, LobbyMode lobbyType)
            {
                this.runId = runId;
                this.biomeReached = biomeReached;
                this.ascent = ascent;
                this.day = day;
                this.runTimer = runTimer;
                LobbyType = lobbyType;
            }
        }

        [Serializable]
        public class PlayerSave
        {
            [field: SerializeField] public string HashedUserId { get; set; }
        }

        [Serializable]
        private class SaveData
        {
            public int version;
            public RunProgress run;
            public List<PlayerSave> playerSaves = new List<PlayerSave>();
        }

        // The run being played and its players' platform user ids, set by the host.
        public static RunProgress currentRun;
        public static readonly List<ulong> playerUserIds = new List<ulong>();

        // The run read by the last successful TryLoadSave.
        public static RunProgress loadedRun { get; private set; }

        private static string FilePath => Path.Combine(Application.persistentDataPath, "quicksave.peak");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SaveNow()
        {
            var data = new SaveData { version = SaveVersion, run = currentRun };
            foreach (var id in playerUserIds)
                data.playerSaves.Add(new PlayerSave { HashedUserId = Portningsbolaget.Utilities.Utilities.GetSha256Hash(id.ToString()) });
            File.WriteAllText(FilePath, JsonUtility.ToJson(data));
        }

        public static void TryLoadSave(Action<bool> onLoaded)
        {
            SaveData data = null;
            try { data = JsonUtility.FromJson<SaveData>(File.ReadAllText(FilePath)); }
            catch (Exception e) { Debug.LogWarning("Quicksave could not be read: " + e.Message); }
            bool ok = data != null && data.run != null && data.version == SaveVersion;
            if (ok) loadedRun = data.run;
            onLoaded(ok);
        }
    }

    // The main menu's first page, with its Play, Continue and Quit signs.
    public class MainMenuMainPage : MonoBehaviour
    {
        [SerializeField] private Button m_playButton;
        [SerializeField] private Button m_continueButton;
        [SerializeField] private Button m_quitButton;

        // The host's part: the main menu scene with this page in it.
        public static MainMenuMainPage Open()
        {
            SceneManager.LoadScene("MainMenu");
            var canvas = new GameObject("MainMenuCanvas", typeof(RectTransform), typeof(Canvas));
            var page = new GameObject("MainPage", typeof(RectTransform));
            page.transform.SetParent(canvas.transform, false);
            return page.AddComponent<MainMenuMainPage>();
        }

        private void Awake()
        {
            m_playButton = Sign("Play", "Play");
            m_continueButton = Sign("Continue", "Continue");
            m_quitButton = Sign("Quit", "Quit");
        }

        private Button Sign(string name, string key)
        {
            var sign = new GameObject(name + "Sign", typeof(RectTransform), typeof(Image));
            sign.transform.SetParent(transform, false);
            var button = sign.AddComponent<Button>();
            button.targetGraphic = sign.GetComponent<Image>();
            var label = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            label.transform.SetParent(sign.transform, false);
            sign.AddComponent<LocalizeText>().key = key;
            return button;
        }

        private void Start() => SetUpContinueButton();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetUpContinueButton()
        {
            bool hasSave = File.Exists(Path.Combine(Application.persistentDataPath, "quicksave.peak"));
            m_continueButton.gameObject.SetActive(hasSave);
            m_continueButton.onClick.RemoveAllListeners();
            m_continueButton.onClick.AddListener(() => Quicksave.TryLoadSave(ok => { if (ok) ContinueFromQuicksaveClicked(); }));
        }

        // Starts the loaded run.
        private void ContinueFromQuicksaveClicked()
        {
            Debug.Log("Continuing run " + Quicksave.loadedRun?.runId + ".");
            SceneManager.LoadScene("Airport");
        }
    }
}

namespace Portningsbolaget
{
    // Shows the text for its key in the game's language (here the key itself), in its label.
    public class LocalizeText : MonoBehaviour
    {
        public string key = string.Empty;

        private void Start()
        {
            var text = GetComponentInChildren<TMP_Text>();
            if (text) text.text = key;
        }
    }
}

namespace Portningsbolaget.Platforms
{
    public class Platform
    {
        public ulong UserID { get; set; }
    }

    public static class PlatformManager
    {
        public static Platform Platform { get; set; } = new Platform();
    }
}

namespace Portningsbolaget.Utilities
{
    public static class Utilities
    {
        public static string GetSha256Hash(string input)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public string NickName { get; set; }
    }
}

namespace Photon.Pun
{
    // The room state, set by the host.
    public static class PhotonNetwork
    {
        /// <summary>
        /// Both are plain settable values here, unrelated to each other, while in PUN they are read
        /// from the client's current room state.
        /// </summary>
        public static bool InRoom { get; set; }
        public static Player[] PlayerList { get; set; } = new Player[0];
        public static string NickName { get; set; } = string.Empty;
    }
}

namespace Steamworks
{
    [Flags]
    public enum EFriendFlags
    {
        k_EFriendFlagBlocked = 1,
        k_EFriendFlagImmediate = 4,
    }

    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
    }

    // The Steam user and friends list, set by the host.
    public static class SteamFriends
    {
        public static string personaName = string.Empty;
        public static readonly List<(CSteamID id, string name, EFriendFlags flags)> friends = new List<(CSteamID, string, EFriendFlags)>();

        private static List<(CSteamID id, string name, EFriendFlags flags)> With(EFriendFlags flags) => friends.Where(f => (f.flags & flags) != 0).ToList();

        public static string GetPersonaName() => personaName;
        public static int GetFriendCount(EFriendFlags flags) => With(flags).Count;
        public static CSteamID GetFriendByIndex(int index, EFriendFlags flags) => With(flags)[index].id;
        public static string GetFriendPersonaName(CSteamID id) => friends.FirstOrDefault(f => f.id.m_SteamID == id.m_SteamID).name ?? string.Empty;
    }
}

namespace Zorro.UI.Modal
{
    public abstract class HeaderModalOption { }

    public class DefaultHeaderModalOption : HeaderModalOption
    {
        public readonly string title, body;
        public DefaultHeaderModalOption(string title, string body) { this.title = title; this.body = body; }
    }

    public abstract class ModalContentOption { }

    public class ModalButtonsOption : ModalContentOption
    {
        public class Option
        {
            public readonly string text;
            public readonly Action action;
            public Option(string text, Action action) { this.text = text; this.action = action; }
        }

        public readonly Option[] options;
        public ModalButtonsOption(Option[] options) { this.options = options; }
    }

    // The game's modal dialog, on a canvas of its own; a button runs its action and closes it.
    public class Modal : MonoBehaviour
    {
        private Action onClosed;

        public static void OpenModal(HeaderModalOption header, ModalContentOption content, Action onClosed = null)
        {
            var go = new GameObject("Modal", typeof(RectTransform), typeof(Canvas));
            go.GetComponent<Canvas>().sortingOrder = 100;
            var modal = go.AddComponent<Modal>();
            modal.onClosed = onClosed;
            if (header is DefaultHeaderModalOption h)
            {
                modal.Label("Title", h.title, go.transform);
                modal.Label("Body", h.body, go.transform);
            }
            if (content is ModalButtonsOption buttons)
            {
                foreach (var option in buttons.options)
                {
                    var b = new GameObject(option.text, typeof(RectTransform), typeof(Button)).GetComponent<Button>();
                    b.transform.SetParent(go.transform, false);
                    modal.Label("Text", option.text, b.transform);
                    b.onClick.AddListener(() => { option.action?.Invoke(); modal.Close(); });
                }
            }
        }

        private void Label(string name, string text, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            go.GetComponent<TextMeshProUGUI>().text = text;
        }

        private void Close()
        {
            Destroy(gameObject);
            onClosed?.Invoke();
        }
    }
}
