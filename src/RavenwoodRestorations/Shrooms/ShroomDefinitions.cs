namespace RavenwoodRestorations.Shrooms;

/// <summary>
/// Array order sets creation order; an unknown source name only skips that entry.
/// </summary>
internal static class ShroomDefinitions {
  // Source a vanilla prefab (to copy components) for each custom item.
  internal static readonly ShroomDef[] Shrooms = {
    new ShroomDef(
        "MushroomBlue",
        ShroomId.Blue
    ),
    new ShroomDef(
        "MushroomYellow",
        ShroomId.Yellow
    )
  };
}
