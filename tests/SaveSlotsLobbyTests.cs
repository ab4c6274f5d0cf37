// R6 to R10: SaveSlots for the RoR2 game in the lobby and after a run: importing ProperSave's save,
// the slot menu, the lobby button, the console commands and the game over button.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ProperSave;
using RoR2;
using RoR2.UI;
using SaveSlots;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests;

/// <summary>
/// A plugin with RespawnButton's GUID and no code. Loading it makes SaveSlots see RespawnButton as
/// installed.
/// </summary>
[BepInPlugin("Gorakh.RespawnButton", "RespawnButton", "1.0.0")]
public class RespawnButtonPlugin : BaseUnityPlugin { }

public class SaveSlotsLobbyTests
{
    /// <summary>
    /// Each test starts in a cleaned lobby.
    /// </summary>
    public SaveSlotsLobbyTests()
    {
        RoR2World.ToLobby();
        Scenes.Plains();
    }

    /// <summary>
    /// The first TextMeshPro text under the component, searching inactive children too.
    /// </summary>
    private static string Text(Component c) => c.GetComponentInChildren<TextMeshProUGUI>(true).text;

    /// <summary>
    /// Menu rows are numbered from 1 while SlotStore indices start at 0. Row 2 shows SlotStore slot
    /// 1, which R7 breaks on disk to get an "Unreadable" row 2.
    /// </summary>
    private static Transform Row(int slot) => Scenes.Find<Transform>("Slot" + slot);

    private static string[] Labels(int slot) => Row(slot).Find("Info").GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text).ToArray();

    /// <summary>
    /// In row order: Load, New Run, Delete.
    /// </summary>
    private static MPButton[] Buttons(int slot) => Row(slot).GetComponentsInChildren<MPButton>();

    // The menu's status line as it reads once frames have passed.
    private static string StatusLine()
    {
        // Frames must pass before the dialog's description shows the menu's status.
        TestHost.Seconds(0.04f);
        return Scenes.Find<SimpleDialogBox>("SimpleDialogBox").descriptionLabel.text;
    }

    private static void Reopen()
    {
        // Closing and waiting before opening again makes the open start fresh, which is when an
        // import is tried.
        SlotMenu.Close();
        TestHost.Seconds(0.04f);
        SlotMenu.Open();
    }

    [Fact]
    public void R6_ImportProperSaveSaveOnceIntoFirstEmptySlot()
    {
        RoR2World.StartRun();
        Scenes.Go("goolake");
        Scenes.WriteProperSave("save_a");
        // ToLobby(false) keeps slot 1 from this run, so the import goes to slot 2, the first empty
        // one.
        RoR2World.ToLobby(false);

        SlotMenu.Open();
        Assert.Equal("Imported your ProperSave save into slot 2.", StatusLine());
        var info = SlotStore.Read(1, true);
        // The imported slot records the stage, a ProperSave kind label, the player and the host
        // body, and has no checkpoint.
        Assert.Equal(("goolake", 2, "ProperSave save", "Player 1 (Commando)", "CommandoBody"), (info.scene, info.stage, info.kindLabel, info.players.Single(), info.hostBody));
        Assert.Null(info.checkpoint);
        // Each import appends one line starting with the save's name and a bar to the imported
        // list. The ProperSave file itself is left in place.
        Assert.StartsWith("save_a|", File.ReadAllLines(Path.Combine(SaveSlotsPlugin.Folder, "propersave_imported.txt")).Single());
        Assert.True(File.Exists(Scenes.ProperSaveFile("save_a")));
        Assert.True(SaveSlotsPlugin.LoadSlot(1));
    }

    // The same save is not imported twice, a newer one is, never into the slot chosen for the next
    // new run; full slots say so and import nothing; a solo save of this profile is taken when none
    // was made by exactly this lobby.
    [Fact]
    public void Import_NewerSaveAgainFullSlotsAndSoloSave()
    {
        RoR2World.StartRun();
        Scenes.WriteProperSave("save_b", "someone else");
        RoR2World.ToLobby(false);
        SlotMenu.Open();
        Assert.Equal("Imported your ProperSave save into slot 2.", StatusLine());
        Reopen();
        // Reopening with the same save imports nothing and leaves no status.
        Assert.Null(SlotMenu.status);

        File.SetLastWriteTime(Scenes.ProperSaveFile("save_b"), DateTime.Now.AddHours(1));
        // Index 2 is menu slot 3, reserved for the next new run. The newer save skips it and goes
        // to slot 4, the next empty one.
        SaveSlotsPlugin.nextNewRunSlot = 2;
        Reopen();
        Assert.Equal("Imported your ProperSave save into slot 4.", SlotMenu.status);

        File.SetLastWriteTime(Scenes.ProperSaveFile("save_b"), DateTime.Now.AddHours(2));
        // Filling indices 4 and 5 leaves only the reserved index 2 empty, which counts as full.
        for (int i = 4; i < 6; i++) File.Copy(SlotStore.PathFor(0), SlotStore.PathFor(i));
        Reopen();
        Assert.StartsWith("Your ProperSave save can't be imported: every slot is full.", StatusLine());
        // Two lines, one per successful import; the refused import adds none.
        Assert.Equal(2, File.ReadAllLines(Path.Combine(SaveSlotsPlugin.Folder, "propersave_imported.txt")).Length);
    }

    [Fact]
    public void R7_SlotMenuRowsAndButtons()
    {
        RoR2World.StartRun();
        RoR2World.ToLobby(false);
        File.WriteAllText(SlotStore.PathFor(1), "broken");
        SlotMenu.Open();
        TestHost.Seconds(0.04f);
        Assert.Equal("Save Slots", Scenes.Find<SimpleDialogBox>("SimpleDialogBox").headerLabel.text);

        Assert.Contains("Stage 1", Labels(1)[0]);
        Assert.Contains("Titanic Plains", Labels(1)[0]);
        // The survivor and the player count are separated by a grey dot in a color tag.
        Assert.Equal("Commando  <color=#8f949c>·</color>  1 player", Labels(1)[1]);
        Assert.Contains("Stage start", Labels(1)[2]);
        Assert.Contains("Rainstorm", Labels(1)[2]);
        Assert.DoesNotContain("mod list changed", Labels(1)[2]);
        Assert.Equal("texCommandoIcon", Row(1).Find("Portrait").GetComponent<UnityEngine.UI.RawImage>().texture.name);
        Assert.Contains("Unreadable", Labels(2)[0]);
        Assert.Contains("Empty", Labels(3)[0]);
        Assert.Equal(new[] { true, true, true }, Buttons(1).Select(b => b.interactable));
        // An empty slot can be chosen for the next run but can't be loaded or deleted.
        Assert.Equal(new[] { false, true, false }, Buttons(3).Select(b => b.interactable));

        Buttons(1)[0].onClick.Invoke();
        TestHost.Seconds(0.2f);
        Assert.False(SlotMenu.IsOpen);
        // Loading slot 1 closes the menu and starts its run on the saved stage.
        Assert.Equal("golemplains", Stage.instance.sceneDef.cachedName);
    }

    // New Run and Delete take two clicks on an occupied slot; Close and a scene change close it;
    // a changed mod list is marked.
    [Fact]
    public void SlotMenu_TwoClickButtonsClosingAndModListMark()
    {
        RoR2World.StartRun();
        RoR2World.ToLobby(false);
        var info = SlotStore.Read(0, true);
        info.contentHash = "another mod list";
        // Rewriting slot 0 with another content hash makes its row report a changed mod list.
        SlotStore.Write(0, info, null, info.blob);
        SlotMenu.Open();
        Assert.Contains("mod list changed", Labels(1)[2]);

        var newRun = Buttons(1)[1];
        newRun.onClick.Invoke();
        // The first click on an occupied slot only asks; the choice stays unset at -1.
        Assert.Equal(("Overwrite it?", -1), (Text(newRun), SaveSlotsPlugin.nextNewRunSlot));
        newRun.onClick.Invoke();
        Assert.Equal(("Next new run", 0), (Text(newRun), SaveSlotsPlugin.nextNewRunSlot));
        // An empty slot takes the next new run in one click; row 4 is index 3.
        Buttons(4)[1].onClick.Invoke();
        Assert.Equal(3, SaveSlotsPlugin.nextNewRunSlot);

        var delete = Buttons(1)[2];
        delete.onClick.Invoke();
        Assert.Equal("Confirm", Text(delete));
        Assert.True(SlotStore.Exists(0));
        // A click on another button in the row cancels the pending delete and restores its label.
        Buttons(1)[1].onClick.Invoke();
        Assert.Equal("Delete", Text(delete));
        delete.onClick.Invoke();
        delete.onClick.Invoke();
        Assert.False(SlotStore.Exists(0));
        Assert.Contains("Empty", Labels(1)[0]);

        Scenes.Find<SimpleDialogBox>("SimpleDialogBox").GetComponentsInChildren<MPButton>().Single(b => Text(b) == "Close").onClick.Invoke();
        TestHost.Seconds(0.04f);
        Assert.False(SlotMenu.IsOpen);
        SlotMenu.Open();
        // A scene change closes the menu as well as Close does.
        SceneManager.LoadScene("lobby");
        TestHost.Seconds(0.04f);
        Assert.False(SlotMenu.IsOpen);
    }

    [Fact]
    public void SlotMenu_NonHostHasEveryButtonDisabled()
    {
        RoR2World.StartRun();
        RoR2World.ToLobby(false);
        // A lobby that is joined but not owned makes the local player a non-host. The finally
        // block clears it for other tests.
        PlatformSystems.lobbyManager = new LobbyManager { isInLobby = true, ownsLobby = false };
        try
        {
            SlotMenu.Open();
            Assert.Equal("Only the host can load or choose save slots.", StatusLine());
            // All three buttons of all six rows are disabled.
            Assert.All(Enumerable.Range(1, 6).SelectMany(Buttons), b => Assert.False(b.interactable));
        }
        finally { PlatformSystems.lobbyManager = null; }
    }

    [Fact]
    public void R8_LobbyButtonOpensTheSlotMenu()
    {
        TestHost.Seconds(0.04f);
        // The ProperSave lobby button is taken over and relabelled to open the slot menu.
        var button = Scenes.Find<HGButton>("ProperSaveContinue");
        Assert.Equal("Save Slots", Text(button));
        Assert.True(button.interactable);
        Assert.Equal("Load a save slot, or pick the slot the next new run saves into.", button.hoverToken);
        // After a clean lobby the next-run choice is unset, so the tooltip names the first empty
        // slot.
        Assert.Equal("Next new run saves into: slot 1 (first empty).", button.GetComponent<TooltipProvider>().overrideBodyText);

        button.onClick.Invoke();
        Assert.True(SlotMenu.IsOpen);

        PlatformSystems.lobbyManager = new LobbyManager { isInLobby = true, ownsLobby = false };
        try
        {
            TestHost.Seconds(0.04f);
            // Frames must pass before the button notices the loss of host and disables itself.
            Assert.False(button.interactable);
            Assert.Equal("Only the host can load or choose save slots.", button.GetComponent<TooltipProvider>().overrideBodyText);
        }
        finally { PlatformSystems.lobbyManager = null; }
    }

    [Fact]
    public void R9_ConsoleCommands()
    {
        // Submits a console line with no sender, as typed locally.
        void Cmd(string line) => RoR2.Console.instance.SubmitCmd(null, line);
        RoR2World.StartRun();
        RoR2World.ToLobby(false);
        TestHost.ClearLog();
        Cmd("saveslots_list");
        var lines = TestHost.Log.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // One output line per slot, six in all.
        Assert.Equal(6, lines.Length);
        Assert.StartsWith("Slot 1: Titanic Plains, stage 1, 00:00, Rainstorm, Stage start, Ann (Commando), saved ", lines[0]);
        Assert.Equal("Slot 6: empty", lines[5].Trim());

        Cmd("saveslots_newrun 2");
        // Console slot numbers are 1-based, so "2" selects index 1.
        Assert.Equal(1, SaveSlotsPlugin.nextNewRunSlot);
        Cmd("saveslots_newrun x");
        Cmd("saveslots_newrun 7");
        Cmd("saveslots_delete 0");
        // "x", "7" and "0" lie outside the slots 1 to 6, so none changes the choice or deletes
        // slot 1.
        Assert.Equal(1, SaveSlotsPlugin.nextNewRunSlot);
        Assert.True(SlotStore.Exists(0));
        TestHost.ClearLog();
        Cmd("saveslots_load 3");
        Assert.Contains("Slot 3 is empty.", TestHost.Log);
        Cmd("saveslots_menu");
        Assert.True(SlotMenu.IsOpen);
        Cmd("saveslots_load 1");
        Assert.True(Run.instance);
        // Returning with slots kept lets the delete below remove the slot the load used.
        RoR2World.ToLobby(false);
        Cmd("saveslots_delete 1");
        Assert.False(SlotStore.Exists(0));
    }

    /// <summary>
    /// The added button sits beside the panel's continue button; Find returns null when it was
    /// never added.
    /// </summary>
    private static Transform LoadButton(GameEndReportPanelController panel) => panel.continueButton.transform.parent.Find("SaveSlotsLoadButton");

    [Fact]
    public void R10_GameOverLoadButtonLoadsTheSlotFromTheLobby()
    {
        RoR2World.StartRun();
        Scenes.Go("goolake");
        Run.instance.BeginGameOver(RoR2Content.GameEndings.StandardLoss);
        var load = LoadButton(Scenes.Find<GameEndReportPanelController>("GameEndReportPanel"));
        Assert.Equal("Load slot 1", Text(load));
        // The button's glyph object is hidden.
        Assert.False(load.Find("GenericGlyph").gameObject.activeSelf);

        TestHost.ClearLog();
        load.GetComponent<HGButton>().onClick.Invoke();
        TestHost.Seconds(0.04f);
        Assert.Equal("lobby", SceneManager.GetActiveScene().name);
        // The click first returns to the lobby; a further second loads the saved run's stage.
        TestHost.Seconds(1f);
        Assert.Equal("goolake", Stage.instance.sceneDef.cachedName);
        Assert.Contains("Loaded slot 1: Stage start.", TestHost.Log);
        Scenes.Go("moon2");
        // After the load, moving on to another stage still saves into slot 1.
        Assert.Equal(new[] { "Ann (Commando)" }, SlotStore.Read(0, false).players);
    }

    // The button is hidden again after a win, and not added at all with RespawnButton installed.
    [Fact]
    public void GameOver_ButtonHiddenOnWinAndAbsentWithRespawnButton()
    {
        RoR2World.StartRun();
        Run.instance.BeginGameOver(RoR2Content.GameEndings.StandardLoss);
        var panel = Scenes.Find<GameEndReportPanelController>("GameEndReportPanel");
        // Showing a report with the main ending hides the button that the loss had shown.
        panel.SetDisplayData(new GameEndReportPanelController.DisplayData { runReport = new RunReport { gameEnding = RoR2Content.GameEndings.MainEnding } });
        Assert.False(LoadButton(panel).gameObject.activeSelf);

        // KeepPluginInfos restores the plugin list when disposed, so the extra plugin does not
        // reach other tests.
        using (TestHost.KeepPluginInfos())
        {
            Chainloader.Start(typeof(RespawnButtonPlugin));
            RoR2World.ToLobby(false);
            RoR2World.StartRun();
            Run.instance.BeginGameOver(RoR2Content.GameEndings.StandardLoss);
            Assert.Null(LoadButton(Scenes.Find<GameEndReportPanelController>("GameEndReportPanel")));
        }
    }
}
