/*
 * Checks that the mushroom items are added to the game. Their recipes appear in both the world's
 * and the main menu's ObjectDB, at the ration station, and a player learns them from known
 * materials. Item creation follows the recipe config and skips a class whose stock prefab is
 * missing. Custom pieces share effect lists with a stock piece, and those are assigned again when
 * a full scene loads after one without stock pieces.
 */
using System;
using System.IO;
using System.Linq;
using RavenwoodRestorations.Shrooms;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace RavenwoodRestorations.Tests;

public class ShroomAndEffectTests : WorldTest
{
    private static Recipe RecipeOf(ObjectDB db, string item) => db.m_recipes.Single(r => r.m_item.name == item);

    private static string[] Materials(Recipe recipe) => recipe.m_resources.Select(r => $"{r.m_resItem.name} x{r.m_amount}").ToArray();

    [Fact]
    public void MushroomRecipesAreAtTheRationStationOnceAndKnownFromTheirMaterials()
    {
        ObjectDB world = ObjectDB.instance;
        // Opening the main menu replaces ObjectDB.instance, so the world's instance is saved first
        // and put back. Both databases are then checked.
        GameStart.OpenMainMenu();
        ObjectDB menu = ObjectDB.instance;
        ObjectDB.instance = world;
        foreach (ObjectDB db in new[] { world, menu })
        {
            Assert.Equal(new[] { "Mushroom x1", "Thistle x1", "GreydwarfEye x1", "FreezeGland x1" }, Materials(RecipeOf(db, "MushroomBlue")));
            Assert.Equal(new[] { "Mushroom x1", "Dandelion x1", "Honey x1", "Resin x1" }, Materials(RecipeOf(db, "MushroomYellow")));
            Assert.Equal(("RationStation", 1), (RecipeOf(db, "MushroomYellow").m_craftingStation.name, RecipeOf(db, "MushroomYellow").m_minStationLevel));
        }
        // Each mushroom prefab is registered in the scene exactly once, even after the menu's
        // ObjectDB was built.
        Assert.Single(ZNetScene.instance.m_prefabs, p => p.name == "MushroomBlue");
        Assert.Single(ZNetScene.instance.m_prefabs, p => p.name == "MushroomYellow");

        var player = new GameObject("Other player").AddComponent<Player>();
        // This player knows every blue material but not Dandelion, Honey or Resin. On spawn it
        // learns the blue recipe only.
        player.m_knownMaterial.UnionWith(new[] { "Mushroom", "Thistle", "GreydwarfEye", "FreezeGland" });
        player.OnSpawned();
        // Points the local player back at the world's player before the other tests run.
        Player.m_localPlayer = World.Player;
        Assert.Contains("MushroomBlue", player.m_knownRecipes);
        Assert.DoesNotContain("MushroomYellow", player.m_knownRecipes);
    }

    [Fact]
    public void MushroomsFollowTheirRecipeConfigAndSkipAMissingStockPrefab()
    {
        RecipeManager.ShroomRecipeConfig blue = RecipeManager.GetRecipeConfig(ShroomId.Blue)!;
        // The blue recipe is swapped for Honey x3 before the items are created, and the saved
        // config is restored right after, so later tests see the normal recipe.
        RecipeManager.UpdateRecipeConfig(ShroomId.Blue, new RecipeManager.ShroomRecipeConfig { Materials = { ("Honey", 3) } });
        ObjectDB world = ObjectDB.instance;
        // Adding an ObjectDB component changes ObjectDB.instance, so the world's instance is put
        // back. The partial database holds only MushroomBlue, which makes the yellow class miss
        // its stock prefab.
        var db = new GameObject("Partial ObjectDB").AddComponent<ObjectDB>();
        ObjectDB.instance = world;
        db.m_items.Add(world.GetItemPrefab("MushroomBlue"));
        string log = World.Capture(_ => PatchUtils.CreateShroomsWithItemManager(db));
        RecipeManager.UpdateRecipeConfig(ShroomId.Blue, blue);
        Assert.Equal(("Honey", 3), PatchUtils.ShroomItems["Blue_Mushroom"].RequiredItems.Requirements.Select(r => (r.itemName, r.amount)).Single());
        Assert.Contains("Source prefab 'MushroomYellow' not found in ObjectDB for Yellow. Skipping this class.", log);
    }

    [Fact]
    public void PiecesTakeTheEffectsOfTheStockPieceTheirNameRuleNames()
    {
        Piece Of(string name) => ZNetScene.instance.GetPrefab(name).GetComponent<Piece>();
        foreach ((string source, string[] pieces) in new[]
                 {
                     ("piece_chest_blackmetal", new[] { "Ravenwood_chest_mail2", "Wolf_1_Metal" }),
                     ("piece_throne02", new[] { "RuneStoneTileFloor4x", "Goat_Stone", "Raven_Stone_Statue" }),
                     ("wood_wall_half", new[] { "Ravenwood_piece_chest_wood", "Big_BookShelfDoorLeft", "Books_Stack_2", "Farmhouse7",
                         "Farm_StableSign", "RuneStation" }),
                 })
        {
            foreach (string name in pieces)
            {
                // Assert.Same checks reference equality, so each piece must share the stock
                // piece's EffectList objects, not hold copies.
                Assert.Same(Of(source).m_placeEffect, Of(name).m_placeEffect);
                Assert.Same(Of(source).GetComponent<WearNTear>().m_hitEffect, Of(name).GetComponent<WearNTear>().m_hitEffect);
                Assert.Same(Of(source).GetComponent<WearNTear>().m_destroyedEffect, Of(name).GetComponent<WearNTear>().m_destroyedEffect);
            }
        }
        // Pieces outside the listed groups, such as the stack container and the collector, keep
        // their own place effect.
        Assert.NotSame(Of("wood_wall_half").m_placeEffect, Of("Ravenstone_stack_container").m_placeEffect);
        Assert.NotSame(Of("wood_wall_half").m_placeEffect, Of("RavenRationCollector").m_placeEffect);

        ZNetScene scene = ZNetScene.instance;
        var fresh = new EffectList();
        Of("Cat_Metal").m_placeEffect = fresh;
        // A new ZNetScene with no stock pieces has nothing to copy from, so the fresh list
        // assigned to Cat_Metal stays.
        new GameObject("Scene without stock pieces").AddComponent<ZNetScene>();
        Assert.Same(fresh, ZNetScene.instance.GetPrefab("Cat_Metal").GetComponent<Piece>().m_placeEffect);
        // Loading the full scene prefab assigns the effects again, and Cat_Metal ends up sharing
        // the black metal chest's list. ZNetScene.instance is pointed back at the world's scene
        // for the lookups.
        Object.Instantiate(GameStart.ZNetScenePrefab);
        ZNetScene.instance = scene;
        Assert.Same(Of("piece_chest_blackmetal").m_placeEffect, Of("Cat_Metal").m_placeEffect);
    }
}
