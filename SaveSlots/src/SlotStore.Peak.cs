/*
 * Keeps a folder of per-run snapshots beside the game's quicksave.peak, and moves copies between
 * them. Each slot is a GUID-named .peak copy with an optional .json sidecar holding player names,
 * player count and save time. Listing first captures the current quicksave if its run has no slot
 * yet, then parses every snapshot for display and sorts newest first. Reading the save format goes
 * through reflection on the game's own types. Deleting a slot also removes the live quicksave when
 * it belongs to that run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Peak;
using Portningsbolaget.Platforms;
using Steamworks;
using Portningsbolaget.Utilities;

namespace SaveSlots;

/// <summary>
/// quicksave.peak is always the resumable game. A slot holds a verbatim snapshot of that same
/// resumable state. Acquiring a slot copies the chosen file over quicksave.peak.
/// </summary>
internal static partial class SlotStore
{
    /// <summary>
    /// The directory is created on every read, so callers can write into it without checking that
    /// it exists.
    /// </summary>
    internal static string Folder
    {
        get
        {
            var dir = Path.Join(Application.persistentDataPath, "SaveSlots");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// The name is rebuilt from the parsed Guid, so braces or upper case in the input map to one
    /// lowercase hyphenated file name, and the name cannot contain path separators.
    /// </summary>
    internal static string PathFor(string runId)
    {
        if (!Guid.TryParse(runId, out var guid))
            throw new ArgumentException("Run ID must be a GUID.", nameof(runId));
        return Path.Combine(Folder, guid + ".peak");
    }

    /// <summary>
    /// Shares its base name with the .peak file from PathFor, so each snapshot and its sidecar pair
    /// up by run ID.
    /// </summary>
    internal static string MetaPathFor(string runId)
    {
        if (!Guid.TryParse(runId, out var guid))
            throw new ArgumentException("Run ID must be a GUID.", nameof(runId));
        return Path.Combine(Folder, guid + ".json");
    }

    /// <summary>Puts the slot where the game expects its quicksave.</summary>
    internal static bool CopySlotToQuickSave(string runId)
    {
        try
        {
            string quicksave = Path.Join(Application.persistentDataPath, "quicksave.peak");
            // A run ID that is not a GUID makes PathFor throw; that lands in the catch below and
            // gives false.
            File.Copy(PathFor(runId), quicksave, overwrite: true);
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("SaveSlots: the selected run could not be copied to the game's quicksave. " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// An explicit save replaces any older snapshot of the same run and refreshes its sidecar.
    /// </summary>
    internal static void SaveCurrentQuickSave() => CopyCurrentQuickSaveToSlot(overwrite: true, writeMeta: true);

    /// <summary>
    /// List passes false for both flags, so listing only adds a snapshot for a run that has none
    /// and never replaces or stamps an existing one.
    /// </summary>
    private static void CopyCurrentQuickSaveToSlot(bool overwrite, bool writeMeta)
    {
        string quicksave = Path.Join(Application.persistentDataPath, "quicksave.peak");
        if (!File.Exists(quicksave)) return;

        try
        {
            var save = ReadSave(File.ReadAllText(quicksave));
            // A null parse result gives TryParse a null string, which fails, so an unreadable save
            // and an empty GUID are both refused here.
            if (!Guid.TryParse(save?.run.runId, out var runGuid) || runGuid == Guid.Empty)
            {
                Plugin.Log.LogWarning("SaveSlots: the game's quicksave has no valid run ID; it was left untouched.");
                return;
            }
            string runId = runGuid.ToString();
            string dest = PathFor(runId);
            if (!overwrite && File.Exists(dest)) return;

            File.Copy(quicksave, dest, overwrite);
            if (writeMeta)
            {
                // Sidecar failure is caught on its own so a completed slot copy is still logged as
                // a success.
                try { WriteMeta(runId); }
                catch (Exception metaError)
                {
                    Plugin.Log.LogWarning("SaveSlots: save metadata could not be written; the game save and slot copy succeeded. " + metaError.Message);
                }
            }
            Plugin.Log.LogInfo("SaveSlots: copied the game's quicksave to slot " + runId + ".");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("SaveSlots: the quicksave copy could not be made; the game's auto-save was left untouched. " + e.Message);
        }
    }

    /// <summary>
    /// Count is the full room size, including players whose nickname is blank, so count can be
    /// larger than names.Length; offline it is always 1.
    /// </summary>
    internal static void WriteMeta(string runId)
    {
        string[] names;
        int count;
        if (PhotonNetwork.InRoom)
        {
            names = PhotonNetwork.PlayerList
                                 .Select(player => player.NickName)
                                 .Where(name => !string.IsNullOrWhiteSpace(name))
                                 .ToArray();
            count = PhotonNetwork.PlayerList.Length;
        }
        else
        {
            string name = PhotonNetwork.NickName;
            names = string.IsNullOrWhiteSpace(name) ? Array.Empty<string>() : new[] { name };
            count = 1;
        }

        var meta = new SlotMeta
        {
            runId = runId,
            names = names,
            count = count,
            savedAtUtc = DateTime.UtcNow.ToString("o")
        };
        // The "o" format above keeps the UTC marker, which List relies on when it parses the value
        // back.
        File.WriteAllText(MetaPathFor(runId), JsonUtility.ToJson(meta));
    }

    /// <summary>
    /// Returns null both when the sidecar is missing and when it fails to parse, so callers treat
    /// the two cases alike.
    /// </summary>
    internal static SlotMeta ReadMeta(string runId)
    {
        string path = MetaPathFor(runId);
        if (!File.Exists(path)) return null;
        try
        {
            return JsonUtility.FromJson<SlotMeta>(File.ReadAllText(path));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("SaveSlots: metadata could not be read for " + runId + ". " + e.Message);
            return null;
        }
    }

    internal static List<SlotInfo> List(bool includeCurrentQuickSave = true)
    {
        if (includeCurrentQuickSave)
            CopyCurrentQuickSaveToSlot(overwrite: false, writeMeta: false);

        var slots = new List<SlotInfo>();
        foreach (string file in Directory.GetFiles(Folder, "*.peak"))
        {
            string runId = Path.GetFileNameWithoutExtension(file);
            // Files whose names are not GUIDs, or are the empty GUID, are skipped, and the ID is
            // normalized before the sidecar is looked up.
            if (!Guid.TryParse(runId, out var parsedRunId) || parsedRunId == Guid.Empty) continue;
            runId = parsedRunId.ToString();
            var meta = ReadMeta(runId);
            var slot = new SlotInfo
            {
                runId = runId,
                names = meta?.names ?? Array.Empty<string>(),
                count = meta?.count ?? 0,
                savedAt = File.GetLastWriteTimeUtc(file)
            };
            // RoundtripKind keeps the value tagged as UTC; without a parsable sidecar time, the
            // file's last-write time stays as savedAt.
            if (meta != null && DateTime.TryParse(meta.savedAtUtc, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var metaSavedAt))
                slot.savedAt = metaSavedAt.ToUniversalTime();
            try
            {
                var save = ReadSave(File.ReadAllText(file));
                if (save != null)
                {
                    // Traverse reads these fields by name; biomeReached is read as a Segment and
                    // turned into its integer for BiomeName.
                    var trav = Traverse.Create(save.run);
                    slot.biome = BiomeName((int)trav.Field("biomeReached").GetValue<Segment>());
                    slot.ascent = trav.Field("ascent").GetValue<int>();
                    slot.day = trav.Field("day").GetValue<int>();
                    slot.runTimer = trav.Field("runTimer").GetValue<float>();
                    slot.lobby = save.run.LobbyType == Quicksave.LobbyMode.Offline ? "Offline" :
                                 save.run.LobbyType == Quicksave.LobbyMode.Online ? "Online" : "Unknown";
                    // Without a sidecar, for example a slot made during listing, count and names
                    // come from the save itself, and names are resolved only for Steam users this
                    // client knows.
                    if (meta == null)
                    {
                        slot.count = save.playerCount;
                        slot.names = ResolveNames(save.playerHashedIds);
                    }
                }
                // Only format version 4 counts as usable; other versions and read failures are
                // still listed so the player can see and delete them.
                slot.usable = save != null && save.version == 4;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("SaveSlots: a saved run could not be read: " + runId + ". " + e.Message);
                slot.usable = false;
            }
            slots.Add(slot);
        }
        return slots.OrderByDescending(slot => slot.savedAt).ToList();
    }

    internal static void Delete(string runId)
    {
        // PathFor throws for a non-GUID ID before anything is deleted, which also makes the later
        // Guid.Parse safe.
        string path = PathFor(runId);
        string metaPath = MetaPathFor(runId);
        if (File.Exists(path)) File.Delete(path);
        if (File.Exists(metaPath)) File.Delete(metaPath);
        // The game's quicksave of this same run goes too, or the next listing would copy it back
        // into a slot. A quicksave that can't be read is left alone.
        string quicksave = Path.Join(Application.persistentDataPath, "quicksave.peak");
        ParsedSave save = null;
        // Any read failure leaves save null, so the TryParse below fails and the quicksave is
        // kept.
        try { if (File.Exists(quicksave)) save = ReadSave(File.ReadAllText(quicksave)); } catch { }
        if (Guid.TryParse(save?.run.runId, out var current) && current == Guid.Parse(runId)) File.Delete(quicksave);
    }

    // -- reading the save file ------------------------------------------------

    /// <summary>
    /// Extracts what the UI needs from a save file. This is deliberately the only part of the mod
    /// that reads the file format, so a game update that changes the save layout is contained here.
    /// </summary>
    private static ParsedSave ReadSave(string text)
    {
        // AccessTools.Inner finds the nested SaveData type whether or not it is public; the
        // exception is caught by every caller of ReadSave.
        var saveType = AccessTools.Inner(typeof(Quicksave), "SaveData")
                       ?? throw new InvalidOperationException("The game's quicksave data type could not be found.");
        object data = JsonUtility.FromJson(text, saveType);
        if (data == null) return null;

        var trav = Traverse.Create(data);
        object run = trav.Field("run").GetValue();
        if (run == null) return null;
        // playerCount uses this collection's size, so entries without a hashed ID still count
        // although they add no hash.
        var playerSaves = trav.Field("playerSaves").GetValue<ICollection>();
        var hashedIds = new List<string>();
        if (playerSaves != null)
        {
            foreach (object playerSave in playerSaves)
            {
                string hashedId = Traverse.Create(playerSave).Property("HashedUserId").GetValue<string>();
                if (!string.IsNullOrWhiteSpace(hashedId)) hashedIds.Add(hashedId);
            }
        }

        return new ParsedSave
        {
            version = trav.Field("version").GetValue<int>(),
            run = (Quicksave.RunProgress)run,
            playerCount = playerSaves?.Count ?? 0,
            playerHashedIds = hashedIds.ToArray()
        };
    }

    /// <summary>
    /// Saves hold only hashed user IDs, so this hashes the local user's and each immediate friend's
    /// SteamID with the game's own SHA-256 helper and matches the results; any Steam failure gives
    /// an empty array.
    /// </summary>
    private static string[] ResolveNames(string[] playerHashedIds)
    {
        if (playerHashedIds == null || playerHashedIds.Length == 0) return Array.Empty<string>();
        try
        {
            // Case-insensitive matching makes the comparison independent of the hex digest's
            // letter case.
            var namesByHash = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var self = new CSteamID(PlatformManager.Platform.UserID);
            string selfHash = Utilities.GetSha256Hash(self.m_SteamID.ToString());
            namesByHash[selfHash] = SteamFriends.GetPersonaName();
            EFriendFlags friends = EFriendFlags.k_EFriendFlagImmediate;
            int friendCount = SteamFriends.GetFriendCount(friends);
            for (int i = 0; i < friendCount; i++)
            {
                var friend = SteamFriends.GetFriendByIndex(i, friends);
                string friendHash = Utilities.GetSha256Hash(friend.m_SteamID.ToString());
                namesByHash[friendHash] = SteamFriends.GetFriendPersonaName(friend);
            }
            // Input order is kept and unmatched hashes are dropped, so three players with one
            // known friend yields a single name.
            return playerHashedIds
                   .Select(hashedId => namesByHash.TryGetValue(hashedId, out string name) ? name : null)
                   .Where(name => !string.IsNullOrWhiteSpace(name))
                   .ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Maps the biome index to a display name, for example 3 to "Caldera"; values outside 0 to 5
    /// give "Unknown".
    /// </summary>
    private static string BiomeName(int biome) => biome switch
    {
        0 => "Beach",
        1 => "Tropics",
        2 => "Alpine",
        3 => "Caldera",
        4 => "The Kiln",
        5 => "Peak",
        _ => "Unknown"
    };
}

/// <summary>
/// JsonUtility needs the Serializable attribute and public fields to write and read this sidecar.
/// </summary>
[Serializable]
internal sealed class SlotMeta
{
    public string runId;
    public string[] names;
    public int count;
    public string savedAtUtc;
}

internal sealed class ParsedSave
{
    internal int version;
    /// <summary>
    /// Holds the game's own run-progress object, which List reads further through Traverse.
    /// </summary>
    internal Quicksave.RunProgress run;
    internal int playerCount;
    internal string[] playerHashedIds;
}

internal sealed partial class SlotInfo
{
    internal string runId;
    internal bool usable;
    /// <summary>
    /// Biome and lobby keep "Unknown" when the snapshot cannot be parsed.
    /// </summary>
    internal string biome = "Unknown";
    internal int ascent;
    internal int day;
    internal float runTimer;
    internal string lobby = "Unknown";
    internal string[] names;
    internal int count;
    /// <summary>
    /// Always UTC, whether it comes from the sidecar or from the file's write time, so sorting
    /// compares like with like.
    /// </summary>
    internal DateTime savedAt;
}
