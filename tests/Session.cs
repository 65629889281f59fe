// A test is one game session. The plug-in's statics, Harmony's patches and the loaded mods last as
// long as the process, as they last for a whole game, so each test's body runs in a process of its
// own: the test starts this assembly again through Main, which runs that one test there.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using API;
using BepInEx;
using BepInEx.Bootstrap;
using BetrValheim.UI;
using BetterOrganisationBetrValheimCompat;
using ChestCategories.Features;
using HarmonyLib;
using UnityEngine;
using Xunit;

public abstract class Session
{
    private static bool _inSession;

    /// <summary>What the session printed: every plug-in's log lines and the HUD's messages.</summary>
    protected static StringWriter Output;

    public static int Main(string[] args)
    {
        _inSession = true;
        Type test = typeof(Session).Assembly.GetType(args[0]);
        try
        {
            test.GetMethod(args[1]).Invoke(Activator.CreateInstance(test), null);
            return 0;
        }
        catch (TargetInvocationException e)
        {
            Console.Error.WriteLine(Output + Environment.NewLine + e.InnerException);
            return 1;
        }
    }

    /// <summary>
    /// Runs body in a new session: the loader loads the chest mod, BetrValheim, the plug-in and
    /// the drawers mod, as asked, and one frame runs, so each plug-in is awake and started.
    /// </summary>
    protected void Run(Action body, bool drawers = true, bool betrValheim = true, [CallerMemberName] string test = "")
    {
        if (!_inSession)
        {
            var start = new ProcessStartInfo(Environment.ProcessPath, $"exec \"{typeof(Session).Assembly.Location}\" {GetType().FullName} {test}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using Process session = Process.Start(start);
            var error = session.StandardError.ReadToEndAsync();
            string output = session.StandardOutput.ReadToEnd();
            Assert.True(session.WaitForExit(60000) && session.ExitCode == 0, error.Result + output);
            return;
        }
        Output = new StringWriter();
        Console.SetOut(Output);
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        Player.m_localPlayer = new Player();
        MessageHud.instance = new MessageHud();
        Load("ChestCategories");
        if (betrValheim) Load("BetrValheim");
        Load("BetterOrganisationBetrValheimCompat");
        if (drawers) Load("kg_ItemDrawers");
        MonoBehaviour.RunFrame();
        body();
    }

    protected static void Load(string mod) => Chainloader.Load(Path.Combine(AppContext.BaseDirectory, "plugins", mod + ".dll"));

    protected static void Frame(float seconds)
    {
        Time.unscaledTime += seconds;
        MonoBehaviour.RunFrame();
    }

    protected static void Destroy() => UnityEngine.Object.Destroy(Chainloader.PluginInfos[Plugin.ModGuid].Instance);

    /// <summary>The names of the methods that the plug-in has patched.</summary>
    protected static string[] Patched() => Harmony.GetAllPatchedMethods()
        .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.ModGuid)).Select(m => m.Name).OrderBy(n => n).ToArray();

    protected static string[] Messages() => Output.ToString().Split(Environment.NewLine).Where(l => l.StartsWith("[MessageHud")).ToArray();

    protected static List<ItemDrop.ItemData> Inventory => Player.m_localPlayer.GetInventory().GetAllItems();

    protected static ItemDrop.ItemData Item(string prefab, int stack, int quality = 1, bool favourite = false)
    {
        var item = new ItemDrop.ItemData { m_dropPrefab = new GameObject(prefab), m_stack = stack, m_quality = quality };
        Inventory.Add(item);
        ItemFavorites.SetFavorite(item, favourite);
        return item;
    }

    protected static ItemDrawers_API.Drawer Drawer(string prefab, int amount, int quality, int freeSpace, float distance)
    {
        var drawer = new ItemDrawers_API.Drawer { Prefab = prefab, Amount = amount, Quality = quality, FreeSpace = freeSpace, Position = new Vector3(distance, 0, 0) };
        ItemDrawers_API.Drawers.Add(drawer);
        return drawer;
    }

    protected static Chest Chest(string prefab, float distance)
    {
        var chest = new Chest { Position = new Vector3(distance, 0, 0) };
        chest.Inventory.AddItem(new ItemDrop.ItemData { m_dropPrefab = new GameObject(prefab) });
        StashService.Chests.Add(chest);
        return chest;
    }

    protected static void Stash() => StashService.StashAll();

    protected static string ConfigImages => Path.Combine(Paths.ConfigPath, "BetrValheim");

    /// <summary>Puts an image into config/BetrValheim; an empty file is no image.</summary>
    protected static void Image(string name, bool empty = false)
    {
        Directory.CreateDirectory(ConfigImages);
        File.WriteAllBytes(Path.Combine(ConfigImages, name), empty ? Array.Empty<byte>() : new byte[] { 0x89, 0x50, 0x4E, 0x47 });
    }

    protected static void BuildLoadingScreen() => LoadingScreen.Build(new Hud());
}
