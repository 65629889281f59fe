/*
 * Binds by reflection to the chest-sorting mod and the drawer API, then runs a drawer pass ahead
 * of the chest stash. The prefix gets the player's stashable items and lists drawers within the
 * chest mod's range, nearest first. For each item it adds to drawers assigned to that prefab with
 * matching quality and free space, removing the same amount from the inventory. It then re-reads
 * the stashable list: if nothing non-favourite remains, it shows its own summary and skips the
 * chest pass; otherwise the chest pass runs. Per-call counters set here feed the text lookup hook,
 * and the postfix and finalizer clear them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BetterOrganisationBetrValheimCompat
{
    internal static class Compat
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        /// <summary>
        /// Assigned prefab names of drawers that received items in the current stash call. Names
        /// compare ignoring case, so one name is counted once however many drawers hold it; the set
        /// is used only to name a single destination in the summary.
        /// </summary>
        static readonly HashSet<string> _drawerDestinationsThisCall = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static Type _apiType;
        private static Type _drawerType;
        private static MethodInfo _allInRange;
        /// <summary>
        /// Prefab and Amount are required by Bind. Quality, Position and FreeSpace may be missing,
        /// in which case quality is not checked, drawers keep API order, and space is treated as
        /// unbounded.
        /// </summary>
        private static FieldInfo _prefabField;
        private static FieldInfo _amountField;
        private static FieldInfo _qualityField;
        private static FieldInfo _positionField;
        private static FieldInfo _freeSpaceField;
        private static PropertyInfo _freeSpaceProperty;
        private static MethodInfo _add;
        private static MethodInfo _remove;
        private static MethodInfo _getStashableItems;
        private static MethodInfo _isFavorite;
        private static FieldInfo _summaryField;
        private static PropertyInfo _summaryProperty;
        internal static MethodInfo StashAllMethod;
        internal static MethodInfo LocTMethod;
        /// <summary>
        /// Counters for the stash call in progress: set by the prefix, read by the text lookup hook
        /// while the original routine runs, and zeroed again afterwards.
        /// </summary>
        private static int _movedThisCall;
        private static int _drawersThisCall;
        /// <summary>
        /// The chest mod's own msg_stash_none text, read in Bind before Loc.T is patched, so the
        /// message hook knows it when the text reaches the HUD without passing the lookup hook.
        /// </summary>
        private static string _stashNoneText;

        /// <summary>
        /// Finds the chest mod's assembly by name and the drawer API type by assembly-qualified
        /// name, caching members for later calls. Returns false when any member the drawer pass
        /// cannot run without is missing. Members for text, the summary setting, quality, position,
        /// free space and removal are optional and stay null when absent.
        /// </summary>
        internal static bool Bind()
        {
            Assembly boAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a =>
                string.Equals(a.GetName().Name, "ChestCategories", StringComparison.OrdinalIgnoreCase));
            if (boAssembly == null) return false;
            Type stashService = boAssembly.GetType("ChestCategories.Features.StashService", false);
            Type inventoryRules = boAssembly.GetType("ChestCategories.Features.InventoryRules", false);
            Type itemFavorites = boAssembly.GetType("ChestCategories.Features.ItemFavorites", false);
            Type loc = boAssembly.GetType("ChestCategories.Loc", false);
            Type modConfig = boAssembly.GetType("ChestCategories.ModConfig", false);
            if (stashService == null || inventoryRules == null || itemFavorites == null) return false;
            StashAllMethod = stashService.GetMethod("StashAll", Any, null, Type.EmptyTypes, null);
            _getStashableItems = inventoryRules.GetMethods(Any).FirstOrDefault(m =>
                m.Name == "GetStashableItems" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(Player));
            _isFavorite = itemFavorites.GetMethods(Any).FirstOrDefault(m =>
                m.Name == "IsFavorite" && m.ReturnType == typeof(bool) && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData));
            LocTMethod = loc?.GetMethod("T", Any, null, new[] { typeof(string) }, null);
            _stashNoneText = Translate("msg_stash_none");
            _summaryField = modConfig?.GetField("Summary", Any);
            _summaryProperty = modConfig?.GetProperty("Summary", Any);

            _apiType = Type.GetType("API.ItemDrawers_API, kg_ItemDrawers", false);
            _drawerType = _apiType?.GetNestedType("Drawer", BindingFlags.Public | BindingFlags.NonPublic);
            if (_apiType == null || _drawerType == null) return false;
            _allInRange = _apiType.GetMethod("AllDrawersInRange", BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(Vector3), typeof(float) }, null);
            _prefabField = _drawerType.GetField("Prefab", Any);
            _amountField = _drawerType.GetField("Amount", Any);
            _qualityField = _drawerType.GetField("Quality", Any);
            _positionField = _drawerType.GetField("Position", Any);
            _freeSpaceField = _drawerType.GetField("FreeSpace", Any);
            _freeSpaceProperty = _drawerType.GetProperty("FreeSpace", Any);
            // Prefers an Add taking amount and quality and falls back to an amount-only overload;
            // InvokeAdd picks the call shape by parameter count.
            _add = _drawerType.GetMethods(Any).FirstOrDefault(m => m.Name == "Add" && ParametersAre(m, typeof(int), typeof(int)))
                ?? _drawerType.GetMethods(Any).FirstOrDefault(m => m.Name == "Add" && ParametersAre(m, typeof(int)));
            _remove = _drawerType.GetMethods(Any).FirstOrDefault(m => m.Name == "Remove" && ParametersAre(m, typeof(int)));

            // Logs what was found before the final check, so a failed bind still shows which
            // member was missing.
            Plugin.Log.LogInfo("Bound Better Organisation: " + Describe(StashAllMethod));
            Plugin.Log.LogInfo("Bound BO stash filter: " + Describe(_getStashableItems));
            Plugin.Log.LogInfo("Bound BO favourite check: " + Describe(_isFavorite));
            Plugin.Log.LogInfo("Bound ItemDrawers API: " + _apiType.AssemblyQualifiedName);
            Plugin.Log.LogInfo("ItemDrawers API AllDrawersInRange: " + Describe(_allInRange));
            Plugin.Log.LogInfo("ItemDrawers API Drawer: Prefab=" + (_prefabField != null) +
                ", Amount=" + (_amountField != null) + ", Quality=" + (_qualityField != null) +
                ", FreeSpace=" + (_freeSpaceField != null || _freeSpaceProperty != null) +
                ", Add=" + Describe(_add) + ", Remove=" + Describe(_remove));
            return StashAllMethod != null && _getStashableItems != null && _isFavorite != null &&
                _allInRange != null && _prefabField != null && _amountField != null && _add != null;
        }

        /// <summary>
        /// Harmony prefix: returning true lets the original chest stash run, and false skips it.
        /// Every early exit (no player, no inventory, nothing stashable, no drawers) returns true,
        /// so the chest pass then runs unchanged.
        /// </summary>
        internal static bool StashAllPrefix()
        {
            // Cleared here as well as after the call, so an earlier call cannot leave stale counts
            // for the text hook.
            _movedThisCall = 0;
            _drawersThisCall = 0;
            _drawerDestinationsThisCall.Clear();
            Player player = Player.m_localPlayer;
            if (player == null) return true;
            Inventory inventory = player.GetInventory();
            if (inventory == null) return true;
            List<ItemDrop.ItemData> stashable = GetStashable(player);
            if (stashable == null || stashable.Count == 0) return true;
            object[] drawers = NearbyDrawers(player.transform.position, BetterOrganisationRange());
            if (drawers.Length == 0) return true;

            HashSet<object> usedDrawers = new HashSet<object>();
            foreach (ItemDrop.ItemData source in stashable)
            {
                // Favourites are skipped, and so is any item whose favourite check threw, because
                // FavoriteOrUnsafe reports true on failure.
                if (source == null || source.m_stack <= 0 || source.m_dropPrefab == null || FavoriteOrUnsafe(source)) continue;
                string prefabName = source.m_dropPrefab.name;
                if (string.IsNullOrEmpty(prefabName)) continue;
                // Quality below 1 is raised to 1 so it compares with drawer quality, which is
                // clamped the same way.
                int quality = Math.Max(1, source.m_quality);
                int remaining = source.m_stack;

                // Drawers are already sorted nearest first, so the closest matching drawer fills
                // before farther ones.
                foreach (object drawer in drawers)
                {
                    if (remaining <= 0) break;
                    try
                    {
                        string assigned = _prefabField.GetValue(drawer) as string;
                        int drawerAmount = SafeInt(_amountField.GetValue(drawer), 0);
                        int drawerQuality = _qualityField == null ? quality : Math.Max(1, SafeInt(_qualityField.GetValue(drawer), 1));
                        if (!MatchesAssigned(assigned, prefabName)) continue;
                        // An empty drawer accepts any quality, while a drawer already holding
                        // items only takes the same quality; for example, a drawer with 5 items of
                        // quality 2 is skipped for a quality 3 stack. Without a Quality member,
                        // this check is skipped.
                        if (drawerAmount > 0 && _qualityField != null && drawerQuality != quality) continue;

                        int canFit = remaining;
                        // OptionalFreeSpace gives -1 for unknown (no cap), 0 for full (skip) or a
                        // positive limit. Example: 30 left and 20 free gives canFit 20, leaving 10
                        // for the next drawer.
                        int freeSpace = OptionalFreeSpace(drawer);
                        if (freeSpace == 0) continue;
                        if (freeSpace > 0) canFit = Math.Min(canFit, freeSpace);
                        if (canFit <= 0) continue;

                        // The drawer is filled before the inventory is reduced. If the removal
                        // then returns false, the same amount is taken back out of the drawer, and
                        // the loop moves on without counting it.
                        InvokeAdd(drawer, canFit, quality);
                        if (!inventory.RemoveItem(source, canFit))
                        {
                            TryRollback(drawer, canFit);
                            Plugin.Log.LogWarning(string.Format(
                                "BO ItemDrawers stash: inventory removal failed after adding {0} x {1}; drawer rollback attempted.",
                                canFit, prefabName));
                            continue;
                        }
                        remaining -= canFit;
                        _movedThisCall += canFit;
                        usedDrawers.Add(drawer);
                        if (!string.IsNullOrEmpty(assigned)) _drawerDestinationsThisCall.Add(assigned);
                    }
                    catch (Exception e)
                    {
                        // A throw for one drawer is logged, and the loop continues with the next
                        // drawer for the same item.
                        Plugin.Log.LogWarning("BO ItemDrawers stash: drawer add failed for " + prefabName + ": " + Plugin.Root(e).Message);
                    }
                }
            }

            // Counts distinct drawer objects that received items, not prefab names.
            _drawersThisCall = usedDrawers.Count;
            if (_movedThisCall <= 0) return true;

            // Reads the stashable list again after the drawer pass to decide whether anything is
            // left for the chest pass.
            List<ItemDrop.ItemData> remainingItems = GetStashable(player);
            if (remainingItems == null)
            {
                Plugin.Log.LogInfo(string.Format(
                    "BO ItemDrawers stash: moved {0} item(s) into {1} drawer(s); could not verify the remainder, so Better Organisation will still run.",
                    _movedThisCall, _drawersThisCall));
                return true;
            }
            // True when every remaining stashable item is empty, a favourite or failed its
            // favourite check, meaning the drawers took everything else the list held.
            bool drawersTookAll = !remainingItems.Any(i => i != null && i.m_stack > 0 && !FavoriteOrUnsafe(i));
            if (drawersTookAll)
            {
                string destination = DrawerDestinationSummary();
                ShowSuccessfulDrawerSummary(_movedThisCall, destination);
                Plugin.Log.LogInfo(string.Format(
                    "BO ItemDrawers stash: moved {0} item(s) into {1} drawer(s); all stashable items were handled by drawers, skipping Better Organisation chest pass.",
                    _movedThisCall, _drawersThisCall));
                Plugin.Log.LogInfo(string.Format(
                    "Combined stash summary: total={0}, drawers={1}, chests=0, destination={2}",
                    _movedThisCall, _movedThisCall, destination));
                // Skips the original chest stash; the postfix and finalizer still run and clear
                // the counters.
                return false;
            }
            Plugin.Log.LogInfo(string.Format(
                "BO ItemDrawers stash: moved {0} item(s) into {1} drawer(s); Better Organisation will handle the remainder.",
                _movedThisCall, _drawersThisCall));
            return true;
        }

        /// <summary>
        /// Runs after the stash routine whether or not the prefix skipped it, clearing the per-call
        /// state so the text hook stops replacing messages.
        /// </summary>
        internal static void StashAllPostfix()
        {
            _movedThisCall = 0;
            _drawersThisCall = 0;
            _drawerDestinationsThisCall.Clear();
        }

        /// <summary>
        /// Clears the same state when the routine throws, and returns the exception unchanged so it
        /// still propagates.
        /// </summary>
        internal static Exception StashAllFinalizer(Exception __exception)
        {
            _movedThisCall = 0;
            _drawersThisCall = 0;
            _drawerDestinationsThisCall.Clear();
            return __exception;
        }

        /// <summary>
        /// While drawer items have been moved in the current call, replaces the text for the
        /// msg_stash_none key with a drawer count; for example, 12 items into 2 drawers gives
        /// "Stashed 12 items into 2 drawers". Returning false skips the original lookup, and all
        /// other keys pass through to it.
        /// </summary>
        internal static bool LocTPrefix(string key, ref string __result)
        {
            if (_movedThisCall > 0 && string.Equals(key, "msg_stash_none", StringComparison.Ordinal))
            {
                __result = DrawerCountText();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Harmony prefix on MessageHud.ShowMessage: while drawer items have been moved in the
        /// current call, a message equal to the chest mod's msg_stash_none text becomes the same
        /// drawer count that LocTPrefix gives. Every other message passes unchanged.
        /// </summary>
        internal static void MessageHudShowMessagePrefix(ref string text)
        {
            if (_movedThisCall > 0 && _stashNoneText != null && string.Equals(text, _stashNoneText, StringComparison.Ordinal))
                text = DrawerCountText();
        }

        private static string DrawerCountText()
        {
            return _drawersThisCall == 1
                ? string.Format("Stashed {0} items into 1 drawer", _movedThisCall)
                : string.Format("Stashed {0} items into {1} drawers", _movedThisCall, _drawersThisCall);
        }

        /// <summary>
        /// Names the prefab when exactly one drawer and one name were used; otherwise gives a count
        /// such as "3 drawers". Two drawers with the same prefab give "2 drawers", because the
        /// drawer count exceeds one.
        /// </summary>
        private static string DrawerDestinationSummary()
        {
            if (_drawersThisCall <= 1 && _drawerDestinationsThisCall.Count == 1)
                return _drawerDestinationsThisCall.First();
            return _drawersThisCall == 1 ? "1 drawer" : _drawersThisCall + " drawers";
        }

        /// <summary>
        /// Builds the centre-screen message from the chest mod's translated template when one is
        /// available, with {0} as the count and {1} as the destination.
        /// </summary>
        private static void ShowSuccessfulDrawerSummary(int moved, string destination)
        {
            if (moved <= 0 || !SummaryMessagesEnabled()) return;
            string template = Translate("msg_stash_done_one") ?? "Stashed {0} items into {1}";
            string message;
            // A translated template with unusable placeholders makes string.Format throw, and the
            // built-in English template is used instead.
            try { message = string.Format(template, moved, destination); }
            catch { message = string.Format("Stashed {0} items into {1}", moved, destination); }
            try
            {
                if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message, 0, null, false, true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("BO ItemDrawers stash: success summary could not be shown: " + Plugin.Root(e).Message);
            }
        }

        /// <summary>
        /// Reads the chest mod's static Summary member, field first then property, and its Value by
        /// reflection. Only a value whose text is None, in any case, turns the message off; a
        /// missing setting, a null value or any failure leaves messages on.
        /// </summary>
        private static bool SummaryMessagesEnabled()
        {
            try
            {
                object summary = _summaryField?.GetValue(null);
                if (summary == null) summary = _summaryProperty?.GetValue(null, null);
                if (summary == null) return true;
                object value = summary.GetType().GetProperty("Value", Any)?.GetValue(summary, null);
                return value == null || !string.Equals(value.ToString(), "None", StringComparison.OrdinalIgnoreCase);
            }
            catch { return true; }
        }

        /// <summary>
        /// Calls the text lookup through reflection, so LocTPrefix also sees this call. Returns
        /// null when the method is missing or throws, so the caller uses its fallback text.
        /// </summary>
        private static string Translate(string key)
        {
            if (LocTMethod == null || string.IsNullOrEmpty(key)) return null;
            try { return LocTMethod.Invoke(null, new object[] { key }) as string; }
            catch { return null; }
        }

        /// <summary>
        /// Asks the chest mod for the items it would stash and keeps only the item objects. Null
        /// means the call failed or gave no sequence; callers treat that as unknown, not empty.
        /// </summary>
        private static List<ItemDrop.ItemData> GetStashable(Player player)
        {
            try
            {
                IEnumerable enumerable = _getStashableItems.Invoke(null, new object[] { player }) as IEnumerable;
                if (enumerable == null) return null;
                return enumerable.OfType<ItemDrop.ItemData>().ToList();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("BO ItemDrawers stash: GetStashableItems failed; drawers left untouched: " + Plugin.Root(e).Message);
                return null;
            }
        }

        /// <summary>
        /// Returns API drawers within range, sorted by squared distance to the origin; sqrMagnitude
        /// avoids a square root and keeps the same order. Drawers without a readable position get
        /// float.MaxValue and, because OrderBy is stable, follow in API order. Failures give an
        /// empty array, which makes the prefix let the chest pass run.
        /// </summary>
        private static object[] NearbyDrawers(Vector3 origin, float range)
        {
            try
            {
                IEnumerable enumerable = _allInRange.Invoke(null, new object[] { origin, range }) as IEnumerable;
                if (enumerable == null) return Array.Empty<object>();
                IEnumerable<object> drawers = enumerable.Cast<object>().Where(d => d != null);
                if (_positionField != null)
                {
                    drawers = drawers.OrderBy(d =>
                    {
                        try
                        {
                            object position = _positionField.GetValue(d);
                            if (position is Vector3 p) return (p - origin).sqrMagnitude;
                        }
                        catch { }
                        return float.MaxValue;
                    });
                }
                return drawers.ToArray();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("BO ItemDrawers stash: AllDrawersInRange failed: " + Plugin.Root(e).Message);
                return Array.Empty<object>();
            }
        }

        /// <summary>
        /// Returns true on a failed check, so an item whose favourite status is unknown stays in
        /// the inventory.
        /// </summary>
        private static bool FavoriteOrUnsafe(ItemDrop.ItemData item)
        {
            try { return Convert.ToBoolean(_isFavorite.Invoke(null, new object[] { item })); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("BO ItemDrawers stash: favourite check failed; item left untouched: " + Plugin.Root(e).Message);
                return true;
            }
        }

        /// <summary>
        /// Quality is passed only when the bound overload accepts it.
        /// </summary>
        private static void InvokeAdd(object drawer, int amount, int quality)
        {
            if (_add.GetParameters().Length == 2) _add.Invoke(drawer, new object[] { amount, quality });
            else _add.Invoke(drawer, new object[] { amount });
        }

        /// <summary>
        /// Without a bound Remove, or for a non-positive amount, nothing is undone. A throwing
        /// Remove is logged as an error and not rethrown.
        /// </summary>
        private static void TryRollback(object drawer, int amount)
        {
            if (_remove == null || amount <= 0) return;
            try { _remove.Invoke(drawer, new object[] { amount }); }
            catch (Exception e) { Plugin.Log.LogError("BO ItemDrawers stash: rollback failed: " + Plugin.Root(e).Message); }
        }

        /// <summary>
        /// The field takes precedence over the property, and negative readings become 0, so such a
        /// drawer counts as full. -1, meaning no cap, is returned only when neither member exists
        /// or reading one threw.
        /// </summary>
        private static int OptionalFreeSpace(object drawer)
        {
            try
            {
                if (_freeSpaceField != null) return Math.Max(0, SafeInt(_freeSpaceField.GetValue(drawer), 0));
                if (_freeSpaceProperty != null) return Math.Max(0, SafeInt(_freeSpaceProperty.GetValue(drawer, null), 0));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("BO ItemDrawers stash: FreeSpace read failed; treating API as unbounded: " + Plugin.Root(e).Message);
            }
            return -1;
        }

        /// <summary>
        /// Uses the chest mod's General Range setting, clamped to 2–64; for example, a setting of
        /// 100 gives 64. When the plugin or the entry is missing, or reading throws, it uses 15.
        /// </summary>
        private static float BetterOrganisationRange()
        {
            try
            {
                if (Chainloader.PluginInfos.TryGetValue("com.chestcategories.valheim", out var info) && info?.Instance != null)
                {
                    var defn = new ConfigDefinition("1 - General", "Range");
                    if (info.Instance.Config.TryGetEntry(defn, out ConfigEntry<float> entry))
                        return Mathf.Clamp(entry.Value, 2f, 64f);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("BO ItemDrawers stash: could not read Better Organisation Range; using 15m: " + Plugin.Root(e).Message);
            }
            return 15f;
        }

        /// <summary>
        /// A drawer with a null or empty prefab never matches, so items go only into drawers
        /// assigned to their prefab; names compare ignoring case.
        /// </summary>
        private static bool MatchesAssigned(string assigned, string prefabName)
        {
            if (string.IsNullOrEmpty(assigned) || string.IsNullOrEmpty(prefabName)) return false;
            return string.Equals(assigned, prefabName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Converts boxed numbers of any numeric type; null or unconvertible values give the
        /// fallback.
        /// </summary>
        private static int SafeInt(object value, int fallback)
        {
            try { return value == null ? fallback : Convert.ToInt32(value); } catch { return fallback; }
        }

        /// <summary>
        /// Requires an exact count and exact types in order, so Add(int) does not match a request
        /// for (int, int).
        /// </summary>
        private static bool ParametersAre(MethodInfo method, params Type[] types)
        {
            if (method == null) return false;
            ParameterInfo[] p = method.GetParameters();
            if (p.Length != types.Length) return false;
            for (int i = 0; i < p.Length; i++) if (p[i].ParameterType != types[i]) return false;
            return true;
        }

        /// <summary>
        /// Formats a signature for the bind log, or "&lt;missing&gt;" when the member was not
        /// found.
        /// </summary>
        private static string Describe(MethodInfo method)
        {
            if (method == null) return "<missing>";
            return method.DeclaringType.FullName + "." + method.Name + "(" +
                string.Join(", ", method.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name)) + ") -> " + method.ReturnType.Name;
        }
    }
}
