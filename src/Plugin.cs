/*
 * Registers the add-on with the plugin loader. It requires the chest-sorting mod as a hard
 * dependency and the drawer API as a soft one. At startup it resolves everything by reflection
 * through Compat.Bind, and only then hooks the chest stash routine with a prefix, postfix and
 * finalizer, plus an optional hook on the text lookup and one on the HUD's messages. If binding
 * fails nothing is patched, so the stash routine keeps its own behaviour.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace BetterOrganisationBetrValheimCompat
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("com.chestcategories.valheim", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.jalvatec.solbero.betrvalheimdrawerbridge", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("kg.ItemDrawers", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.jalvatec.betterorganisation.betrvalheimcompat";
        public const string ModName = "Better Organisation - ItemDrawers Compat";
        public const string ModVersion = "0.8.6.2-itemdrawers-api-summary";
        internal static BepInEx.Logging.ManualLogSource Log;
        private Harmony _harmony;

        private void Start()
        {
            try
            {
                if (!Compat.Bind())
                {
                    Logger.LogError(ModName + " could not bind Better Organisation + API.ItemDrawers_API; StashAll is left untouched.");
                    return;
                }
                _harmony ??= new Harmony(ModGuid);
                // The postfix and finalizer both clear the per-call counters, so state set in the
                // prefix does not carry into the next stash, even when the original routine
                // throws.
                _harmony.Patch(
                    Compat.StashAllMethod,
                    prefix: new HarmonyMethod(typeof(Compat), nameof(Compat.StashAllPrefix)),
                    postfix: new HarmonyMethod(typeof(Compat), nameof(Compat.StashAllPostfix)),
                    finalizer: new HarmonyMethod(typeof(Compat), nameof(Compat.StashAllFinalizer)));
                if (Compat.LocTMethod != null)
                {
                    _harmony.Patch(Compat.LocTMethod, prefix: new HarmonyMethod(typeof(Compat), nameof(Compat.LocTPrefix)));
                }
                // Every ShowMessage overload that takes a string parameter gets the same prefix.
                foreach (var m in typeof(MessageHud)
                    .GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .Where(m => m.Name == "ShowMessage" &&
                                m.GetParameters().Any(p => p.ParameterType == typeof(string))))
                {
                    _harmony.Patch(m, prefix: new HarmonyMethod(
                        typeof(Compat), nameof(Compat.MessageHudShowMessagePrefix)));
                }
                Logger.LogInfo(ModName + " " + ModVersion + " active: matching ItemDrawers API drawers first, then Better Organisation chests.");
            }
            catch (Exception e)
            {
                Logger.LogError(ModName + " initialisation failed: " + Root(e));
            }
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchAll(ModGuid);
        }

        /// <summary>
        /// Reflection Invoke wraps thrown exceptions; this strips nested TargetInvocationException
        /// layers so logs show the inner cause, and returns the input itself when it is not
        /// wrapped.
        /// </summary>
        internal static Exception Root(Exception e)
        {
            while (e is TargetInvocationException tie && tie.InnerException != null) e = tie.InnerException;
            return e;
        }
    }
}
