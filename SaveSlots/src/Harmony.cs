/*
 * Two Harmony patches link the game to SlotStore. After each Quicksave.SaveNow call, the postfix
 * stores the current quicksave as a slot. The prefix fully replaces the main menu's
 * SetUpContinueButton: it shows Continue only while SlotStore lists at least one slot, makes it
 * open the slot list, and rewires keyboard and gamepad navigation to match.
 */
using HarmonyLib;
using Peak;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SaveSlots;

[HarmonyPatch(typeof(Quicksave), "SaveNow")]
internal static class SaveNowPatch
{
    private static void Postfix()
    {
        SlotStore.SaveCurrentQuickSave();
    }
}

[HarmonyPatch(typeof(MainMenuMainPage), "SetUpContinueButton")]
internal static class ContinueButtonPatch
{
    /// <summary>
    /// One shared delegate, so the RemoveListener below removes what an earlier setup added and
    /// repeated setups never stack listeners.
    /// </summary>
    private static readonly UnityAction OpenSlotsAction = OpenSlots;

    private static bool Prefix(MainMenuMainPage __instance)
    {
        var continueButton = Traverse.Create(__instance).Field("m_continueButton").GetValue<Button>();
        var playButton = Traverse.Create(__instance).Field("m_playButton").GetValue<Button>();
        var quitButton = Traverse.Create(__instance).Field("m_quitButton").GetValue<Button>();
        var hasSlots = SlotStore.List(true).Count > 0;

        continueButton.gameObject.SetActive(hasSlots);
        continueButton.onClick.RemoveListener(OpenSlotsAction);
        if (hasSlots)
        {
            continueButton.onClick.AddListener(OpenSlotsAction);
        }

        // Navigation is a struct, so each edited copy must be assigned back to take effect.
        var navigation = playButton.navigation;
        navigation.selectOnUp = hasSlots ? continueButton : quitButton;
        playButton.navigation = navigation;
        navigation = quitButton.navigation;
        navigation.selectOnDown = hasSlots ? continueButton : playButton;
        quitButton.navigation = navigation;

        // Returning false skips the game's own SetUpContinueButton entirely.
        return false;
    }

    private static void OpenSlots()
    {
        SlotListUI.Open();
    }
}
