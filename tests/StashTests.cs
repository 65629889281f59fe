using System;
using BepInEx.Bootstrap;
using BetterOrganisationBetrValheimCompat;
using ChestCategories;
using HarmonyLib;
using Xunit;

public class StashTests : Session
{
    [Fact]
    public void DrawersFillFirstWithTheSummaryAndTheChestPassSkipped() => Run(() =>
    {
        Item("Wood", 30);
        var drawer = Drawer("Wood", 5, 1, 100, 3);
        var chest = Chest("Wood", 2);
        Stash();
        Assert.Empty(Inventory);
        Assert.Equal(35, drawer.Amount);
        Assert.Equal(1, chest.Inventory.GetAllItems()[0].m_stack);
        Assert.Equal(new[] { "[MessageHud Center] Stashed 30 items into Wood" }, Messages());
    });

    [Fact]
    public void NothingStashedTextBecomesTheDrawerCount() => Run(() =>
    {
        // Resin is left over, so the chest pass runs; no chest takes it, so it shows its "nothing" text.
        Item("Wood", 10);
        Item("Resin", 4);
        Drawer("Wood", 0, 1, 100, 3);
        Stash();
        // The same text reaching the HUD without Loc.T's patch, as when that lookup is inlined.
        new Harmony("tests").Unpatch(typeof(Loc).GetMethod("T"), HarmonyPatchType.Prefix, Plugin.ModGuid);
        Item("Wood", 7);
        Stash();
        Assert.Equal(new[] { "[MessageHud Center] Stashed 10 items into 1 drawer", "[MessageHud Center] Stashed 7 items into 1 drawer" }, Messages());
    });

    [Fact]
    public void DrawerChoice() => Run(() =>
    {
        // Nearest first, and names match ignoring case.
        var far = Drawer("Wood", 0, 1, 100, 9);
        var near = Drawer("WOOD", 0, 1, 100, 3);
        // A drawer holding another quality is skipped; an empty one takes any.
        var otherQuality = Drawer("Stone", 5, 2, 100, 1);
        var empty = Drawer("Stone", 0, 1, 100, 4);
        // A full drawer is skipped, and free space caps what goes in.
        var full = Drawer("Resin", 3, 1, 0, 1);
        var small = Drawer("Resin", 0, 1, 4, 2);
        Item("Wood", 10);
        Item("Stone", 6, quality: 3);
        Item("Resin", 10);
        Stash();
        Assert.Equal((0, 10), (far.Amount, near.Amount));
        Assert.Equal((5, 6, 3), (otherQuality.Amount, empty.Amount, empty.Quality));
        Assert.Equal((3, 4), (full.Amount, small.Amount));
        Assert.Equal(6, Assert.Single(Inventory).m_stack);
    });

    [Fact]
    public void FailedRemovalRollsTheDrawerBackAndIsNotCounted() => Run(() =>
    {
        var drawer = Drawer("Wood", 0, 1, 100, 3);
        Item("Wood", 10);
        new Harmony("tests").Patch(typeof(Inventory).GetMethod("RemoveItem"), prefix: new HarmonyMethod(typeof(StashTests), nameof(Refuse)));
        Stash();
        Assert.Equal((0, 100), (drawer.Amount, drawer.FreeSpace));
        Assert.Contains("inventory removal failed after adding 10 x Wood", Output.ToString());
        Assert.Equal(new[] { "[MessageHud Center] Nothing to stash" }, Messages());
    });

    /// <summary>The game refuses the removal, as when the inventory changed under the call.</summary>
    private static bool Refuse(ref bool __result)
    {
        __result = false;
        return false;
    }

    [Fact]
    public void FavouritesStay() => Run(() =>
    {
        var coins = Item("Coins", 50, favourite: true);
        var coinDrawer = Drawer("Coins", 0, 1, 100, 3);
        Item("Wood", 10);
        Drawer("Wood", 0, 1, 100, 3);
        Stash();
        Assert.Equal((50, 0), (coins.m_stack, coinDrawer.Amount));
        Assert.Equal(new[] { "[MessageHud Center] Stashed 10 items into Wood" }, Messages());
    });

    [Fact]
    public void SummaryNoneHidesTheSummary() => Run(() =>
    {
        ModConfig.Summary.Value = "None";
        var drawer = Drawer("Wood", 0, 1, 100, 3);
        Item("Wood", 10);
        Stash();
        Assert.Equal(10, drawer.Amount);
        Assert.Empty(Messages());
    });

    [Fact]
    public void RangeIsClampedTo64AndDefaultsTo15() => Run(() =>
    {
        ModConfig.Range.Value = 100f;
        var at60 = Drawer("Wood", 0, 1, 5, 60);
        var at70 = Drawer("Wood", 0, 1, 100, 70);
        Item("Wood", 10);
        Stash();
        Assert.Equal((5, 0), (at60.Amount, at70.Amount));
        // Without the chest mod's plug-in its setting cannot be read.
        Chainloader.PluginInfos.Remove("com.chestcategories.valheim");
        var at14 = Drawer("Wood", 0, 1, 2, 14);
        var at16 = Drawer("Wood", 0, 1, 100, 16);
        Stash();
        Assert.Equal((2, 0), (at14.Amount, at16.Amount));
    });

    [Fact]
    public void FinalizerClearsTheCountersWhenStashAllThrows() => Run(() =>
    {
        Item("Wood", 10);
        Item("Resin", 4);
        Drawer("Wood", 0, 1, 100, 3);
        // With no HUD the chest pass fails on its message.
        MessageHud.instance = null;
        Assert.Throws<NullReferenceException>(Stash);
        Assert.Equal("Nothing to stash", Loc.T("msg_stash_none"));
    });
}
