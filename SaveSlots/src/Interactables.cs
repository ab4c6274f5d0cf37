/*
 * Records which networked chests, shrines, barrels and other purchasables on the stage were used,
 * then makes a new stage match such a record. Scan fills a shared static list, deduplicated by
 * instance ID, until Reset clears it. Used lists entries that are spent or already destroyed, as
 * name and position pairs. Apply matches each recorded pair to a live object with the same cleaned
 * name that is nearest within 1.5 units. It destroys matched objects that hand something out and
 * leaves other matches in place in a spent state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EntityStates.ShrineHalcyonite;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SaveSlots
{
    // The stage's chests, shrines and barrels: which were used when a checkpoint was
    // taken, and putting them back into that state after a restore.
    internal static class Interactables
    {
        private class Entry
        {
            public GameObject go;
            public string name;
            public Vector3 pos;
        }

        /// <summary>
        /// These stay filled across calls, so every Scan only adds objects not yet seen. Reset
        /// clears both collections.
        /// </summary>
        private static readonly List<Entry> entries = new List<Entry>();
        private static readonly HashSet<int> seen = new HashSet<int>();

        public static void Reset()
        {
            entries.Clear();
            seen.Clear();
        }

        public static void Scan()
        {
            foreach (PurchaseInteraction purchase in UnityEngine.Object.FindObjectsOfType<PurchaseInteraction>())
                if (purchase)
                    Add(purchase.gameObject);
            foreach (BarrelInteraction barrel in UnityEngine.Object.FindObjectsOfType<BarrelInteraction>())
                if (barrel)
                    Add(barrel.gameObject);
        }

        private static void Add(GameObject go)
        {
            // A GameObject that carries both a PurchaseInteraction and a BarrelInteraction is
            // added only once, because seen rejects a repeated instance ID.
            if (go && !Excluded(go) && seen.Add(go.GetInstanceID()))
            {
                var entry = new Entry();
                entry.go = go;
                entry.name = Clean(go.name);
                entry.pos = go.transform.position;
                entries.Add(entry);
            }
        }

        private static bool Excluded(GameObject go)
        {
            // Teleporters and objects with no NetworkIdentity are never tracked. Any object whose
            // name contains "Portal", in any case, is left out as well.
            if (go.GetComponent<TeleporterInteraction>() || !go.GetComponent<NetworkIdentity>())
                return true;
            return go.name.IndexOf("Portal", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsUsed(GameObject go)
        {
            PurchaseInteraction purchase = go.GetComponent<PurchaseInteraction>();
            if (purchase && !purchase.available)
                return true;
            BarrelInteraction barrel = go.GetComponent<BarrelInteraction>();
            return barrel && barrel.opened;
        }

        // Things that hand out something: gone once used, a spent one would be misleading.
        private static bool ShouldRemove(GameObject go)
        {
            return go.GetComponent<ChestBehavior>() || go.GetComponent<RouletteChestController>()
                || go.GetComponent<OptionChestBehavior>() || go.GetComponent<BarrelInteraction>()
                || go.GetComponent<ShopTerminalBehavior>() || go.GetComponent<SummonMasterBehavior>();
        }

        internal static string Clean(string name)
        {
            // Strips Unity's "(Clone)" suffix, so "Chest1(Clone)" becomes "Chest1". This lets
            // names match between the stage where the checkpoint was taken and the restored one.
            return (name ?? string.Empty).Replace("(Clone)", string.Empty).Trim();
        }

        public static List<KeyValuePair<string, Vector3>> Used(GameObject exclude)
        {
            Scan();
            var list = new List<KeyValuePair<string, Vector3>>();
            foreach (Entry entry in entries)
            {
                if (exclude && entry.go == exclude)
                    continue;
                // An entry whose object has been destroyed counts as used, because the object is
                // gone.
                if (!entry.go || IsUsed(entry.go))
                    list.Add(new KeyValuePair<string, Vector3>(entry.name, entry.pos));
            }
            return list;
        }

        public static void Apply(List<KeyValuePair<string, Vector3>> used)
        {
            Scan();
            // Unity's overloaded == drops destroyed objects. Each live entry is removed once it
            // matches, so one object can't satisfy two recorded pairs.
            List<Entry> live = entries.Where(e => e.go != null).ToList();
            int removed = 0;
            int kept = 0;
            foreach (var kv in used)
            {
                // Same name, nearest within 1.5 units.
                Entry best = null;
                // A squared distance, 1.5 × 1.5 = 2.25. An object 1.2 units away (1.44) qualifies,
                // and one 1.6 units away (2.56) does not.
                float bestDistance = 2.25f;
                foreach (Entry entry in live)
                {
                    if (!entry.go || entry.name != kv.Key)
                        continue;
                    float distance = (entry.go.transform.position - kv.Value).sqrMagnitude;
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = entry;
                    }
                }
                if (best == null)
                    continue;
                live.Remove(best);
                // A failure on one object is logged, and the loop moves on to the remaining
                // recorded pairs.
                try
                {
                    if (ShouldRemove(best.go))
                    {
                        // Matches handled here are counted neither as removed nor as kept.
                        NetworkServer.Destroy(best.go);
                        removed++;
                    }
                    else
                    {
                        Linger(best.go);
                        kept++;
                    }
                }
                catch (Exception e)
                {
                    SaveSlotsPlugin.Log.LogWarning("Used interactable " + best.name + ": " + e.Message);
                }
            }
            SaveSlotsPlugin.Log.LogInfo("Used before the checkpoint: " + removed + " removed, " + kept
                + " kept as used (" + used.Count + " recorded).");
        }

        // Leaves the object in place but spent: not purchasable, finished, no symbol, not pingable.
        private static void Linger(GameObject go)
        {
            PurchaseInteraction purchase = go.GetComponent<PurchaseInteraction>();
            if (purchase && purchase.available)
                purchase.SetAvailable(false);
            HalcyoniteShrineInteractable halcyon = go.GetComponent<HalcyoniteShrineInteractable>();
            if (halcyon && halcyon.stateMachine && !(halcyon.stateMachine.state is ShrineHalcyoniteFinished))
                halcyon.stateMachine.SetNextState(new ShrineHalcyoniteFinished());
            // Looks up a field named "symbolTransform" by reflection on every MonoBehaviour,
            // public or not, and hides any Transform it holds.
            foreach (MonoBehaviour behaviour in go.GetComponents<MonoBehaviour>())
            {
                if (!behaviour)
                    continue;
                FieldInfo field = behaviour.GetType().GetField("symbolTransform",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null)
                    continue;
                Transform symbol = field.GetValue(behaviour) as Transform;
                if (symbol)
                    symbol.gameObject.SetActive(false);
            }
            ShrineBehavior shrine = go.GetComponent<ShrineBehavior>();
            if (shrine)
                shrine.CallRpcSetPingable(false);
        }
    }
}
