/*
 * Registers custom mushroom items through ItemManager and gets their prefabs into the game's
 * prefab list. A prefix on FejdStartup.Awake runs the registration once: it finds each
 * ShroomDefinitions source prefab in the ObjectDB prefab, wraps it in an ItemManager.Item with
 * station, level and materials from RecipeManager, and records the item and prefab in PatchUtils'
 * static collections. A ZNetScene.Awake prefix then appends the recorded prefabs to the scene's
 * list, so registration has to run first. Further patches on ObjectDB.Awake and CopyOtherDB call a
 * shared helper, and a spawn postfix refreshes the player's known recipes.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RavenwoodRestorations.Shrooms;

/// <summary>
/// Mushroom registration on earliest possible game startup (FejdStartup.Awake).
/// </summary>
[HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.Awake))]
internal static class FejdStartupAwakePatch {
  /// <summary>
  /// Set only after a successful pass, so a missing ObjectDB lets a later FejdStartup.Awake retry,
  /// while success prevents duplicate items and prefab entries.
  /// </summary>
  private static bool _initialized;

  /// <summary>
  /// First priority puts this prefix ahead of other prefixes on the same method.
  /// </summary>
  [HarmonyPriority(Priority.First)]
  // ReSharper disable once InconsistentNaming
  // ReSharper disable once UnusedType.Local
  private static void Prefix(FejdStartup __instance) {
    if (_initialized) {
      return;
    }

    // Reads the ObjectDB component from the prefab FejdStartup references, not from a live
    // instance.
    ObjectDB odbPrefab = __instance.m_objectDBPrefab.GetComponent<ObjectDB>();
    if (!odbPrefab) {
      RavenwoodRestorationsPlugin.RavenwoodRestorationsLogger.LogError(
          "Failed to get ObjectDB from FejdStartup!");
      return;
    }

    PatchUtils.CreateShroomsWithItemManager(odbPrefab);
    _initialized = true;
  }
}

/// <summary>
/// This patch and the CopyOtherDB one below route to the same PatchUtils helper.
/// </summary>
[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
internal static class ObjectDBAwakePatch {
  [HarmonyPriority(Priority.Last)]
  // ReSharper disable once InconsistentNaming
  private static void Prefix(ObjectDB __instance) => PatchUtils.Patch_ObjectDBInitPrefix(__instance);
}

[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
internal static class ObjectDBCopyOtherDBPatch {
  [HarmonyPriority(Priority.Last)]
  // ReSharper disable once InconsistentNaming
  private static void Prefix(ObjectDB __instance) => PatchUtils.Patch_ObjectDBInitPrefix(__instance);
}

[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
internal static class ZNetSceneAwakePatch {
  // ReSharper disable once InconsistentNaming
  private static void Prefix(ZNetScene __instance) => PatchUtils.Patch_ZNetSceneAwake(__instance);
}

/// <summary>
/// Guarantee crafting knowledge sync after spawn.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
internal static class PlayerOnSpawnedPatch {
  // ReSharper disable once InconsistentNaming
  private static void Postfix(Player __instance) => __instance.UpdateKnownRecipesList();
}

/// <summary>
/// Shared state and helpers for the mushroom patches: CreateShroomsWithItemManager fills Prefabs
/// and ShroomItems, and Patch_ZNetSceneAwake reads Prefabs.
/// </summary>
internal static class PatchUtils {
  /// <summary>
  /// Creates the mushroom items via ItemManager.
  /// </summary>
  internal static void CreateShroomsWithItemManager(ObjectDB objectDB) {
    // The counts feed only the closing debug log.
    int createdCount = 0;
    int failedCount = 0;

    // Main loop for custom mushroom registration
    foreach (ShroomDef shroomDef in ShroomDefinitions.Shrooms) {
      // Find the source prefab
      GameObject? sourcePrefab = objectDB.m_items.Find(x => x.name == shroomDef.SourcePrefabName);
      // A missing source prefab yields no item for that id; it is counted as failed and the loop
      // moves on.
      if (!sourcePrefab) {
        RavenwoodRestorationsPlugin.RavenwoodRestorationsLogger.LogWarning(
            $"Source prefab '{shroomDef.SourcePrefabName}' not found in ObjectDB for {shroomDef.ShroomId}. Skipping this class.");
        failedCount++;
        continue;
      }

      // Verify the source prefab has an ItemDrop component
      if (!sourcePrefab!.GetComponent<ItemDrop>()) {
        RavenwoodRestorationsPlugin.RavenwoodRestorationsLogger.LogWarning(
            $"Source prefab '{shroomDef.SourcePrefabName}' has no ItemDrop component for {shroomDef.ShroomId}. Skipping this class.");
        failedCount++;
        continue;
      }

      ItemManager.Item shroomItem = new(sourcePrefab!, false);
      shroomItem.Configurable = ItemManager.Configurability.Full;

      // The station and its level come from the recipe config; with none, the RationStation at level 1.
      RecipeManager.ShroomRecipeConfig? stationConfig = RecipeManager.GetRecipeConfig(shroomDef.ShroomId);
      // With the shipped defaults both Blue and Yellow resolve to RationStation at level 1.
      string station = stationConfig?.CraftingStation ?? "RationStation";
      shroomItem.Crafting.Add(station, stationConfig?.StationLevel ?? 1);
      RavenwoodRestorationsPlugin.RavenwoodRestorationsLogger.LogDebug(
          $"Added crafting station '{station}' for {sourcePrefab.name}");

      // Configure the recipe using RecipeManager
      SetupShroomRecipe(shroomItem, shroomDef.ShroomId);

      RavenwoodRestorationsPlugin.RavenwoodRestorationsLogger.LogDebug(
          $"Recipe setup complete for {sourcePrefab.name} with {shroomItem.RequiredItems.Requirements.Count} requirements");

      // Example: ShroomId.Blue becomes the key "Blue_Mushroom"; a repeated id would overwrite the
      // earlier dictionary entry.
      string itemId = $"{shroomDef.ShroomId}_Mushroom";

      ShroomItems[itemId] = shroomItem;
      // Prefabs holds the vanilla source prefab itself, the same object wrapped by ItemManager.
      Prefabs.Add(sourcePrefab);
      createdCount++;
      RavenwoodRestorationsPlugin.RavenwoodRestorationsLogger.LogDebug(
          $"Created and registered mushroom: {sourcePrefab.name}");
    }

    RavenwoodRestorationsPlugin.RavenwoodRestorationsLogger.LogDebug(
        $"Mushroom creation complete. Created: {createdCount}, Failed: {failedCount}");
  }

  /// <summary>
  /// configures mushroom recipe using RecipeManager config.
  /// </summary>
  private static void SetupShroomRecipe(ItemManager.Item mushroomItem, ShroomId shroomID) {
    // Without a config the item keeps the station set by the caller's fallback but gets no
    // requirements.
    RecipeManager.ShroomRecipeConfig? recipeConfig = RecipeManager.GetRecipeConfig(shroomID);
    if (recipeConfig == null) {
      RavenwoodRestorationsPlugin.RavenwoodRestorationsLogger.LogWarning(
          $"No recipe config found for {shroomID} mushroom");
      return;
    }

    RavenwoodRestorationsPlugin.RavenwoodRestorationsLogger.LogDebug(
        $"Setting up recipe for {shroomID} mushroom");

    // Add all materials from the recipe config
    foreach ((string prefabName, int amount) in recipeConfig.Materials) {
      // Add() accepts item prefab names
      mushroomItem.RequiredItems.Add(prefabName, amount);
      // With the Blue defaults this logs four requirements, each x1.
      RavenwoodRestorationsPlugin.RavenwoodRestorationsLogger.LogDebug(
          $"  Added requirement: {prefabName} x{amount}");
    }
  }

  [HarmonyPriority(Priority.Last)]
  internal static void Patch_ObjectDBInitPrefix(ObjectDB __instance)
  {
    _ = (bool)__instance.GetItemPrefab("YagluthDrop");
  }

  [HarmonyPriority(Priority.VeryHigh)]
  internal static void Patch_ZNetSceneAwake(ZNetScene __instance) {
    // The Contains check keeps repeated ZNetScene.Awake calls, and any duplicate Prefabs entries,
    // from adding a prefab twice.
    foreach (GameObject prefab in Prefabs) {
      if (!__instance.m_prefabs.Contains(prefab)) {
        __instance.m_prefabs.Add(prefab);
      }
    }
  }

  internal static readonly List<GameObject> Prefabs = new();
  /// <summary>
  /// Keyed by "&lt;ShroomId&gt;_Mushroom".
  /// </summary>
  internal static readonly Dictionary<string, ItemManager.Item> ShroomItems = new();
}
