/*
 * Immutable pairing of a vanilla source prefab name with the ShroomId that selects its recipe.
 */
namespace RavenwoodRestorations.Shrooms;

internal sealed class ShroomDef {
  public ShroomDef(string sourcePrefabName, ShroomId shroomId) {
    SourcePrefabName = sourcePrefabName;
    ShroomId = shroomId;
  }

  public readonly string SourcePrefabName;
  public readonly ShroomId ShroomId;
}
