using System.Collections.Generic;
using HarmonyLib;
using JetBrains.Annotations;
using RavenwoodRestorations.Monobehaviour;
using UnityEngine;

namespace RavenwoodRestorations.Patches;

/// <summary>
/// Per-inventory allowed-item registry.
/// </summary>
internal static class RavenwoodStackRegistry {
  // ReSharper disable StringLiteralTypo
  private static readonly Dictionary<string, string> StackAllowedItems = new() {
    ["Ravenwood_stack_container"] = "Ravenwood",
    ["Ravenstone_stack_container"] = "RavenStone",
    ["Ravenrock_stack_container"] = "RavenRock",
    ["Ravenration_stack_container"] = "RavenRation",
    ["Ravenrune_stack_container"] = "RavenRune",
  };

  /// <summary>
  /// Keyed by Inventory instance, because the AddItem and drag-drop patches see only the inventory.
  /// Entries live from Container.Awake until Container.OnDestroyed.
  /// </summary>
  private static readonly Dictionary<Inventory, string> InventoryToAllowedItem = new();

  /// <summary>
  /// Attempts to get the allowed-item prefab name for a stack-type container by prefab name.
  /// </summary>
  /// <param name="container">Container to inspect.</param>
  /// <param name="allowedItem">Allowed item prefab name, or null when not a stack container.</param>
  /// <returns>True when the container is a known stack type.</returns>
  public static bool TryGetStackItem(Container container, out string? allowedItem) {
    // Assigned first so the out value is null when the container check fails.
    allowedItem = null;
    // Keyed by prefab name, so every instance of a stack prefab shares one allowed item.
    return container && StackAllowedItems.TryGetValue(Utils.GetPrefabName(container.gameObject), out allowedItem);
  }

  /// <summary>
  /// Registers a stack-type Container's inventory in the reverse lookup.
  /// </summary>
  /// <param name="container">Container instance to register.</param>
  public static void Register(Container container) {
    // A container whose inventory does not exist yet is not registered, and its inventory accepts
    // any item.
    if (container && container.GetInventory() != null && TryGetStackItem(container, out string? allowedItem)) {
      // The indexer overwrites, so registering the same container twice does not throw.
      InventoryToAllowedItem[container.GetInventory()] = allowedItem!;
    }
  }

  /// <summary>
  /// Removes a Container's inventory from the reverse lookup.
  /// </summary>
  /// <param name="container">Container instance to unregister.</param>
  public static void Unregister(Container container) {
    if (container && container.GetInventory() != null) {
      // Removing an unregistered inventory does nothing.
      InventoryToAllowedItem.Remove(container.GetInventory());
    }
  }

  /// <summary>
  /// Attempts to resolve the allowed-item name for a registered stack inventory.
  /// </summary>
  /// <param name="inventory">Inventory to look up.</param>
  /// <param name="allowedItem">Allowed item prefab name, or null when unregistered.</param>
  /// <returns>True when the inventory is a registered stack.</returns>
  public static bool TryGetAllowedItem(Inventory inventory, out string? allowedItem) {
    return InventoryToAllowedItem.TryGetValue(inventory, out allowedItem);
  }
}

/// <summary>
/// registers stack container inventories into the reverse lookup on Awake.
/// </summary>
[HarmonyPatch(typeof(Container), nameof(Container.Awake))]
internal static class RavenwoodStackRegistration {
  [UsedImplicitly]
  private static void Postfix(Container __instance) => RavenwoodStackRegistry.Register(__instance);
}

/// <summary>
/// removes stack container inventories from the reverse lookup before destruction.
/// </summary>
[HarmonyPatch(typeof(Container), nameof(Container.OnDestroyed))]
internal static class RavenwoodStackUnregistration {
  /// <summary>
  /// Prefix, so the inventory is still reachable before the original destroy logic runs.
  /// </summary>
  [UsedImplicitly]
  private static void Prefix(Container __instance) => RavenwoodStackRegistry.Unregister(__instance);
}

/// <summary>
/// opens a Text Input when interacting with a sign chest while Left Shift is held
/// </summary>
[HarmonyPatch(typeof(Container), nameof(Container.Interact))]
public static class Container_Interact_Patch {
  [UsedImplicitly]
  private static bool Prefix(Container __instance) {
    // Leaves signChest null when the component is absent.
    __instance.TryGetComponent<SignChest>(out SignChest signChest);
    // Without Left Shift held, the chest opens normally.
    if (signChest == null || !Input.GetKey(KeyCode.LeftShift)) {
      return true;
    }

    // Without ward access the text input does not open, and neither does the chest.
    if (!PrivateArea.CheckAccess(__instance.transform.position)) {
      return false;
    }

    // Input is capped at 32 characters; returning false keeps the chest from opening.
    TextInput.instance.RequestText(signChest, "Enter Text", 32);
    return false;
  }
}

/// <summary>
/// adds the edit-sign hint to the hover text of sign chests
/// </summary>
[HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
public static class Container_GetHoverText_Patch {
  [UsedImplicitly]
  private static void Postfix(Container __instance, ref string __result) {
    if (!__instance.TryGetComponent<SignChest>(out SignChest _)) {
      return;
    }

    // $KEY_Use is replaced with the bound use key during localization.
    __result += Localization.instance.Localize("\n[<color=yellow><b>Left Shift + $KEY_Use</b></color>] Edit Sign");
  }
}

/// <summary>
/// Insertion validator for stack inventories.
/// </summary>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData))]
internal static class ItemInsertionValidator {
  /// <summary>
  /// Priority.First so the rejection runs before other AddItem prefixes.
  /// </summary>
  [HarmonyPriority(Priority.First)]
  [UsedImplicitly]
  private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result) {
    // Unregistered inventories, such as the player's or ordinary chests, are unaffected.
    if (!RavenwoodStackRegistry.TryGetAllowedItem(__instance, out string? allowedItem)) {
      return true;
    }

    if (IsAllowed(item, allowedItem!)) {
      return true;
    }

    NotifyUser();
    // Reports "not added" to the caller and skips the original AddItem.
    __result = false;
    return false;
  }

  internal static bool IsAllowed(ItemDrop.ItemData item, string allowedItem) {
    // Matches on the drop prefab's name; an item with no drop prefab is always rejected.
    return item?.m_dropPrefab != null && item.m_dropPrefab.name == allowedItem;
  }

  internal static void NotifyUser() {
    // Nothing is shown when there is no local player.
    Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
      Localization.instance.Localize("$msg_blocked"));
  }
}

/// <summary>
/// Drag-drop interceptor for stack inventories.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
internal static class DragDropInterceptor {
  /// <summary>
  /// Blocks disallowed items in the GUI, before the drop reaches the inventory.
  /// </summary>
  [HarmonyPriority(Priority.First)]
  [UsedImplicitly]
  private static bool Prefix(InventoryGui __instance, InventoryGrid grid, InventoryGrid.Modifier mod, Vector2i pos) {
    if (__instance.m_currentContainer == null) {
      return true;
    }

    Player? localPlayer = Player.m_localPlayer;
    if (localPlayer == null || localPlayer.IsTeleporting()) {
      return true;
    }

    // Only plain select clicks are checked here; other modifiers go to the original handler.
    if (mod != InventoryGrid.Modifier.Select) {
      return true;
    }

    ItemDrop.ItemData? dragItem = __instance.m_dragItem;
    if (dragItem == null) {
      return true;
    }

    Inventory? targetInventory = grid.GetInventory();
    // Grids that are not registered stack inventories, including the player's own, are
    // unrestricted.
    if (targetInventory == null || !RavenwoodStackRegistry.TryGetAllowedItem(targetInventory, out string? allowedItem)) {
      return true;
    }

    if (ItemInsertionValidator.IsAllowed(dragItem, allowedItem!)) {
      return true;
    }

    ItemInsertionValidator.NotifyUser();
    return false;
  }
}

/// <summary>
/// Visual effect cloner for stack-type container prefabs.
/// </summary>
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
internal static class EffectCloner {
  /// <summary>
  /// Priority.Last so postfixes that add prefabs to m_prefabs have already run.
  /// </summary>
  [HarmonyPriority(Priority.Last)]
  [UsedImplicitly]
  private static void Postfix(ZNetScene __instance) {
    GameObject? woodWall = __instance.GetPrefab("wood_wall_half");
    GameObject? metalChest = __instance.GetPrefab("piece_chest_blackmetal");
    GameObject? stoneThrone = __instance.GetPrefab("piece_throne02");

    // If any stock source is missing, no effects are copied at all.
    if (woodWall == null || metalChest == null || stoneThrone == null) {
      return;
    }

    // Applies to every Piece in the scene, not only this add-on's, so a matching stock name also
    // gets the copied effects.
    foreach (GameObject prefab in __instance.m_prefabs) {
      if (prefab == null || !prefab.TryGetComponent<Piece>(out Piece piece)) {
        continue;
      }

      // The checks run in order, so a name like "Ravenwood_Metal" gets metal before the wood rule
      // is reached.
      GameObject? effectSource = GetEffectSource(prefab.name, woodWall, metalChest, stoneThrone);
      if (effectSource == null) {
        continue;
      }

      ClonePieceEffects(piece, effectSource);
      if (prefab.TryGetComponent<WearNTear>(out WearNTear wnt)) {
        CloneWearNTearEffects(wnt, effectSource);
      }
    }
  }

  private static GameObject? GetEffectSource(string? name, GameObject wood, GameObject metal, GameObject stone) {
    if (name!.Contains("_chest_mail")) { return metal; }

    if (name.EndsWith("_Metal")) { return metal; }

    // "Raven_Stone_Statue" is matched exactly; the other stone rules are substring or suffix
    // rules.
    if (name.Contains("TileFloor") || name.EndsWith("_Stone") || name == "Raven_Stone_Statue") {
      return stone;
    }

    if (name.StartsWith("Ravenwood_") || name.StartsWith("Big_BookShelf") ||
        name.StartsWith("Books_Stack_") || name.StartsWith("Farmhouse") ||
        name.Contains("Board") || name.Contains("Sign") || name.EndsWith("Station")) {
      return wood;
    }

    return null;
  }

  private static void ClonePieceEffects(Piece target, GameObject source) {
    if (!source.TryGetComponent<Piece>(out Piece sp)) { return; }

    // Shares the source's EffectList reference rather than building a new one.
    target.m_placeEffect = sp.m_placeEffect;
  }

  private static void CloneWearNTearEffects(WearNTear target, GameObject source) {
    if (!source.TryGetComponent<WearNTear>(out WearNTear sw)) { return; }

    // Only destroyed and hit effects are copied.
    target.m_destroyedEffect = sw.m_destroyedEffect;
    target.m_hitEffect = sw.m_hitEffect;
  }
}
