/*
 * Redirects the images for a loading screen found by reflection in a loaded assembly named
 * BetrValheim, so that files in the BepInEx config folder's BetrValheim subfolder are used first.
 * Install finds the screen type and its members, caches them in static fields, and patches Build
 * with a Harmony prefix. Before each Build, BuildPrefix fills the background and logo sprite
 * fields, preferring config files and otherwise loading from the BetrValheim assembly's own
 * folder. The plug-in calls Install in Awake and retries it from Update every two seconds until it
 * returns true.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BetterOrganisationBetrValheimCompat;

/// <summary>
/// Replaces BetrValheim's loading-background and logo lookup with images
/// from `config/BetrValheim`.
///
/// BetrValheim's own images remain fallbacks if a file is missing from
/// `config/BetrValheim`.  The custom image is loaded immediately before
/// BetrValheim builds the screen.
/// </summary>
internal static class BetrValheimLoadingScreenConfigRedirect
{
    /// <summary>
    /// Set only after the prefix has been patched in, so repeated calls from Update never patch
    /// Build twice.
    /// </summary>
    private static bool _installed;
    private static MethodInfo _load;
    private static FieldInfo _backgroundSprite;
    private static FieldInfo _logoSprite;
    /// <summary>
    /// Optional: unlike the other members it is not required for Install to succeed, and it is only
    /// written when present.
    /// </summary>
    private static FieldInfo _missing;
    /// <summary>
    /// Directory of the BetrValheim assembly, used as the fallback image folder when a config file
    /// is absent.
    /// </summary>
    private static string _originalFolder;
    /// <summary>
    /// Per-process latches: once a config image is loaded into its field, later Build calls keep
    /// that sprite instead of loading the file again.
    /// </summary>
    private static bool _customBackgroundApplied;
    private static bool _customLogoApplied;
    /// <summary>
    /// Shared by every failure path, so at most one warning is written in total, whichever step
    /// fails.
    /// </summary>
    private static bool _failureLogged;
    private static ManualLogSource _log;

    internal static bool Install(Harmony harmony, ManualLogSource log)
    {
        if (_installed) return true;
        if (harmony == null) return false;
        _log = log;

        try
        {
            var asm = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(
                    a.GetName().Name, "BetrValheim", StringComparison.OrdinalIgnoreCase));
            // BetrValheim may not be loaded yet; returning false lets Update try again later.
            if (asm == null) return false;

            var type = asm.GetType("BetrValheim.UI.LoadingScreen", throwOnError: false);
            // When the type is not at its expected full name, any type named LoadingScreen with
            // the same Build, Load and sprite-field shape is accepted instead.
            if (type == null)
            {
                try
                {
                    type = asm.GetTypes().FirstOrDefault(t =>
                        string.Equals(t.Name, "LoadingScreen", StringComparison.Ordinal) &&
                        AccessTools.Method(t, "Build", new[] { typeof(Hud) }) != null &&
                        AccessTools.Method(t, "Load", new[] { typeof(string), typeof(string) }) != null &&
                        AccessTools.Field(t, "_logoSprite") != null &&
                        AccessTools.Field(t, "_backgroundSprite") != null);
                }
                catch (ReflectionTypeLoadException e)
                {
                    // GetTypes can throw when some types fail to load; the types that did load are
                    // still searched.
                    type = e.Types.Where(t => t != null).FirstOrDefault(t =>
                        string.Equals(t.Name, "LoadingScreen", StringComparison.Ordinal) &&
                        AccessTools.Method(t, "Build", new[] { typeof(Hud) }) != null &&
                        AccessTools.Method(t, "Load", new[] { typeof(string), typeof(string) }) != null &&
                        AccessTools.Field(t, "_logoSprite") != null &&
                        AccessTools.Field(t, "_backgroundSprite") != null);
                }
            }

            if (type == null)
            {
                LogFailureOnce("BetrValheim LoadingScreen type was not found.");
                return false;
            }

            var build = AccessTools.Method(type, "Build", new[] { typeof(Hud) });
            _load = AccessTools.Method(type, "Load", new[] { typeof(string), typeof(string) });
            _backgroundSprite = AccessTools.Field(type, "_backgroundSprite");
            _logoSprite = AccessTools.Field(type, "_logoSprite");
            _missing = AccessTools.Field(type, "_missing");
            _originalFolder = Path.GetDirectoryName(asm.Location);

            if (build == null || _load == null || _backgroundSprite == null || _logoSprite == null)
            {
                LogFailureOnce("BetrValheim 4.58 loading-screen members were not found.");
                return false;
            }

            harmony.Patch(build,
                prefix: new HarmonyMethod(typeof(BetrValheimLoadingScreenConfigRedirect), nameof(BuildPrefix)));
            _installed = true;
            _log?.LogInfo(
                "[Loading Screen] Custom images enabled: config/BetrValheim with normal BetrValheim fallback.");
            return true;
        }
        catch (Exception e)
        {
            LogFailureOnce("BetrValheim loading-image patch failed: " + Root(e));
            return false;
        }
    }

    private static void BuildPrefix()
    {
        try
        {
            PrepareSprite("loading_background.jpg", _backgroundSprite, ref _customBackgroundApplied);
            PrepareSprite("loading_logo.png", _logoSprite, ref _customLogoApplied);
            // The missing flag is cleared only when both fields hold sprites, so a failed load of
            // either image leaves it as it was.
            if (_backgroundSprite.GetValue(null) is Sprite &&
                _logoSprite.GetValue(null) is Sprite)
                _missing?.SetValue(null, false);
        }
        catch (Exception e)
        {
            LogFailureOnce("Custom image could not be preloaded; using normal fallback: " + Root(e));
        }
    }

    /// <summary>
    /// With a config file present, the sprite comes only from that file; if Load returns no sprite,
    /// the field is left untouched and no fallback is tried. Without a config file, the original
    /// folder is used only while the field is still null. Example: with no loading_logo.png in
    /// config and an empty logo field, Load is called with the assembly folder and
    /// "loading_logo.png".
    /// </summary>
    private static void PrepareSprite(string name, FieldInfo field, ref bool customApplied)
    {
        if (field == null || _load == null) return;
        var configFolder = Path.Combine(Paths.ConfigPath, "BetrValheim");
        if (File.Exists(Path.Combine(configFolder, name)))
        {
            if (customApplied) return;
            var sprite = _load.Invoke(null, new object[] { configFolder, name }) as Sprite;
            if (sprite != null)
            {
                field.SetValue(null, sprite);
                customApplied = true;
                _log?.LogInfo("[Loading Screen] Using config/BetrValheim/" + name);
            }
            return;
        }

        if (field.GetValue(null) == null && !string.IsNullOrEmpty(_originalFolder))
        {
            var fallback = _load.Invoke(null, new object[] { _originalFolder, name }) as Sprite;
            if (fallback != null) field.SetValue(null, fallback);
        }
    }

    /// <summary>
    /// Load is called through reflection, so its exceptions arrive wrapped in
    /// TargetInvocationException; this unwraps nested wrappers to report the real cause.
    /// </summary>
    private static Exception Root(Exception e)
    {
        while (e is TargetInvocationException { InnerException: not null })
            e = e.InnerException;
        return e;
    }

    private static void LogFailureOnce(string message)
    {
        if (_failureLogged) return;
        _failureLogged = true;
        _log?.LogWarning("[Loading Screen] " + message);
    }
}

/// <summary>
/// The plug-in's loading-screen part: Awake sets the shared log and installs
/// the image redirect, and Update retries it until it succeeds.
/// </summary>
public sealed partial class Plugin : BaseUnityPlugin
{
    private bool _loadingScreenPatchInstalled;
    private float _nextLoadingScreenRetry;

    private void Awake()
    {
        // Set before Bind runs, because Compat logs through this static source while binding.
        Log = Logger;
        try
        {
            _harmony = new Harmony(ModGuid);
            // Install returns false when BetrValheim is not ready, which leaves the flag false so
            // Update keeps retrying.
            _loadingScreenPatchInstalled =
                BetrValheimLoadingScreenConfigRedirect.Install(_harmony, Logger);
        }
        catch (Exception e)
        {
            Logger.LogWarning("Loading-screen override could not initialise yet: " + e);
        }
    }

    private void Update()
    {
        // Unscaled time keeps the retry interval independent of the game's time scale; for
        // example, a failure at 10.0 seconds schedules the next attempt at 12.0.
        if (_loadingScreenPatchInstalled || Time.unscaledTime < _nextLoadingScreenRetry)
            return;
        _nextLoadingScreenRetry = Time.unscaledTime + 2f;

        try
        {
            // Creates the Harmony instance here if Awake threw before assigning it.
            _harmony ??= new Harmony(ModGuid);
            _loadingScreenPatchInstalled =
                BetrValheimLoadingScreenConfigRedirect.Install(_harmony, Logger);
        }
        catch (Exception e)
        {
            Logger.LogWarning("Loading-screen override retry failed: " + e);
        }
    }
}
