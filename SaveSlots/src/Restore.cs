/*
 * Holds the working state of a single restore: the checkpoint and stage it applies to, void
 * encounter settings, counters, and the character masters it spawned.
 */
using System.Collections.Generic;
using ProperSave;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace SaveSlots
{
    internal class Restore
    {
        public Checkpoint cp;
        public Stage stage;
        public bool done;
        public int spawnCount;
        public bool voidOpened;
        public int voidGauntletTarget;
        public int voidEncounterIndex;
        public Vector3 voidSpawn;
        public Vector3 voidFace;
        /// <summary>
        /// Readonly reference, but its contents can still be added to and cleared.
        /// </summary>
        public readonly HashSet<CharacterMaster> spawned = new HashSet<CharacterMaster>();
    }
}
