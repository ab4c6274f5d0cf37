// The Peak game as the tests run it: the loader creating SaveSlots' Plugin once, then for each
// test no saves, the host's player data reset and the main menu opened afresh.
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Peak;
using Photon.Pun;
using Photon.Realtime;
using Portningsbolaget.Platforms;
using SaveSlots;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tests;

internal static class PeakWorld
{
    public const ulong Me = 76561190000000001, Pal = 76561190000000002, Blocked = 76561190000000003, Stranger = 76561190000000004;
    public static string BootLog;
    public static MainMenuMainPage Page;
    private static bool booted;

    public static string QuickSave => Path.Combine(Application.persistentDataPath, "quicksave.peak");

    // A game start with SaveSlots' Plugin. The RoR2 tests share the process, so the loader's
    // plug-in list is given back as it was.
    public static void Start()
    {
        using var kept = TestHost.KeepPluginInfos();
        TestHost.ClearLog();
        Chainloader.Start(typeof(SaveSlots.Plugin));
    }

    public static void Reset()
    {
        if (!booted)
        {
            booted = true;
            Start();
            BootLog = TestHost.Log;
        }
        foreach (var file in Directory.GetFiles(SlotStore.Folder)) File.Delete(file);
        File.Delete(QuickSave);
        Quicksave.currentRun = null;
        Quicksave.playerUserIds.Clear();
        PhotonNetwork.InRoom = false;
        PhotonNetwork.PlayerList = new Player[0];
        PhotonNetwork.NickName = "Me";
        PlatformManager.Platform = new Platform { UserID = Me };
        SteamFriends.personaName = "Me";
        SteamFriends.friends.Clear();
        SteamFriends.friends.Add((new CSteamID(Pal), "Pal", EFriendFlags.k_EFriendFlagImmediate));
        SteamFriends.friends.Add((new CSteamID(Blocked), "Blocked", EFriendFlags.k_EFriendFlagBlocked));
        OpenMenu();
    }

    // The main menu page opening, which sets up its Continue sign.
    public static void OpenMenu()
    {
        Page = MainMenuMainPage.Open();
        Host.Frame();
        TestHost.ClearLog();
    }

    // The game saving a run: its players are the host's platform users.
    public static string Save(string runId, int day = 1, params ulong[] players)
    {
        Quicksave.currentRun = new Quicksave.RunProgress(runId, Segment.Alpine, 2, day, 3930f, Quicksave.LobbyMode.Online);
        Quicksave.playerUserIds.Clear();
        Quicksave.playerUserIds.AddRange(players.Length > 0 ? players : new[] { Me });
        Quicksave.SaveNow();
        return runId;
    }

    public static Button Sign(string field) => Traverse.Create(Page).Field<Button>(field).Value;

    internal static SlotListUI List => Object.FindFirstObjectByType<SlotListUI>();

    // The list's rows after the frame's destroys: each row's boards (the run, then Delete).
    public static Button[][] Rows()
    {
        Host.Frame();
        var content = Traverse.Create(List).Field<RectTransform>("content").Value;
        return content.Cast<Transform>().Select(row => row.GetComponentsInChildren<Button>()).ToArray();
    }

    public static string[] Texts(Component c) => c.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray();

    public static void Click(Button b) => b.onClick.Invoke();

    public static Button ListButton(string label) => List.GetComponentsInChildren<Button>().First(b => Texts(b)[0] == label);
}
