/*
 * Each test runs as its own session through Run, with the chest mod, BetrValheim, the plug-in and
 * the drawers mod loaded and one frame run. Image files written into the config folder's
 * BetrValheim directory, or left out, decide which sprite fills each loading-screen slot and
 * whether _missing stays set.
 */
using System.IO;
using BetrValheim.UI;
using UnityEngine;
using Xunit;

public class LoadingScreenTests : Session
{
    [Fact]
    public void LoadingScreenTakesTheConfigFolderImages() => Run(() =>
    {
        Image("loading_background.jpg");
        Image("loading_logo.png");
        BuildLoadingScreen();
        Assert.Equal(Path.Combine(ConfigImages, "loading_background.jpg"), LoadingScreen._backgroundSprite.name);
        Assert.Equal(Path.Combine(ConfigImages, "loading_logo.png"), LoadingScreen._logoSprite.name);
        Assert.False(LoadingScreen._missing);
    });

    [Fact]
    public void ModFolderFillsOnlyAnEmptySlot() => Run(() =>
    {
        // The logo slot is filled before the build, as BetrValheim's own image would be, and no
        // config image is written. The background then still comes from a loading_background.jpg
        // outside the config folder, while the logo is left alone.
        LoadingScreen._logoSprite = new Sprite { name = "BetrValheim's own" };
        BuildLoadingScreen();
        Assert.Equal("loading_background.jpg", Path.GetFileName(LoadingScreen._backgroundSprite.name));
        Assert.NotEqual(ConfigImages, Path.GetDirectoryName(LoadingScreen._backgroundSprite.name));
        Assert.Equal("BetrValheim's own", LoadingScreen._logoSprite.name);
        Assert.False(LoadingScreen._missing);
    });

    [Fact]
    public void ConfigImageLoadsOnceAndMissingStaysWhileASlotIsEmpty() => Run(() =>
    {
        Image("loading_background.jpg");
        // A config file that is no image leaves the slot empty: the mod's folder is not read for it.
        Image("loading_logo.png", empty: true);
        BuildLoadingScreen();
        BuildLoadingScreen();
        // There are two builds but only one "Using" line, so the second build does not read the
        // config image again.
        Assert.Single(Output.ToString().Split('\n'), l => l.Contains("Using config/BetrValheim/loading_background.jpg"));
        Assert.Null(LoadingScreen._logoSprite);
        Assert.True(LoadingScreen._missing);
    });

    [Fact]
    public void InstallIsRetriedUntilBetrValheimAppears() => Run(() =>
    {
        Image("loading_logo.png");
        // Run was told to leave BetrValheim out, so it arrives only after the first frame. The
        // frame two seconds later gives the plug-in's Update its next chance to install.
        Load("BetrValheim");
        Frame(2f);
        BuildLoadingScreen();
        Assert.Contains("logo=" + Path.Combine(ConfigImages, "loading_logo.png"), Output.ToString());
    }, betrValheim: false);
}
