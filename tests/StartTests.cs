/*
 * Checks that the plug-in patches these four methods when every mod is present, with a prefix,
 * postfix and finalizer on StashAll, and that destroying it removes them all. Without the drawers
 * mod it patches nothing and logs that it could not bind.
 */
using BetterOrganisationBetrValheimCompat;
using ChestCategories.Features;
using HarmonyLib;
using Xunit;

public class StartTests : Session
{
    [Fact]
    public void AwakeAndStartPatchAndOnDestroyUnpatches() => Run(() =>
    {
        Assert.Equal(new[] { "Build", "ShowMessage", "StashAll", "T" }, Patched());
        Patches stashAll = Harmony.GetPatchInfo(typeof(StashService).GetMethod("StashAll"));
        Assert.Equal((1, 1, 1), (stashAll.Prefixes.Count, stashAll.Postfixes.Count, stashAll.Finalizers.Count));
        Destroy();
        Assert.Empty(Patched());
    });

    [Fact]
    public void WithoutTheDrawersModNothingIsPatched() => Run(() =>
    {
        Assert.Empty(Patched());
        Assert.Contains("could not bind Better Organisation + API.ItemDrawers_API", Output.ToString());
    }, drawers: false, betrValheim: false);
}
