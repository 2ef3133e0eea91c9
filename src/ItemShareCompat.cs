/*
 * When any of the listed plugin GUIDs is loaded, puts one shared prefix on every static
 * CreatePickupDroplet and CreatePickup overload of the two pickup controllers. The prefix scans
 * each call argument for a PickupIndex, either passed directly or held in pickup-related members.
 * It skips the original call when that index belongs to a DeadlockStore item or to the Souls item.
 * The set of blocked indices is built on the first check that finds any of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace GalbeZa {
/// <summary>
/// When an item-sharing plugin is loaded, keeps Curiosity Shop items from being dropped as pickups.
/// The check covers every known GUID of those plugins.
/// </summary>
internal static class ItemShareCompat {
    static readonly string[] Guids = { "com.majai.itemshare", "com.itemsharefix", "com.majai.pickupshareapi" };
    static HashSet<PickupIndex> blocked;

    internal static bool Active { get; private set; }

    internal static void Install(string harmonyId) {
        string[] present = Guids.Where(g => Chainloader.PluginInfos.ContainsKey(g)).ToArray();
        // With none of the plugins present, nothing is patched and Active stays false.
        if (present.Length == 0) return;
        Active = true;

        Harmony harmony = new Harmony(harmonyId);
        HarmonyMethod guard = new HarmonyMethod(typeof(ItemShareCompat), nameof(Prefix));
        int patched = 0;
        // Each overload is patched on its own, so a failure is logged while the remaining
        // overloads still get the guard; patched counts only the successes.
        foreach (MethodInfo m in typeof(PickupDropletController).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Where(m => m.Name == "CreatePickupDroplet")) {
            try { harmony.Patch(m, prefix: guard); patched++; }
            catch (Exception e) { SevenAssets.Log.LogWarning("ItemShare patch: " + m + " " + e.Message); }
        }
        foreach (MethodInfo m in typeof(GenericPickupController).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Where(m => m.Name == "CreatePickup")) {
            try { harmony.Patch(m, prefix: guard); patched++; } catch (Exception e) { SevenAssets.Log.LogWarning("ItemShare patch: " + m + " " + e.Message); }
        }
        SevenAssets.Log.LogInfo("ItemShare compatibility patch ON (" + string.Join(", ", present) + "): Curiosity Shop items can't be dropped as pickups (" + patched + " methods guarded).");
    }

    static bool IsShopPickup(PickupIndex index) {
        // The set is cached only once it holds at least one index. An empty result returns false
        // without caching, so a later call tries again, for example before the store items have
        // indices.
        if (blocked == null) {
            HashSet<PickupIndex> set = new HashSet<PickupIndex>();
            foreach (DeadlockItem item in DeadlockStore.Items) if (item.def && item.def.itemIndex != ItemIndex.None) set.Add(PickupCatalog.FindPickupIndex(item.def.itemIndex));
            if (DeadlockStore.Souls && DeadlockStore.Souls.itemIndex != ItemIndex.None) set.Add(PickupCatalog.FindPickupIndex(DeadlockStore.Souls.itemIndex));
            // Drops PickupIndex.none in case a lookup produced it, so an empty pickup is never
            // blocked.
            set.Remove(PickupIndex.none);
            if (set.Count == 0) return false;
            blocked = set;
        }
        return blocked.Contains(index);
    }

    /// <summary>
    /// Returning false skips the original method, so no pickup is created; the first matching
    /// argument decides. Any exception during the scan is logged, and the call then proceeds as
    /// normal.
    /// </summary>
    static bool Prefix(object[] __args, MethodBase __originalMethod) {
        try {
            foreach (object arg in __args) {
                PickupIndex? pickup = Extract(arg, 0);
                if (pickup.HasValue && pickup.Value != PickupIndex.none && IsShopPickup(pickup.Value)) {
                    SevenAssets.Log.LogWarning("ItemShare patch: blocked a Curiosity Shop item from being dropped (" + __originalMethod.Name + ", pickup " + pickup.Value + ").");
                    return false;
                }
            }
        } catch (Exception e) { SevenAssets.Log.LogWarning("ItemShare patch check failed: " + e.Message); }
        return true;
    }

    /// <summary>Finds a PickupIndex in an argument, directly or through its pickup members, up to two levels deep.</summary>
    static PickupIndex? Extract(object arg, int depth) {
        // Depth 0 is the argument itself; members are followed two levels below it, and anything
        // deeper returns null.
        if (arg == null || depth > 2) return null;
        if (arg is PickupIndex index) return index;
        Type t = arg.GetType();
        // Primitives, enums, strings and Unity objects are not searched, which keeps reflection
        // off engine objects.
        if (t.IsPrimitive || t.IsEnum || arg is string || arg is UnityEngine.Object) return null;
        foreach (PropertyInfo p in t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)) {
            // Indexers are skipped because reading them needs index arguments.
            if (p.GetIndexParameters().Length != 0) continue;
            // Only members typed PickupIndex or whose name contains "pickup" in any letter case
            // are followed.
            if (p.PropertyType != typeof(PickupIndex) && !p.Name.ToLowerInvariant().Contains("pickup")) continue;
            object value;
            // A getter that throws is skipped, and the search moves on to the next member.
            try { value = p.GetValue(arg); } catch { continue; }
            PickupIndex? nested = Extract(value, depth + 1);
            if (nested.HasValue) return nested;
        }
        foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)) {
            if (f.FieldType != typeof(PickupIndex) && !f.Name.ToLowerInvariant().Contains("pickup")) continue;
            PickupIndex? nested = Extract(f.GetValue(arg), depth + 1);
            if (nested.HasValue) return nested;
        }
        return null;
    }
}
}
