/*
 * Checks what the loaded plugin has put into the world that WorldTest starts: item prefabs, their
 * recipes and stations, and the build pieces added to the hammer. Both tests only read ObjectDB,
 * ZNetScene and the hammer's piece table.
 */
using System.Linq;
using RavenwoodRestorations.Monobehaviour;
using UnityEngine;
using Xunit;

namespace RavenwoodRestorations.Tests;

public class StartTests : WorldTest
{
    /// <summary>
    /// Single fails the test when no recipe, or more than one, makes the named item, so each lookup
    /// also checks that the item has exactly one recipe.
    /// </summary>
    private static Recipe RecipeOf(string item) => ObjectDB.instance.m_recipes.Single(r => r.m_item.name == item);

    [Fact]
    public void StartRegistersMaterialsWithRecipesAndPiecesOnTheHammer()
    {
        // Each tuple is an item, its expected shared value and the name of the station that crafts
        // it; all five must need that station at level 1.
        foreach ((string item, int value, string station) in new[] { ("Ravenwood", 1, "WoodStation"), ("RavenRock", 5, "RockStation"),
                     ("RavenStone", 2, "StoneStation"), ("RavenRation", 3, "RationStation"), ("RavenRune", 100, "RuneStation") })
        {
            Assert.Equal(value, ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_value);
            Recipe recipe = RecipeOf(item);
            Assert.Equal(station, recipe.m_craftingStation.name);
            Assert.Equal(1, recipe.m_minStationLevel);
        }
        // Assert.Equal compares in order, so the resource lists must also keep this order.
        Assert.Equal(new[] { ("FineWood", 1), ("RoundLog", 1), ("Wood", 3), ("Resin", 5) },
            RecipeOf("Ravenwood").m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
        Assert.Equal(new[] { ("Ravenwood", 10), ("RavenStone", 10), ("RavenRock", 10), ("RavenRation", 10) },
            RecipeOf("RavenRune").m_resources.Select(r => (r.m_resItem.name, r.m_amount)));

        PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        Piece[] pieces = hammer.m_pieces.Select(p => p.GetComponent<Piece>()).Where(p => p.m_category == "Ravenwood").ToArray();
        Assert.Equal(112, pieces.Length);
        Assert.Contains("Ravenwood", hammer.m_categories);
        Assert.All(pieces, p => Assert.All(p.m_resources, r => Assert.True(r.m_recover)));
        // Each piece on the hammer must be the very prefab ZNetScene holds under its name, not a
        // copy.
        Assert.All(pieces, p => Assert.Same(ZNetScene.instance.GetPrefab(p.name), p.gameObject));
        Assert.All(pieces.Where(p => p.name.Contains("piece_chest")), p => Assert.NotNull(p.GetComponent<SignChest>()));
        Assert.All(pieces.Where(p => p.name.Contains("board")), p => Assert.All(p.GetComponentsInChildren<TMPro.TMP_Text>(),
            t => Assert.NotNull(t.GetComponent<CustomText>())));
    }

    [Fact]
    public void RequirementsThatNameNoItemAreLeftOutAndStationsFollowTheirTable()
    {
        // Only the Wood requirement is expected, so any other entry for this chest must have been
        // left out.
        Piece oldChest = ZNetScene.instance.GetPrefab("Ravenwood_piece_chest_oldwood").GetComponent<Piece>();
        Assert.Equal(new[] { ("Wood", 8) }, oldChest.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
        Assert.Equal("piece_workbench", oldChest.m_craftingStation.name);
        // The stack container and the WoodStation piece are expected with no station, while the
        // Ravenwood recipe points at the CraftingStation on the WoodStation prefab itself.
        Assert.Null(ZNetScene.instance.GetPrefab("Ravenwood_stack_container").GetComponent<Piece>().m_craftingStation);
        Assert.Null(ZNetScene.instance.GetPrefab("WoodStation").GetComponent<Piece>().m_craftingStation);
        Assert.Same(ZNetScene.instance.GetPrefab("WoodStation").GetComponent<CraftingStation>(), RecipeOf("Ravenwood").m_craftingStation);
    }
}
