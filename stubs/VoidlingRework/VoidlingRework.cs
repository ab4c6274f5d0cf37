// Stand-in for the optional VoidlingRework mod, which SaveSlots finds by name: its plug-in with the
// checkpoint start settings, and the controller of Voidling's reworked phases.
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace VoidlingRework
{
    [BepInPlugin("custom.VoidlingRework", "VoidlingRework", "1.0.0")]
    public class VoidlingReworkPlugin : BaseUnityPlugin
    {
        // Set before the last arena's fight begins: it starts at phase 9 or 12.
        public static bool CheckpointStartPhase9 { get; set; }
        public static bool CheckpointStartPhase12 { get; set; }
    }

    // One Voidling's reworked fight: its phase (3 in the last arena, 4 once phase 9 has begun,
    // 5 after phase 11) and how far that phase has got.
    public class VLController : MonoBehaviour
    {
        public int phase = 3;
        public int stage;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterP4()
        {
            phase = 4;
            stage = 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EndP11()
        {
            phase = 5;
            stage = 0;
        }
    }
}
