/*
 * Checks the stack containers that accept only one item each. It covers plain AddItem calls, drag
 * and drop through the inventory GUI, the registry that maps an inventory to its allowed item, and
 * the visualizer that shows more layers and a taller collider as the stack fills. A refused item
 * leaves the source inventory untouched and shows a single "Blocked" message.
 */
using System.Linq;
using RavenwoodRestorations.Monobehaviour;
using RavenwoodRestorations.Patches;
using UnityEngine;
using Xunit;

namespace RavenwoodRestorations.Tests;

public class StackContainerTests : WorldTest
{
    /// <summary>
    /// Maps each container prefab to the one item prefab name it accepts.
    /// </summary>
    private static readonly (string container, string item)[] Stacks =
    {
        ("Ravenwood_stack_container", "Ravenwood"), ("Ravenstone_stack_container", "RavenStone"),
        ("Ravenrock_stack_container", "RavenRock"), ("Ravenration_stack_container", "RavenRation"),
        ("Ravenrune_stack_container", "RavenRune"),
    };

    /// <summary>
    /// Imitates a drag: select the item in the source grid, then click slot (x, 0) in the target
    /// grid. m_dragItem is cleared afterward so a refused drag does not leave the item held for the
    /// next call.
    /// </summary>
    private static void Drag(InventoryGrid from, ItemDrop.ItemData item, InventoryGrid to, int x)
    {
        InventoryGui gui = InventoryGui.instance;
        gui.OnSelectedItem(from, item, item.m_gridPos, InventoryGrid.Modifier.Select);
        gui.OnSelectedItem(to, null, new Vector2i(x, 0), InventoryGrid.Modifier.Select);
        gui.m_dragItem = null;
    }

    [Fact]
    public void EachStackTakesOnlyItsOwnItem()
    {
        foreach ((string name, string own) in Stacks)
        {
            Inventory inventory = World.Place(name, 10f).GetComponent<Container>().GetInventory();
            Assert.True(inventory.AddItem(World.Item(own, 3)));
            MessageHud.m_messages.Clear();
            Assert.False(inventory.AddItem(World.Item("Wood", 3)));
            // The own item stays the only content, and the refused Wood is not added.
            Assert.Equal(new[] { own }, inventory.GetAllItems().Select(i => i.m_dropPrefab.name));
            Assert.Equal(new[] { "Blocked" }, MessageHud.m_messages);
        }
    }

    [Fact]
    public void DragAndDropChecksSelectOnlyAndLeavesOtherInventoriesFree()
    {
        var stack = World.Place("Ravenwood_stack_container", 12f).GetComponent<Container>();
        Inventory player = World.Player.GetInventory();
        ItemDrop.ItemData wood = World.Item("Wood", 5), ravenwood = World.Item("Ravenwood", 5);
        player.AddItem(wood);
        player.AddItem(ravenwood);
        stack.Interact(World.Player, false, false);
        InventoryGui gui = InventoryGui.instance;

        MessageHud.m_messages.Clear();
        Drag(gui.m_playerGrid, wood, gui.m_containerGrid, 0);
        Assert.Contains(wood, player.GetAllItems());
        Assert.Equal(new[] { "Blocked" }, MessageHud.m_messages);
        Drag(gui.m_playerGrid, ravenwood, gui.m_containerGrid, 0);
        Assert.Contains(ravenwood, stack.GetInventory().GetAllItems());

        // A Move-modifier click on the player grid is checked too. It is refused with a second
        // "Blocked" message, and the wood stays with the player.
        gui.OnSelectedItem(gui.m_playerGrid, wood, wood.m_gridPos, InventoryGrid.Modifier.Move);
        Assert.Contains(wood, player.GetAllItems());
        Assert.Equal(2, MessageHud.m_messages.Count);

        Drag(gui.m_containerGrid, ravenwood, gui.m_playerGrid, 7);
        Assert.Contains(ravenwood, player.GetAllItems());
        // A chest from the mod and a stock chest both take Wood, so the check applies only to
        // stack containers. Each drag is undone so the wood returns to the player.
        foreach (string free in new[] { "Ravenwood_piece_chest_wood", "piece_chest_wood" })
        {
            World.Place(free, 14f).GetComponent<Container>().Interact(World.Player, false, false);
            Drag(gui.m_playerGrid, wood, gui.m_containerGrid, 0);
            Assert.Contains(wood, gui.m_currentContainer.GetInventory().GetAllItems());
            Drag(gui.m_containerGrid, wood, gui.m_playerGrid, 6);
        }
        player.RemoveItem(wood);
        player.RemoveItem(ravenwood);

        Inventory inventory = stack.GetInventory();
        Object.Destroy(stack.gameObject);
        // Destroying the container removes its inventory from the registry.
        Assert.False(RavenwoodStackRegistry.TryGetAllowedItem(inventory, out _));
    }

    [Fact]
    public void TheVisualizerShowsMoreAsTheStackFillsAndFitsItsCollider()
    {
        GameObject stack = World.Place("Ravenstone_stack_container", 16f);
        Transform[] layers = stack.transform.Find("New").Cast<Transform>().ToArray();
        var collider = stack.GetComponent<BoxCollider>();
        // Four layers sit under the child "New". An empty stack shows only the first.
        Assert.Equal(new[] { true, false, false, false }, layers.Select(l => l.gameObject.activeSelf));

        Inventory inventory = stack.GetComponent<Container>().GetInventory();
        for (int i = 0; i < 3; i++) inventory.AddItem(World.Item("RavenStone", 100));
        World.Step(1f);
        // After 300 stones, the second layer is still hidden one second later, so the visualizer
        // does not update on the same frame as the inventory change.
        Assert.False(layers[1].gameObject.activeSelf);
        World.Step(2f);
        Assert.Equal(new[] { true, true, false, false }, layers.Select(l => l.gameObject.activeSelf));
        // With two layers shown, the collider is 0.4 tall with its center at 0.2, half the height.
        // With all four layers shown after 800 stones, it is 0.8 tall.
        Assert.Equal(new Vector3(0f, 0.2f, 0f), collider.center);
        Assert.Equal(new Vector3(1f, 0.4f, 1f), collider.size);

        for (int i = 0; i < 5; i++) inventory.AddItem(World.Item("RavenStone", 100));
        World.Step(3f);
        Assert.All(layers, l => Assert.True(l.gameObject.activeSelf));
        Assert.Equal(new Vector3(1f, 0.8f, 1f), collider.size);
    }
}
