// P1-P7: SaveSlots for the Peak game, then the rules those jobs rest on.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using Peak;
using Photon.Pun;
using Photon.Realtime;
using SaveSlots;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.UI.Modal;
using Xunit;
using static Tests.PeakWorld;

namespace Tests;

/// <summary>
/// Tests for the Peak SaveSlots plugin. They drive the game through the statically imported
/// PeakWorld helpers: Save, OpenMenu, Click, Sign, Texts, Rows and List.
/// </summary>
public class PeakTests
{
    /// <summary>
    /// Two fixed run IDs in GUID form. Each maps to its own slot file through SlotStore.PathFor, so
    /// tests can hold two distinct slots.
    /// </summary>
    private const string A = "0f8fad5b-d9cb-469f-a165-70867728950e", B = "7c9e6679-7425-40de-944b-e07fc1f90ae7";
    /// <summary>
    /// Reflection handles on the two game methods the plugin patches. The P1 tests read Harmony's
    /// patch info for them to see the patch owners and to count attached postfixes and prefixes.
    /// </summary>
    private static readonly System.Reflection.MethodBase SaveNow = AccessTools.Method(typeof(Quicksave), "SaveNow"),
        SetUp = AccessTools.Method(typeof(MainMenuMainPage), "SetUpContinueButton");

    /// <summary>
    /// xUnit creates a new instance for every fact, so Reset runs before each test and no room,
    /// slot or menu state carries over.
    /// </summary>
    public PeakTests() => Reset();

    /// <summary>
    /// The main menu's continue button, found by field name. The plugin uses it as the sign that
    /// opens the saved-run list.
    /// </summary>
    private static Button Continue => Sign("m_continueButton");

    /// <summary>
    /// The sign is only reachable from the main menu, so the menu is opened before clicking it.
    /// </summary>
    private static void OpenList()
    {
        OpenMenu();
        Click(Continue);
    }

    /// <summary>
    /// Picks the first modal's button whose first text matches. First throws when none matches,
    /// which fails the calling test.
    /// </summary>
    private static Button ModalButton(string text) =>
        UnityEngine.Object.FindFirstObjectByType<Modal>().GetComponentsInChildren<Button>().First(b => Texts(b)[0] == text);

    /// <summary>
    /// Fakes a Photon room by setting the player list directly. Blank nick names are kept so tests
    /// can see them counted but not named.
    /// </summary>
    private static void InRoom(params string[] names)
    {
        PhotonNetwork.InRoom = true;
        PhotonNetwork.PlayerList = names.Select(n => new Player { NickName = n }).ToArray();
    }

    [Fact]
    public void P1_LoadPatchesQuicksaveAndContinueSetup()
    {
        // BootLog holds the output captured at start-up, so this checks that the plugin loaded
        // without being disabled.
        Assert.Contains("SaveSlots 1.0.0 loaded.", BootLog);
        Assert.DoesNotContain("Enabled = false", BootLog);
        // Harmony lists owners by Harmony instance id, so finding the plugin's Guid on both
        // methods shows both patches were applied.
        Assert.Contains(SaveSlots.Plugin.Guid, Harmony.GetPatchInfo(SaveNow).Owners);
        Assert.Contains(SaveSlots.Plugin.Guid, Harmony.GetPatchInfo(SetUp).Owners);
    }

    [Fact]
    public void P1_DisabledInConfigPatchesNothing()
    {
        // The plugin's config file. The finally block writes Enabled = true back so later tests
        // boot with the plugin active.
        var cfg = Path.Combine(Paths.ConfigPath, "quadero.peak.saveslots.cfg");
        // The number of postfixes on SaveNow plus prefixes on SetUpContinueButton. Starting again
        // with Enabled = false must leave it unchanged.
        int Patches() => Harmony.GetPatchInfo(SaveNow).Postfixes.Count + Harmony.GetPatchInfo(SetUp).Prefixes.Count;
        int before = Patches();
        try
        {
            File.WriteAllText(cfg, "[General]\nEnabled = false\n");
            PeakWorld.Start();
            Assert.Contains("SaveSlots 1.0.0 loaded. Enabled = false; nothing is patched.", TestHost.Log);
            Assert.Equal(before, Patches());
        }
        finally { File.WriteAllText(cfg, "[General]\nEnabled = true\n"); }
    }

    [Fact]
    public void P2_QuickSaveCopiedIntoItsSlotWithPlayers()
    {
        // Three room players, one with a blank name. The metadata records count 3 but names only
        // the two non-blank players.
        InRoom("Ann", "Bo", " ");
        // Taken before saving so the stored time can be range-checked. RoundtripKind keeps the
        // parsed value's UTC kind for the comparison.
        var before = DateTime.UtcNow;
        Save(A, 3);
        // The slot is a byte-for-byte copy of the game's quicksave.
        Assert.Equal(File.ReadAllBytes(QuickSave), File.ReadAllBytes(SlotStore.PathFor(A)));
        var meta = SlotStore.ReadMeta(A);
        Assert.Equal(new[] { "Ann", "Bo" }, meta.names);
        Assert.Equal(3, meta.count);
        Assert.InRange(DateTime.Parse(meta.savedAtUtc, null, DateTimeStyles.RoundtripKind), before, DateTime.UtcNow);

        // Out of a room, the metadata falls back to a single name with count 1. Saving the same
        // run again replaces slot A's copy with the new quicksave.
        PhotonNetwork.InRoom = false;
        Save(A, 4);
        Assert.Equal(File.ReadAllBytes(QuickSave), File.ReadAllBytes(SlotStore.PathFor(A)));
        Assert.Equal(("Me", 1), (string.Join(", ", SlotStore.ReadMeta(A).names), SlotStore.ReadMeta(A).count));
    }

    [Fact]
    public void P3_ContinueSignShownWithSlotsOpensTheList()
    {
        Save(A);
        OpenMenu();
        Assert.True(Continue.gameObject.activeSelf);
        // With the sign shown, up from play and down from quit both reach it, so it joins the
        // navigation loop between them.
        Assert.Same(Continue, Sign("m_playButton").navigation.selectOnUp);
        Assert.Same(Continue, Sign("m_quitButton").navigation.selectOnDown);
        Click(Continue);
        Assert.True(List);
    }

    [Fact]
    public void P4_SavedRunsListNewestFirst()
    {
        // Run A is saved on day 3 with three room players, then run B on day 5 outside the room. B
        // is newer, so it must list first.
        InRoom("Ann", "Bo", "");
        Save(A, 3);
        PhotonNetwork.InRoom = false;
        Save(B, 5);
        OpenList();
        // Each row is an array of buttons: index 0 is the board that loads the run, index 1 is its
        // Delete button.
        var rows = Rows();
        Assert.Equal(2, rows.Length);
        Assert.Equal("SAVED RUNS", Texts(List)[0]);
        Assert.Equal("Me", Texts(rows[0][0])[0]);
        // Only the fixed start of the detail line is checked, because its tail varies.
        Assert.StartsWith("Alpine · Ascent 2 · Day 5 · 01:05 · Online · ", Texts(rows[0][0])[1]);
        // Two names plus one unnamed player read as "Ann, Bo +1". Players counted beyond the
        // listed names are shown as +N.
        Assert.Equal("Ann, Bo +1", Texts(rows[1][0])[0]);
        Assert.Equal("Delete", Texts(rows[1][1])[0]);
        Assert.True(rows[1][0].interactable);
    }

    [Fact]
    public void P5_ContinueLoadsTheChosenRun()
    {
        Save(A, 1);
        Save(B, 2);
        // Read before the list opens, so the restored quicksave can be compared with slot A's
        // bytes.
        var slotA = File.ReadAllBytes(SlotStore.PathFor(A));
        OpenList();
        // Newest first puts B at row 0, so row 1 is run A. Clicking it copies A over the
        // quicksave, sets the loaded run, logs, moves to the Airport scene and closes the list.
        Click(Rows()[1][0]);
        Assert.Equal(slotA, File.ReadAllBytes(QuickSave));
        Assert.Equal(A, Quicksave.loadedRun.runId);
        Assert.Contains("Continuing run " + A + ".", TestHost.Log);
        Assert.Equal("Airport", SceneManager.GetActiveScene().name);
        Assert.False(List);
    }

    [Fact]
    public void P6_DeleteAsksAboveTheListThenRemovesTheSlot()
    {
        Save(A);
        OpenList();
        Click(Rows()[0][1]);
        var modal = UnityEngine.Object.FindFirstObjectByType<Modal>();
        Assert.Contains("Delete saved run?", Texts(modal));
        // The confirmation must draw above the list's canvas, or it would be hidden behind it.
        Assert.True(modal.GetComponent<Canvas>().sortingOrder > List.GetComponent<Canvas>().sortingOrder);
        Click(ModalButton("Cancel"));
        Assert.True(File.Exists(SlotStore.PathFor(A)));
        // Once cancelled, the modal's canvas order is back at 100, so the raised order does not
        // outlast this dialog.
        Assert.Equal(100, modal.GetComponent<Canvas>().sortingOrder);

        Click(Rows()[0][1]);
        // Confirming removes both the slot file and its metadata file.
        Click(ModalButton("Delete"));
        Assert.False(File.Exists(SlotStore.PathFor(A)) || File.Exists(SlotStore.MetaPathFor(A)));
        var rows = Rows();
        // With no slots left, the list shows one disabled row carrying a message rather than no
        // rows.
        Assert.Equal("No saved runs were found.", Texts(Assert.Single(rows)[0])[0]);
        Assert.False(rows[0][0].interactable);
        OpenMenu();
        Assert.False(Continue.gameObject.activeSelf);

        // SlotStore.Delete removes only the slot's own files; the game's quicksave stays.
        Save(A);
        Save(B);
        SlotStore.Delete(A);
        Assert.True(File.Exists(QuickSave));
    }

    [Fact]
    public void P7_CloseBoardClosesAndOpeningBuildsAnew()
    {
        Save(A);
        OpenList();
        var first = List;
        Click(ListButton("Close"));
        // Unity destroys objects at the end of a frame. Only after Host.Frame does the closed list
        // compare as false, and the next click builds a new list.
        Host.Frame();
        Assert.False(List);
        Click(Continue);
        Assert.NotSame(first, List);
        Assert.Single(Rows());
    }

    [Fact]
    public void RunId_InvalidOrEmptyLeftAloneAnyGuidFormOneFile()
    {
        // A string that is not a GUID and Guid.Empty are both refused. No slot file is written,
        // the quicksave is left in place, and each refusal logs once.
        Save("not-a-run");
        Save(Guid.Empty.ToString());
        Assert.True(File.Exists(QuickSave));
        Assert.Empty(Directory.GetFiles(SlotStore.Folder));
        Assert.Equal(2, Regex.Matches(TestHost.Log, "has no valid run ID").Count);

        var g = Guid.NewGuid();
        // The braced upper-case form and the digits-only form of one GUID map to the same pair of
        // files, named by its default lower-case dashed form. The later save with day 2 replaces
        // the first.
        Save(g.ToString("B").ToUpperInvariant());
        Save(g.ToString("N"), 2);
        Assert.Equal(new[] { g + ".json", g + ".peak" }, Directory.GetFiles(SlotStore.Folder).Select(Path.GetFileName).OrderBy(n => n));
        // Files not named by a valid run ID are skipped by List, so exactly one slot is found.
        File.WriteAllText(Path.Combine(SlotStore.Folder, "notes.peak"), "{}");
        File.WriteAllText(Path.Combine(SlotStore.Folder, Guid.Empty + ".peak"), "{}");
        Assert.Equal(2, Assert.Single(SlotStore.List()).day);
        // A run ID that is a relative path is rejected by PathFor instead of forming a path
        // outside the folder.
        Assert.Throws<ArgumentException>(() => SlotStore.PathFor("../quicksave"));
    }

    [Fact]
    public void Listing_AddsSlotForQuickSaveOnceNeverReplacesOne()
    {
        Save(A, 1);
        // The quicksave now claims day 2, but run A already has a slot. Listing keeps the slot's
        // day 1 and logs no warning.
        File.WriteAllText(QuickSave, File.ReadAllText(QuickSave).Replace("\"day\":1", "\"day\":2"));
        Assert.Equal(1, Assert.Single(SlotStore.List()).day);
        Assert.DoesNotContain("Warning", TestHost.Log);

        // With every slot file gone, listing copies the quicksave in unchanged as a new slot
        // without metadata.
        foreach (var file in Directory.GetFiles(SlotStore.Folder)) File.Delete(file);
        Assert.Equal(2, Assert.Single(SlotStore.List()).day);
        Assert.Equal(File.ReadAllBytes(QuickSave), File.ReadAllBytes(SlotStore.PathFor(A)));
        Assert.Null(SlotStore.ReadMeta(A));
        // Listing again finds that slot rather than adding a second one.
        Assert.Single(SlotStore.List());
    }

    // Metadata names the room's players; without it the save's own hashed ids are named through
    // the local user and the immediate friends (in any letter case), the rest counted.
    [Fact]
    public void Players_FromMetadataElseSavePlayersNamedByFriends()
    {
        InRoom("Ann", "");
        // With metadata, the count and names come from the two room players, one of them blank,
        // not from the four ids in the save.
        Save(A, 1, Me, Pal, Blocked, Stranger);
        var slot = Assert.Single(SlotStore.List());
        Assert.Equal((2, "Ann"), (slot.count, string.Join(", ", slot.names)));

        File.Delete(SlotStore.MetaPathFor(A));
        var path = SlotStore.PathFor(A);
        // Upper-casing every 64-digit hex id in the slot shows that matching ids against known
        // users ignores letter case.
        File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), "[0-9a-f]{64}", m => m.Value.ToUpperInvariant()));
        slot = Assert.Single(SlotStore.List());
        // All four ids in the save are counted, but only two of them get names.
        Assert.Equal((4, "Me, Pal"), (slot.count, string.Join(", ", slot.names)));
    }

    [Fact]
    public void UnreadableOrOtherVersionSlot_ListedDisabled()
    {
        Save(A);
        // Slot B is the quicksave with its version lowered and its run ID swapped. It still parses
        // but is from another version.
        File.WriteAllText(SlotStore.PathFor(B), File.ReadAllText(QuickSave).Replace("\"version\":4", "\"version\":3").Replace(A, B));
        var C = Guid.NewGuid().ToString();
        File.WriteAllText(SlotStore.PathFor(C), "{ not a save");
        // Slot A keeps a good save but gets broken metadata, so its row falls back to the save's
        // own players.
        File.WriteAllText(SlotStore.MetaPathFor(A), "{ not metadata");
        OpenList();
        var rows = Rows();
        // Rows are sorted ordinally so list order does not matter. The unparseable slot shows 0
        // players and OLD VERSION, and only the good slot can be loaded.
        Assert.Equal(new[] { "0 players · OLD VERSION", "Me", "Me · OLD VERSION" }, rows.Select(r => Texts(r[0])[0]).OrderBy(t => t, StringComparer.Ordinal));
        Assert.Equal(new[] { false, true, false }, rows.OrderBy(r => Texts(r[0])[0], StringComparer.Ordinal).Select(r => r[0].interactable));
        // Delete stays enabled on every row, so unreadable and old slots can still be removed.
        Assert.All(rows, r => Assert.True(r[1].interactable));
        Assert.Contains("a saved run could not be read: " + C, TestHost.Log);
        Assert.Contains("metadata could not be read for " + A, TestHost.Log);
    }

    [Fact]
    public void FailedLoadOrCopy_LeavesListOpen()
    {
        Save(A);
        OpenList();
        // Captured before the slot is broken, so both clicks below act on the same board.
        var board = Rows()[0][0];
        File.WriteAllText(SlotStore.PathFor(A), "{ not a save");
        Click(board);
        Assert.Contains("could not be loaded: " + A, TestHost.Log);

        File.Delete(SlotStore.PathFor(A));
        Click(board);
        Assert.Contains("could not be copied", TestHost.Log);
        // The first click copied the broken slot over the quicksave before loading failed. The
        // failed copy on the second click then left that content unchanged.
        Assert.Equal("{ not a save", File.ReadAllText(QuickSave));
        Host.Frame();
        // After a frame the list is still open and the scene is still the main menu, so a failure
        // never leaves the menu.
        Assert.True(List);
        Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void Navigation_HiddenSignLinksPlayAndQuitAndLosesItsHandler()
    {
        // Calls the page's own SetUpContinueButton again, which the plugin hooks, so the sign is
        // re-evaluated against the current files.
        void SetUpAgain() => Traverse.Create(Page).Method("SetUpContinueButton").GetValue();
        Button play = Sign("m_playButton"), quit = Sign("m_quitButton");
        // With nothing saved, the sign is hidden and play and quit link straight to each other.
        Assert.False(Continue.gameObject.activeSelf);
        Assert.Same(quit, play.navigation.selectOnUp);
        Assert.Same(play, quit.navigation.selectOnDown);

        Save(A);
        SetUpAgain();
        Assert.True(Continue.gameObject.activeSelf);
        foreach (var file in Directory.GetFiles(SlotStore.Folder)) File.Delete(file);
        // The quicksave is deleted too, because listing could otherwise adopt it as a slot and
        // keep the sign shown.
        File.Delete(QuickSave);
        SetUpAgain();
        Assert.False(Continue.gameObject.activeSelf);
        Assert.Same(quit, play.navigation.selectOnUp);
        // A hidden sign loses its click handler, so clicking it opens no list.
        Click(Continue);
        Assert.False(List);
    }
}
