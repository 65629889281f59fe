// The mod loader's part, and no more: reads a scenario, loads the chest mod, the plug-in and the
// other mods through the stand-ins in stubs/, runs frames until the loading screen is built,
// presses Stash All and prints what each press did. The mods' types are touched only once the
// loader has loaded them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using API;
using BepInEx;
using BepInEx.Bootstrap;
using BetrValheim.UI;
using ChestCategories;
using ChestCategories.Features;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Scenario lines as word arrays, with '#' comments cut off and wordless lines dropped, so l[0]
    /// always exists.
    /// </summary>
    private static List<string[]> _lines;

    private static void Main(string[] args)
    {
        _lines = File.ReadAllLines(args[0])
            .Select(l => l.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(l => l.Length > 0).ToList();
        // Drawers are on unless any line says "nodrawers"; then neither the drawers mod nor its
        // drawers are loaded.
        bool drawers = !_lines.Any(l => l[0] == "nodrawers");
        // The default of -1 loads BetrValheim with the other mods. A value of 0 or more is the
        // time in seconds at which the frame loop loads it.
        float late = Number(Setting("betrvalheim-late", "-1"));
        Paths.ConfigPath = Path.GetFullPath(Setting("config", "config"));
        // StashAll returns at once without a player and reports through MessageHud.instance, so
        // both exist before any press.
        Player.m_localPlayer = new Player();
        MessageHud.instance = new MessageHud();

        // ChestCategories goes first because its Awake binds ModConfig.Range and Summary, which
        // Place writes.
        Load("ChestCategories");
        if (late < 0) Load("BetrValheim");
        Load("BetterOrganisationBetrValheimCompat");
        if (drawers) Load("kg_ItemDrawers");
        Place();
        if (drawers) PlaceDrawers();

        // Frames half a second apart; the plug-in's Update retries its loading-screen patch every
        // two seconds, so the run goes on two seconds past BetrValheim's arrival.
        bool betrValheim = late < 0;
        // Steps of 0.5 are exact in float. With late -1 the loop runs at 0, 0.5 … 2.5, which is
        // six frames; with late 3 it runs twelve frames, up to 5.5.
        for (Time.unscaledTime = 0; Time.unscaledTime <= Math.Max(late, 0) + 2.5f; Time.unscaledTime += 0.5f)
        {
            if (!betrValheim && Time.unscaledTime >= late)
            {
                // BetrValheim is loaded before this frame's RunFrame, so the behaviours it adds
                // start in the same frame.
                Load("BetrValheim");
                betrValheim = true;
            }
            MonoBehaviour.RunFrame();
        }
        BuildLoadingScreen();

        // The value is truncated, so "2.7" gives two presses; 0 or less gives none.
        int presses = (int)Number(Setting("stash", "1"));
        for (int i = 1; i <= presses; i++) Press("Stash All #" + i, drawers);
        // Destroy takes the plug-in out of the frame loop and calls its OnDestroy, so the last
        // press shows stashing without it.
        UnityEngine.Object.Destroy(Chainloader.PluginInfos[BetterOrganisationBetrValheimCompat.Plugin.ModGuid].Instance);
        Press("Stash All after the plug-in is destroyed", drawers);
    }

    /// <summary>
    /// The last line with the key wins. A missing key, or a key with no value, gives the fallback.
    /// </summary>
    private static string Setting(string key, string fallback) => _lines.LastOrDefault(l => l[0] == key)?.ElementAtOrDefault(1) ?? fallback;

    /// <summary>
    /// Parsing with the invariant culture keeps "0.5" the same under any locale. Text that is not a
    /// number throws.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static void Load(string mod) => Chainloader.Load(Path.Combine(AppContext.BaseDirectory, "plugins", mod + ".dll"));

    private static ItemDrop.ItemData Item(string prefab, string stack, string quality) =>
        new ItemDrop.ItemData { m_dropPrefab = new GameObject(prefab), m_stack = (int)Number(stack), m_quality = (int)Number(quality) };

    private static void Place()
    {
        ModConfig.Range.Value = Number(Setting("range", "15"));
        ModConfig.Summary.Value = Setting("summary", "On");
        // The format is "item prefab stack quality [favourite]". Items go straight into the list,
        // so two lines with the same prefab stay as separate stacks.
        foreach (string[] l in _lines.Where(l => l[0] == "item"))
        {
            ItemDrop.ItemData item = Item(l[1], l[2], l[3]);
            Player.m_localPlayer.GetInventory().GetAllItems().Add(item);
            ItemFavorites.SetFavorite(item, l.ElementAtOrDefault(4) == "favourite");
        }
        // The format is "chest prefab x". The player sits at the origin, so x is the distance. The
        // seed item lets StashAll match the prefab, and it stays, so every chest prints at least
        // x1.
        foreach (string[] l in _lines.Where(l => l[0] == "chest"))
        {
            var chest = new Chest { Position = new Vector3(Number(l[2]), 0, 0) };
            chest.Inventory.AddItem(Item(l[1], "1", "1"));
            StashService.Chests.Add(chest);
        }
    }

    private static void PlaceDrawers()
    {
        // The format is "drawer prefab amount quality free x"; "-" marks an unassigned drawer, and
        // PrintDrawers prints it back as "-".
        foreach (string[] l in _lines.Where(l => l[0] == "drawer"))
            ItemDrawers_API.Drawers.Add(new ItemDrawers_API.Drawer
            {
                Prefab = l[1] == "-" ? "" : l[1], Amount = (int)Number(l[2]), Quality = (int)Number(l[3]),
                FreeSpace = (int)Number(l[4]), Position = new Vector3(Number(l[5]), 0, 0),
            });
    }

    private static void BuildLoadingScreen()
    {
        // The game builds the loading screen anew for each load.
        LoadingScreen.Build(new Hud());
        // A second build shows what a later load of the screen draws.
        LoadingScreen.Build(new Hud());
    }

    private static void Press(string title, bool drawers)
    {
        Console.WriteLine("== " + title);
        StashService.StashAll();
        Console.WriteLine("inventory: " + Contents(Player.m_localPlayer.GetInventory()));
        if (drawers) PrintDrawers();
        // Chests print in placement order, each after the inventory and the drawers.
        foreach (Chest chest in StashService.Chests) Console.WriteLine("chest at " + chest.Position.x + ": " + Contents(chest.Inventory));
    }

    private static void PrintDrawers()
    {
        foreach (ItemDrawers_API.Drawer d in ItemDrawers_API.Drawers)
            Console.WriteLine("drawer at " + d.Position.x + ": " + (d.Prefab == "" ? "-" : d.Prefab) + " x" + d.Amount + " q" + d.Quality + ", free " + d.FreeSpace);
    }

    private static string Contents(Inventory inventory) =>
        inventory.GetAllItems().Count == 0 ? "(empty)"
            : string.Join(", ", inventory.GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack + " q" + i.m_quality));
}
