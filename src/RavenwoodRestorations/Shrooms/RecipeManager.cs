using System.Collections.Generic;

namespace RavenwoodRestorations.Shrooms;

/// <summary>
/// manages recipe definitions and configuration for custom mushroom items.
/// </summary>
internal static class RecipeManager {
  /// <summary>
  /// recipe configuration for a single mushroom item.
  /// </summary>
  public class ShroomRecipeConfig {
    /// <summary>
    /// type of crafting station.
    /// </summary>
    public string CraftingStation { get; set; } = "RationStation";

    /// <summary>
    /// station level required to craft this item.
    /// </summary>
    public int StationLevel { get; set; } = 1;

    /// <summary>
    /// list of material requirements with item prefab names and amounts.
    /// Format: (PrefabName, Amount)
    /// Example: ("Dandelion", 1), ("Thistle", 1)
    /// </summary>
    public List<(string prefabName, int amount)> Materials { get; set; } = new();
  }

  /// <summary>
  /// default recipe configurations for each mushroom type.
  /// </summary>
  private static readonly Dictionary<ShroomId, ShroomRecipeConfig> _defaultRecipes = new() {
    {
      ShroomId.Blue, new ShroomRecipeConfig {
          CraftingStation = "RationStation",
          StationLevel = 1,
          Materials = new List<(string, int)> {
            ("Mushroom", 1), ("Thistle", 1),
            ("GreydwarfEye", 1), ("FreezeGland", 1)
          }
      }
    },
    {
      ShroomId.Yellow, new ShroomRecipeConfig {
          CraftingStation = "RationStation",
          StationLevel = 1,
          Materials = new List<(string, int)> {
            ("Mushroom", 1), ("Dandelion", 1),
            ("Honey", 1), ("Resin", 1)
          }
      }
    }
  };

  /// <summary>
  /// updates the recipe configuration for a mushroom type.
  /// </summary>
  public static void UpdateRecipeConfig(ShroomId shroomId, ShroomRecipeConfig config) {
    // Replaces the whole config. It is read only when an item is created, so a change after that
    // does not alter existing items.
    _defaultRecipes[shroomId] = config;
  }

  /// <summary>
  /// retrieves the current recipe configuration for a mushroom type.
  /// </summary>
  public static ShroomRecipeConfig? GetRecipeConfig(ShroomId shroomId) {
    // Returns the stored instance itself, so changes to it affect later lookups; an unknown id
    // gives null.
    return _defaultRecipes.TryGetValue(shroomId, out ShroomRecipeConfig config) ? config : null;
  }
}
