/*
 * Holds one checkpoint, the point in a run that a saved slot returns to, and turns it into bytes
 * and back. Write and Read handle the fields in the same fixed order, and Read gets the slot
 * file's format version so older files still load. Vectors take three floats each.
 * Name-and-position lists take a count followed by their pairs. The four portal flags share a
 * single byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SaveSlots
{
    internal class Checkpoint
    {
        /// <summary>
        /// Stored as its int value. Label picks the menu text from it, and any value with no case
        /// of its own reads as "Stage start".
        /// </summary>
        public CpKind kind;
        public string scene = string.Empty;
        public int phase;
        public Vector3 anchor;
        public Vector3 spot;
        public int shrineStacks;
        public bool shopPortal;
        public bool goldPortal;
        public bool msPortal;
        public bool hiddenPortal;
        public bool accessDone;
        /// <summary>
        /// Not serialized by Write, so it is always null on a checkpoint returned by Read.
        /// </summary>
        public GameObject exclude;
        public string objectPath = string.Empty;
        // Everyone when the state was taken, and the interactables that were already
        // used (chests, shrines, barrels).
        public List<KeyValuePair<string, Vector3>> players = new List<KeyValuePair<string, Vector3>>();
        public List<KeyValuePair<string, Vector3>> used = new List<KeyValuePair<string, Vector3>>();
        public string nextScene = string.Empty;
        public List<KeyValuePair<string, Vector3>> portals = new List<KeyValuePair<string, Vector3>>();
        /// <summary>
        /// Written as a count followed by one int per entry.
        /// </summary>
        public List<int> accessNodes = new List<int>();

        // A Voidling arena's phase number.
        public static int VoidlingPhaseNumber(int arena)
        {
            if (arena <= 2)
                return 2;
            switch (arena)
            {
                case 4: return 9;
                case 3: return 6;
                default: return 12;
            }
        }

        public string Label()
        {
            switch (kind)
            {
                case CpKind.Shrine:
                    return "Halcyon Shrine";
                case CpKind.Teleporter:
                    return "Teleporter";
                case CpKind.Mithrix:
                    return "Mithrix";
                case CpKind.FalseSon:
                    return "False Son";
                case CpKind.Voidling:
                    return "Voidling phase " + VoidlingPhaseNumber(phase);
                default:
                    return "Stage start";
            }
        }

        public void Write(BinaryWriter w)
        {
            // This order must match Read field for field. Any field added here also has to be read
            // in the same place.
            w.Write((int)kind);
            w.Write(scene ?? string.Empty);
            w.Write(phase);
            WriteV(w, anchor);
            WriteV(w, spot);
            w.Write(shrineStacks);
            // Packs the portal flags into bits 1, 2, 4 and 8. A shop and a hidden portal together
            // give 1 | 8 = 9.
            w.Write((byte)((shopPortal ? 1 : 0) | (goldPortal ? 2 : 0) | (msPortal ? 4 : 0) | (hiddenPortal ? 8 : 0)));
            w.Write(objectPath ?? string.Empty);
            WriteList(w, players);
            WriteList(w, used);
            w.Write(nextScene ?? string.Empty);
            WriteList(w, portals);
            // The version-2 fields are always written. Read reads them back only when the file's
            // version is 2 or higher.
            w.Write(accessNodes.Count);
            foreach (int n in accessNodes)
                w.Write(n);
            w.Write(accessDone);
        }

        public static Checkpoint Read(BinaryReader r, int version)
        {
            var c = new Checkpoint();
            c.kind = (CpKind)r.ReadInt32();
            c.scene = r.ReadString();
            c.phase = r.ReadInt32();
            c.anchor = ReadV(r);
            c.spot = ReadV(r);
            c.shrineStacks = r.ReadInt32();
            byte flags = r.ReadByte();
            c.shopPortal = (flags & 1) != 0;
            c.goldPortal = (flags & 2) != 0;
            c.msPortal = (flags & 4) != 0;
            c.hiddenPortal = (flags & 8) != 0;
            c.objectPath = r.ReadString();
            c.players = ReadList(r);
            c.used = ReadList(r);
            // In older files these fields are absent, so nextScene stays empty, the lists stay
            // empty and accessDone stays false.
            if (version >= 2) // where the run had gone from here
            {
                c.nextScene = r.ReadString();
                c.portals = ReadList(r);
                int n = r.ReadInt32();
                for (int i = 0; i < n; i++)
                    c.accessNodes.Add(r.ReadInt32());
                c.accessDone = r.ReadBoolean();
            }
            return c;
        }

        private static void WriteV(BinaryWriter w, Vector3 v)
        {
            w.Write(v.x);
            w.Write(v.y);
            w.Write(v.z);
        }

        private static Vector3 ReadV(BinaryReader r)
        {
            return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }

        private static void WriteList(BinaryWriter w, List<KeyValuePair<string, Vector3>> list)
        {
            w.Write(list.Count);
            foreach (var kv in list)
            {
                w.Write(kv.Key ?? string.Empty);
                WriteV(w, kv.Value);
            }
        }

        private static List<KeyValuePair<string, Vector3>> ReadList(BinaryReader r)
        {
            int n = r.ReadInt32();
            // The clamp only limits the list's starting capacity. The loop still reads all n
            // entries from the stream.
            var list = new List<KeyValuePair<string, Vector3>>(Mathf.Clamp(n, 0, 4096));
            for (int i = 0; i < n; i++)
            {
                string name = r.ReadString();
                list.Add(new KeyValuePair<string, Vector3>(name, ReadV(r)));
            }
            return list;
        }
    }
}
