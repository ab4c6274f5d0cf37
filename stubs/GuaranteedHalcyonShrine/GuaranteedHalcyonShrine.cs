// Stand-in for the optional GuaranteedHalcyonShrine mod, which SaveSlots finds by name: its plug-in
// and the lock that holds the teleporter until the stage's Halcyon Shrine is defeated.
using BepInEx;

namespace GuaranteedHalcyonShrine
{
    [BepInPlugin("custom.GuaranteedHalcyonShrine", "GuaranteedHalcyonShrine", "1.0.0")]
    public class GuaranteedHalcyonShrinePlugin : BaseUnityPlugin
    {
        public static bool shrineDefeated;
    }
}
