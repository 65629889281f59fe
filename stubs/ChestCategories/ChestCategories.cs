// Stand-in for the chest-organising mod, which cannot be had here: its settings, texts,
// favourites, stash filter and a plain Stash All over the chests that the host places.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ChestCategories
{
    [BepInPlugin("com.chestcategories.valheim", "ChestCategories", "1.0.0")]
    public class ChestCategoriesPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            ModConfig.Range = Config.Bind("1 - General", "Range", 15f);
            ModConfig.Summary = Config.Bind("1 - General", "Summary", "On");
        }
    }

    public static class ModConfig
    {
        public static ConfigEntry<float> Range;
        /// <summary>"None" turns the stash summaries off.</summary>
        public static ConfigEntry<string> Summary;
    }

    public static class Loc
    {
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            ["msg_stash_none"] = "Nothing to stash",
            ["msg_stash_done_one"] = "Stashed {0} items into {1}",
        };

        /// <summary>The English text for a key, or the key itself. Not inlined, so the plug-in's patch holds.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string T(string key) => English.TryGetValue(key, out string text) ? text : key;
    }
}

namespace ChestCategories.Features
{
    public class Chest
    {
        public Vector3 Position;
        public readonly Inventory Inventory = new Inventory();
    }

    public static class ItemFavorites
    {
        private static readonly HashSet<ItemDrop.ItemData> Favorites = new HashSet<ItemDrop.ItemData>();

        public static void SetFavorite(ItemDrop.ItemData item, bool favorite)
        {
            if (favorite) Favorites.Add(item);
            else Favorites.Remove(item);
        }

        public static bool IsFavorite(ItemDrop.ItemData item) => Favorites.Contains(item);
    }

    public static class InventoryRules
    {
        /// <summary>The player's items less favourites.</summary>
        public static List<ItemDrop.ItemData> GetStashableItems(Player player) =>
            player.GetInventory().GetAllItems().Where(i => !ItemFavorites.IsFavorite(i)).ToList();
    }

    public static class StashService
    {
        /// <summary>The chests in the world; the host places them.</summary>
        public static readonly List<Chest> Chests = new List<Chest>();

        /// <summary>
        /// Moves each stashable item into the nearest chest within Range that already holds its
        /// prefab, then shows how much moved, or the "nothing" text when nothing did. Not inlined,
        /// so the plug-in's patch holds.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void StashAll()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Vector3 origin = player.transform.position;
            int moved = 0;
            var used = new HashSet<Chest>();
            foreach (ItemDrop.ItemData item in InventoryRules.GetStashableItems(player))
            {
                Chest chest = Chests
                    .Where(c => Vector3.Distance(c.Position, origin) <= ModConfig.Range.Value &&
                                c.Inventory.GetAllItems().Any(i => i.m_dropPrefab.name == item.m_dropPrefab.name))
                    .OrderBy(c => Vector3.Distance(c.Position, origin))
                    .FirstOrDefault();
                if (chest == null) continue;
                int amount = item.m_stack;
                chest.Inventory.AddItem(item);
                player.GetInventory().RemoveItem(item, amount);
                moved += amount;
                used.Add(chest);
            }
            if (moved == 0)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Loc.T("msg_stash_none"));
            else if (ModConfig.Summary.Value != "None")
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    string.Format(Loc.T("msg_stash_done_one"), moved, used.Count == 1 ? "1 chest" : used.Count + " chests"));
        }
    }
}
