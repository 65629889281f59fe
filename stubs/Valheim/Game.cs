// Stand-in for the game's own types that the plug-in, the other mods' stand-ins and the host use.
// The game cannot be had here: there is no world, only the player, the items and the HUD's text.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop
{
    public class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>Adds the item's stack to one of the same prefab and quality, else a copy as a new stack.</summary>
    public void AddItem(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData stack = m_inventory.Find(i => i.m_dropPrefab.name == item.m_dropPrefab.name && i.m_quality == item.m_quality);
        if (stack != null) stack.m_stack += item.m_stack;
        else m_inventory.Add(item.Clone());
    }

    /// <summary>
    /// Lowers the item's stack and drops the item once it is empty. False when the item is not in
    /// this inventory or the amount is larger than its stack. Not inlined, so a patch on it holds.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount > item.m_stack) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
}

public class Hud
{
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud instance;

    /// <summary>Prints the message it shows. Not inlined, so the plug-in's patch holds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool silent = false, bool queued = false)
    {
        Console.WriteLine("[MessageHud " + type + "] " + text);
    }
}
