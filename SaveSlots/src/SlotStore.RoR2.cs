/*
 * Builds the slot summaries the menu shows and stores each slot as one binary file. A file holds a
 * header, an optional checkpoint and the ProperSave save bytes. A summary comes from the running
 * game (FromCurrentRun) or from a ProperSave header alone (FromHeader). SlotStore.Write lays the
 * file out and SlotStore.Read parses the same layout in order. Read can stop before the save bytes
 * when only the menu needs the header. MostRecent, FirstEmpty and Exists all go through the same
 * per-slot path and the slot count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RoR2;
using UnityEngine;

namespace SaveSlots
{
    // What the menu reads and what gets written when a save lands in a slot: the same
    // information ProperSave's menu page shows (where and when it was saved) plus the
    // checkpoint made with it (where in the run it comes back to).
    internal partial class SlotInfo
    {
        public int slot;
        public bool exists;
        public string error;
        public DateTime savedUtc;
        public string scene = string.Empty;
        public string sceneLabel = string.Empty;
        public int stage;
        public int time;
        public string difficulty = string.Empty;
        public string mode = string.Empty;
        public string kindLabel = string.Empty;
        public string contentHash = string.Empty;
        public List<string> players = new List<string>();
        public string hostBody = string.Empty;
        public string hostSurvivor = string.Empty;
        public Checkpoint checkpoint;
        public byte[] blob;

        public static SlotInfo FromCurrentRun(int slot, ProperSave.SaveFileHeader header, Checkpoint cp)
        {
            var info = new SlotInfo();
            info.slot = slot;
            info.exists = true;
            info.savedUtc = DateTime.UtcNow;
            info.scene = header.SceneName ?? string.Empty;
            // The header counts cleared stages, so a run with none cleared shows stage 1.
            info.stage = header.StageClearCount + 1;
            info.time = header.Time;
            info.contentHash = header.ContentHash ?? string.Empty;
            info.checkpoint = cp;
            info.kindLabel = cp == null ? "Stage start" : cp.Label();
            info.mode = SaveSlotsPlugin.ModeName(header.GameMode);
            // A failed catalog or language lookup is swallowed. Whatever label was not yet
            // assigned stays empty.
            try
            {
                SceneDef def = SceneCatalog.GetSceneDefFromSceneName(info.scene);
                info.sceneLabel = def ? Language.GetString(def.nameToken) : info.scene;
                DifficultyDef diff = DifficultyCatalog.GetDifficultyDef(header.Difficulty);
                info.difficulty = diff == null ? string.Empty : Language.GetString(diff.nameToken);
            }
            catch { }
            foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
            {
                if (!pcmc || !pcmc.master)
                    continue;
                string user = pcmc.networkUser ? pcmc.networkUser.userName : "Player";
                string survivor = string.Empty;
                try
                {
                    SurvivorDef def = SurvivorCatalog.FindSurvivorDefFromBody(pcmc.master.bodyPrefab);
                    survivor = def == null ? string.Empty : Language.GetString(def.displayNameToken);
                }
                catch { }
                info.players.Add(string.IsNullOrEmpty(survivor) ? user : user + " (" + survivor + ")");
                // The host is the one whose character a loadout slot is tried against —
                // preferably actually the host, otherwise the only one, otherwise first.
                bool isHost = pcmc.networkUser && pcmc.networkUser.isLocalPlayer;
                // Trace: the local player always sets the host fields. Otherwise only the first
                // player added (Count == 1) sets them while hostBody is empty, and a local player
                // found later overwrites them.
                if (isHost || string.IsNullOrEmpty(info.hostBody))
                {
                    if (isHost || info.players.Count == 1)
                    {
                        info.hostBody = pcmc.master.bodyPrefab ? pcmc.master.bodyPrefab.name : string.Empty;
                        info.hostSurvivor = survivor;
                    }
                }
            }
            return info;
        }

        public static SlotInfo FromHeader(int slot, ProperSave.SaveFileHeader header, DateTime savedUtc)
        {
            var info = new SlotInfo();
            info.slot = slot;
            info.exists = true;
            info.savedUtc = savedUtc;
            info.scene = header.SceneName ?? string.Empty;
            info.stage = header.StageClearCount + 1;
            info.time = header.Time;
            info.contentHash = header.ContentHash ?? string.Empty;
            info.checkpoint = null;
            info.kindLabel = "ProperSave save";
            info.mode = SaveSlotsPlugin.ModeName(header.GameMode);
            try
            {
                SceneDef def = SceneCatalog.GetSceneDefFromSceneName(info.scene);
                info.sceneLabel = def ? Language.GetString(def.nameToken) : info.scene;
                DifficultyDef diff = DifficultyCatalog.GetDifficultyDef(header.Difficulty);
                info.difficulty = diff == null ? string.Empty : Language.GetString(diff.nameToken);
            }
            catch { }
            // A header with no user array gives no players, and the host fields stay empty.
            var users = header.Users ?? new ProperSave.Data.HeaderUserData[0];
            for (int i = 0; i < users.Length; i++)
            {
                var user = users[i];
                string survivor = string.Empty;
                string body = string.Empty;
                try
                {
                    if (user != null && user.Body != BodyIndex.None)
                    {
                        body = BodyCatalog.GetBodyName(user.Body) ?? string.Empty;
                        SurvivorDef def = SurvivorCatalog.GetSurvivorDef(
                            SurvivorCatalog.GetSurvivorIndexFromBodyIndex(user.Body));
                        survivor = def == null ? string.Empty : Language.GetString(def.displayNameToken);
                    }
                }
                catch { }
                // The header carries no user names, so players are numbered from 1 in header
                // order. The first user is taken as host.
                string name = "Player " + (i + 1);
                info.players.Add(string.IsNullOrEmpty(survivor) ? name : name + " (" + survivor + ")");
                if (i == 0)
                {
                    info.hostBody = body;
                    info.hostSurvivor = survivor;
                }
            }
            return info;
        }

        public static string Clock(int seconds)
        {
            // Negative input shows as "00:00". For example, 125 gives "02:05" and 3725 gives
            // "1:02:05", with hours left unpadded.
            seconds = Mathf.Max(0, seconds);
            if (seconds >= 3600)
                return (seconds / 3600) + ":" + (seconds / 60 % 60).ToString("00") + ":"
                    + (seconds % 60).ToString("00");
            return (seconds / 60).ToString("00") + ":" + (seconds % 60).ToString("00");
        }

        public string OneLine()
        {
            return sceneLabel + ", stage " + stage + ", " + Clock(time) + ", " + difficulty + ", "
                + kindLabel + ", " + string.Join(", ", players.ToArray()) + ", saved " + savedUtc.ToLocalTime().ToString("g");
        }
    }

    // One file per slot in the plugin's folder: a header the menu reads, the checkpoint,
    // then the ProperSave save itself.
    internal static partial class SlotStore
    {
        /// <summary>
        /// The first string in every slot file. Read rejects any file whose first string differs.
        /// </summary>
        private const string Magic = "SAVESLOT";
        /// <summary>
        /// Read accepts any file version up to this one and refuses newer ones. Older versions are
        /// parsed with the fields they lack left at their defaults.
        /// </summary>
        private const int FormatVersion = 3;

        public static string PathFor(int slot)
        {
            // Slot numbers start at 0 but file names start at 1, so slot 0 becomes "slot01.sav".
            return Path.Combine(SaveSlotsPlugin.Folder, "slot" + (slot + 1).ToString("00") + ".sav");
        }

        public static bool Exists(int slot)
        {
            // Out-of-range slots and file-system errors both report false.
            try { return slot >= 0 && slot < SaveSlotsPlugin.SlotCount && File.Exists(PathFor(slot)); } catch { return false; }
        }

        public static int FirstEmpty(int except = -1)
        {
            // Returns the lowest-numbered free slot other than except, or -1 when every other slot
            // is taken.
            for (int i = 0; i < SaveSlotsPlugin.SlotCount; i++)
                if (i != except && !Exists(i))
                    return i;
            return -1;
        }

        public static int MostRecent()
        {
            int best = -1;
            DateTime bestTime = DateTime.MinValue;
            for (int i = 0; i < SaveSlotsPlugin.SlotCount; i++)
            {
                // Reads only the headers, without the save bytes. Unreadable slots come back with
                // exists false and are skipped.
                SlotInfo info = Read(i, false);
                if (info != null && info.exists && info.savedUtc > bestTime)
                {
                    bestTime = info.savedUtc;
                    best = i;
                }
            }
            return best;
        }

        public static void Write(int slot, SlotInfo info, Checkpoint cp, byte[] blob)
        {
            Directory.CreateDirectory(SaveSlotsPlugin.Folder);
            string path = PathFor(slot);
            // Write beside, then swap: a crash while writing would otherwise leave a
            // half-written slot file.
            string tmp = path + ".tmp";
            using (var fs = File.Create(tmp))
            using (var w = new BinaryWriter(fs, Encoding.UTF8))
            {
                w.Write(Magic);
                w.Write(FormatVersion);
                // Stored as UTC ticks, which Read turns back into a DateTime with
                // DateTimeKind.Utc.
                w.Write(info.savedUtc.Ticks);
                w.Write(info.scene ?? string.Empty);
                w.Write(info.sceneLabel ?? string.Empty);
                w.Write(info.stage);
                w.Write(info.time);
                w.Write(info.difficulty ?? string.Empty);
                w.Write(info.mode ?? string.Empty);
                w.Write(info.kindLabel ?? string.Empty);
                w.Write(info.contentHash ?? string.Empty);
                w.Write(info.players.Count);
                foreach (string p in info.players)
                    w.Write(p ?? string.Empty);
                w.Write(info.hostBody ?? string.Empty);
                w.Write(info.hostSurvivor ?? string.Empty);
                // A flag byte comes before the checkpoint so Read knows whether one follows.
                w.Write(cp != null);
                if (cp != null)
                    cp.Write(w);
                // The length prefix lets Read load exactly the save bytes.
                w.Write(blob.Length);
                w.Write(blob);
            }
            // The old file is deleted first because File.Move won't overwrite an existing target.
            if (File.Exists(path))
                File.Delete(path);
            File.Move(tmp, path);
        }

        // The blob is only needed when loading; the menu reads only the front.
        public static SlotInfo Read(int slot, bool withBlob)
        {
            var info = new SlotInfo();
            info.slot = slot;
            if (!Exists(slot))
                return info;
            try
            {
                using (var fs = File.OpenRead(PathFor(slot)))
                using (var r = new BinaryReader(fs, Encoding.UTF8))
                {
                    // Early returns leave exists false and give the reason in error.
                    if (r.ReadString() != Magic)
                    {
                        info.error = "not a save slot file";
                        return info;
                    }
                    int version = r.ReadInt32();
                    if (version > FormatVersion)
                    {
                        info.error = "made by a newer version of SaveSlots";
                        return info;
                    }
                    info.savedUtc = new DateTime(r.ReadInt64(), DateTimeKind.Utc);
                    info.scene = r.ReadString();
                    info.sceneLabel = r.ReadString();
                    info.stage = r.ReadInt32();
                    info.time = r.ReadInt32();
                    info.difficulty = r.ReadString();
                    info.mode = r.ReadString();
                    info.kindLabel = r.ReadString();
                    info.contentHash = r.ReadString();
                    int players = r.ReadInt32();
                    for (int i = 0; i < players; i++)
                        info.players.Add(r.ReadString());
                    // Version 3 added the two host fields. Older files rebuild the survivor name
                    // from the first player's text.
                    if (version >= 3)
                    {
                        info.hostBody = r.ReadString();
                        info.hostSurvivor = r.ReadString();
                    }
                    else if (info.players.Count > 0)
                    {
                        // Older files ("Name (Survivor)"): only the survivor half can be
                        // recovered, not the body name.
                        string first = info.players[0];
                        int open = first.LastIndexOf('(');
                        if (open >= 0 && first.EndsWith(")"))
                            info.hostSurvivor = first.Substring(open + 1, first.Length - open - 2);
                    }
                    if (r.ReadBoolean())
                        info.checkpoint = Checkpoint.Read(r, version);
                    if (withBlob)
                    {
                        // Without withBlob the reader stops here and blob stays null.
                        int length = r.ReadInt32();
                        info.blob = r.ReadBytes(length);
                    }
                    // Set only after every read has succeeded. Any exception along the way is
                    // caught below.
                    info.exists = true;
                }
            }
            catch (Exception e)
            {
                // A slot whose file can't be read is empty, not a reason to refuse the scan.
                info.exists = false;
                info.error = e.Message;
                SaveSlotsPlugin.Log.LogWarning("Slot " + (slot + 1) + " couldn't be read: " + e.Message);
            }
            return info;
        }

        public static void Delete(int slot)
        {
            try
            {
                // A missing file or an out-of-range slot does nothing. A delete that fails is
                // logged, not thrown.
                if (Exists(slot))
                    File.Delete(PathFor(slot));
            }
            catch (Exception e)
            {
                SaveSlotsPlugin.Log.LogWarning("Deleting slot " + (slot + 1) + ": " + e.Message);
            }
        }
    }
}
