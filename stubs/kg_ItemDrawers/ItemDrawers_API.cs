// Stand-in for the drawers mod's API, which cannot be had here: the drawers that the host places,
// and what a drawer holds.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace API
{
    public static class ItemDrawers_API
    {
        public class Drawer
        {
            /// <summary>The prefab the drawer is assigned to; empty when it is unassigned.</summary>
            public string Prefab;
            public int Amount;
            public int Quality;
            public Vector3 Position;
            public int FreeSpace;

            public void Add(int amount, int quality)
            {
                Amount += amount;
                Quality = quality;
                FreeSpace -= amount;
            }

            public void Remove(int amount)
            {
                Amount -= amount;
                FreeSpace += amount;
            }
        }

        /// <summary>The drawers in the world; the host places them.</summary>
        public static readonly List<Drawer> Drawers = new List<Drawer>();

        public static List<Drawer> AllDrawersInRange(Vector3 point, float range) =>
            Drawers.Where(d => Vector3.Distance(d.Position, point) <= range).ToList();
    }
}
