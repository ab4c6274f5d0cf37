/*
 * BepInEx entry point that binds a General/Enabled config entry and applies every Harmony patch in
 * this assembly under the plugin GUID only when that entry is true; otherwise it logs that nothing
 * is patched.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace SaveSlots;

[BepInPlugin(Guid, "SaveSlots", "1.0.0")]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string Guid = "quadero.peak.saveslots";

    /// <summary>
    /// Assigned in Awake; the other classes log through it, so it is only usable after Awake has
    /// run.
    /// </summary>
    internal static ManualLogSource Log = null!;

    private void Awake()
    {
        Log = Logger;

        var enabled = Config.Bind(
            "General",
            "Enabled",
            true,
            "Save each run in its own slot. Read once at start; restart the game after changing it.");

        // The value is read only here, so changing it has no effect until the next start.
        if (!enabled.Value)
        {
            Logger.LogInfo("SaveSlots 1.0.0 loaded. Enabled = false; nothing is patched.");
            return;
        }

        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        Logger.LogInfo("SaveSlots 1.0.0 loaded.");
    }
}
