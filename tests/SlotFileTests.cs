// R11: the slot files of SaveSlots for the RoR2 game.
using System;
using System.IO;
using System.Collections.Generic;
using SaveSlots;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>
/// Writes and reads SaveSlots slot files directly through SlotStore, covering the round trip of
/// summary, checkpoint and blob, older and newer file versions, foreign files, and the slot search
/// helpers. Info builds a summary whose fields differ from their defaults so each can be compared
/// after a read. Older-version and non-slot files are written by hand with BinaryWriter in the
/// field order SlotStore reads.
/// </summary>
public class SlotFileTests
{
    public SlotFileTests() => RoR2World.ToLobby();

    private static SlotInfo Info(int slot, DateTime saved) => new()
    {
        slot = slot, exists = true, savedUtc = saved, scene = "golemplains", sceneLabel = "Titanic Plains", stage = 2, time = 754,
        difficulty = "Rainstorm", mode = "Classic", kindLabel = "Teleporter", contentHash = "abc",
        players = new List<string> { "Ann (Commando)" }, hostBody = "CommandoBody", hostSurvivor = "Commando",
    };

    [Fact]
    public void R11_WriteAndReadRoundTrip()
    {
        // shopPortal is left unset, so the read must keep it false between two true portal flags.
        var cp = new Checkpoint { kind = CpKind.Teleporter, scene = "golemplains", anchor = new Vector3(1, 2, 3), shrineStacks = 2, goldPortal = true, hiddenPortal = true, nextScene = "goolake" };
        cp.players.Add(new("1|x|0", new Vector3(4, 5, 6)));
        cp.accessNodes.Add(7);
        // The blob holds the raw save bytes and is passed separately from the summary and
        // checkpoint.
        SlotStore.Write(2, Info(2, new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc)), cp, new byte[] { 9, 8, 7 });

        var read = SlotStore.Read(2, true);
        Assert.True(read.exists);
        Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), read.savedUtc);
        Assert.Equal(("Titanic Plains", 2, 754, "Commando", "CommandoBody"), (read.sceneLabel, read.stage, read.time, read.hostSurvivor, read.hostBody));
        Assert.Equal(new byte[] { 9, 8, 7 }, read.blob);
        Assert.Equal((CpKind.Teleporter, 2, true, false, true, "goolake"), (read.checkpoint.kind, read.checkpoint.shrineStacks, read.checkpoint.goldPortal, read.checkpoint.shopPortal, read.checkpoint.hiddenPortal, read.checkpoint.nextScene));
        Assert.Equal(new Vector3(4, 5, 6), read.checkpoint.players[0].Value);
        Assert.Equal(new[] { 7 }, read.checkpoint.accessNodes);
        // Reading with false skips the blob.
        Assert.Null(SlotStore.Read(2, false).blob);
        // File names count from one with two digits, so index 2 becomes slot03.sav.
        Assert.Equal("slot03.sav", Path.GetFileName(SlotStore.PathFor(2)));
    }

    // A version 1 file: no host fields (the survivor comes from the first player) and no
    // checkpoint tail.
    [Fact]
    public void R11_OlderVersionReadsItsGatedFields()
    {
        Directory.CreateDirectory(SaveSlotsPlugin.Folder);
        using (var w = new BinaryWriter(File.Create(SlotStore.PathFor(0))))
        {
            // Written in order: magic string, version 1, ticks, scene name and label, two
            // integers, four strings, one player, and a flag saying a checkpoint follows.
            w.Write("SAVESLOT"); w.Write(1); w.Write(DateTime.UtcNow.Ticks);
            foreach (var s in new[] { "golemplains", "Titanic Plains" }) w.Write(s);
            w.Write(1); w.Write(0);
            foreach (var s in new[] { "Rainstorm", "Classic", "Stage start", "" }) w.Write(s);
            w.Write(1); w.Write("Ann (Commando)");
            w.Write(true);
            new Checkpoint { kind = CpKind.Shrine, nextScene = "goolake" }.Write(w);
        }
        var read = SlotStore.Read(0, false);
        Assert.True(read.exists);
        // Without host fields, the survivor is taken from the first player's bracketed name and
        // the body is left empty.
        Assert.Equal(("Commando", ""), (read.hostSurvivor, read.hostBody));
        Assert.Equal(CpKind.Shrine, read.checkpoint.kind);
        // nextScene is not read for version 1, so it comes back empty although the writer stored
        // goolake.
        Assert.Equal("", read.checkpoint.nextScene);
    }

    [Fact]
    public void R11_NewerVersionAndNonSlotFileAreUnreadable()
    {
        Directory.CreateDirectory(SaveSlotsPlugin.Folder);
        // Version 4 is newer than this reader, another magic string is not a slot file, and a
        // single stray byte fails to parse; none of them count as existing.
        using (var w = new BinaryWriter(File.Create(SlotStore.PathFor(0)))) { w.Write("SAVESLOT"); w.Write(4); }
        using (var w = new BinaryWriter(File.Create(SlotStore.PathFor(1)))) w.Write("PROPERSAVE");
        File.WriteAllBytes(SlotStore.PathFor(2), new byte[] { 200 });

        var newer = SlotStore.Read(0, false);
        Assert.False(newer.exists);
        Assert.Equal("made by a newer version of SaveSlots", newer.error);
        Assert.Equal("not a save slot file", SlotStore.Read(1, false).error);
        Assert.False(SlotStore.Read(2, false).exists);
        Assert.NotNull(SlotStore.Read(2, false).error);
        // With no readable slot, MostRecent returns -1.
        Assert.Equal(-1, SlotStore.MostRecent());
    }

    [Fact]
    public void R11_FirstEmptyMostRecentAndDelete()
    {
        var t = new DateTime(2026, 5, 1, 0, 0, 0, DateTimeKind.Utc);
        SlotStore.Write(0, Info(0, t), null, new byte[0]);
        SlotStore.Write(1, Info(1, t.AddHours(1)), null, new byte[0]);
        // Slots 1 and 3 tie on the latest time and MostRecent picks 1, the lower index, while
        // FirstEmpty picks the gap at 2.
        SlotStore.Write(3, Info(3, t.AddHours(1)), null, new byte[0]);
        Assert.Equal(2, SlotStore.FirstEmpty());
        Assert.Equal(1, SlotStore.MostRecent());

        // Deleting slot 1 makes it the first empty one and leaves slot 3 as the most recent.
        SlotStore.Delete(1);
        Assert.False(SlotStore.Exists(1));
        Assert.Equal(1, SlotStore.FirstEmpty());
        Assert.Equal(3, SlotStore.MostRecent());
        // With all six written FirstEmpty returns -1, and index 6 lies past the last slot.
        for (int i = 0; i < 6; i++) SlotStore.Write(i, Info(i, t), null, new byte[0]);
        Assert.Equal(-1, SlotStore.FirstEmpty());
        Assert.False(SlotStore.Exists(6));
    }
}
