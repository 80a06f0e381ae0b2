namespace RavenwoodRestorations.Shrooms;

/// <summary>
/// The custom mushrooms, one per stock source prefab in ShroomDefinitions.
/// </summary>
internal enum ShroomId {
  Blue,
  Yellow
}
