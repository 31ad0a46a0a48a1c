/*
 * Keeps up to 40 full copies of a map's editable state and restores the newest on undo. Push takes
 * a deep copy and Undo writes it back into the same MapFile, so callers must push before they
 * edit.
 */
using System;
using System.Collections.Generic;
using RALMENEX.Game;

namespace RALMENEX.Editor
{
    // a saved state of the whole map, restored on undo
    internal sealed class MapSnapshot
    {
        private readonly byte[] back;
        private readonly byte[] type;
        private readonly byte[] front;
        private readonly List<MapThing> things;
        private readonly List<MapSwitch> switches;
        private readonly string music;
        private readonly int sky;

        /// <summary>
        /// The arrays and each thing and switch are cloned, so later edits to the map do not alter
        /// the snapshot; the immutable music string is shared.
        /// </summary>
        public MapSnapshot(MapFile map)
        {
            back = (byte[])map.Back.Clone();
            type = (byte[])map.Type.Clone();
            front = (byte[])map.Front.Clone();
            things = new List<MapThing>(map.Things.Count);
            for (int i = 0; i < map.Things.Count; i++)
                things.Add(map.Things[i].Clone());
            switches = new List<MapSwitch>(map.Switches.Count);
            for (int i = 0; i < map.Switches.Count; i++)
                switches.Add(map.Switches[i].Clone());
            music = map.Music;
            sky = map.Sky;
        }

        public void Restore(MapFile map)
        {
            // Copies into the map's existing arrays, so references held elsewhere stay valid; this
            // relies on the arrays keeping the sizes they had when the snapshot was taken.
            Buffer.BlockCopy(back, 0, map.Back, 0, back.Length);
            Buffer.BlockCopy(type, 0, map.Type, 0, type.Length);
            Buffer.BlockCopy(front, 0, map.Front, 0, front.Length);
            map.Things.Clear();
            for (int i = 0; i < things.Count; i++)
                map.Things.Add(things[i].Clone());
            map.Switches.Clear();
            for (int i = 0; i < switches.Count; i++)
                map.Switches.Add(switches[i].Clone());
            map.Music = music;
            map.Sky = sky;
        }
    }

    internal sealed class UndoStack
    {
        /// <summary>
        /// The 41st push drops the oldest snapshot, so at most 40 steps can be undone.
        /// </summary>
        public const int Depth = 40;
        private readonly List<MapSnapshot> steps = new List<MapSnapshot>();

        public int Count { get { return steps.Count; } }

        public void Push(MapFile map)
        {
            steps.Add(new MapSnapshot(map));
            if (steps.Count > Depth)
                steps.RemoveAt(0);
        }

        /// <summary>
        /// Restores the newest snapshot and then discards it; on an empty stack it returns false
        /// and leaves the map untouched.
        /// </summary>
        public bool Undo(MapFile map)
        {
            if (steps.Count == 0)
                return false;
            int top = steps.Count - 1;
            steps[top].Restore(map);
            steps.RemoveAt(top);
            return true;
        }

        public void Clear()
        {
            steps.Clear();
        }
    }
}
