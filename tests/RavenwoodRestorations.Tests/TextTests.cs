/*
 * Drives the text features in the world. Shift-use on a sign chest and use on a text board open
 * the game's TextInput, and the entered text goes to the object's ZDO and its TMP_Text children. A
 * ward with another owner ID stops the edit. The last test checks KeyboardShortcut's down and held
 * states across engine steps.
 */
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using Xunit;

namespace RavenwoodRestorations.Tests;

public class TextTests : WorldTest
{
    /// <summary>
    /// Find returns null for a missing path, so a wrong path fails with an exception rather than an
    /// assert.
    /// </summary>
    private static string Text(GameObject go, string path) => go.transform.Find(path).GetComponent<TMP_Text>().text;

    /// <summary>
    /// Left Shift is held only for the one Interact call, so later plain uses are not taken as
    /// shift-uses.
    /// </summary>
    private static void ShiftUse(Container container)
    {
        Input.Press(KeyCode.LeftShift);
        container.Interact(World.Player, false, false);
        Input.Release(KeyCode.LeftShift);
    }

    [Fact]
    public void ShiftUseOnASignChestEditsItsLabelAndPlainUseOpensIt()
    {
        GameObject chest = World.Place("Ravenwood_piece_chest_finewood", 20f);
        var container = chest.GetComponent<Container>();
        // This is cleared first so that the null check after shift-use shows the chest was not
        // opened.
        InventoryGui.instance.m_currentContainer = null;
        ShiftUse(container);
        Assert.Null(InventoryGui.instance.m_currentContainer);
        Assert.Equal(("Enter Text", 32), (TextInput.instance.m_topic, TextInput.instance.m_charLimit));
        TextInput.instance.OnEnter("Flour");
        Assert.Equal("Flour", chest.GetComponent<ZNetView>().GetZDO().GetString("Text"));
        Assert.Equal(("Flour", "Flour"), (Text(chest, "Canvas/t1"), Text(chest, "Canvas/t2")));

        ShiftUse(container);
        // Forty characters are entered and the label shows the first 32, the limit asserted above.
        TextInput.instance.OnEnter(new string('x', 40));
        Assert.Equal(new string('x', 32), Text(chest, "Canvas/t2"));
        ShiftUse(container);
        TextInput.instance.OnEnter("");
        Assert.Equal("", chest.GetComponent<ZNetView>().GetZDO().GetString("Text"));

        ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();
        // The ZDO's owner is changed to 12345 during the edit and set back to ZNet.GetUID()
        // afterwards; the labels must still show the new text.
        zdo.m_owner = 12345L;
        ShiftUse(container);
        TextInput.instance.OnEnter("Oats");
        zdo.m_owner = ZNet.GetUID();
        Assert.Equal(("Oats", "Oats"), (Text(chest, "Canvas/t1"), Text(chest, "Canvas/t2")));

        // A ward placed at the chest's spot with owner ID 99 must stop the edit: no sign is queued
        // and no container is opened.
        GameObject ward = World.Place("guard_stone", 20f);
        ward.GetComponent<PrivateArea>().m_ownerID = 99L;
        TextInput.instance.m_queuedSign = null;
        ShiftUse(container);
        Object.Destroy(ward);
        Assert.Null(TextInput.instance.m_queuedSign);
        Assert.Null(InventoryGui.instance.m_currentContainer);

        container.Interact(World.Player, false, false);
        Assert.Same(container, InventoryGui.instance.m_currentContainer);
        // Only the sign chest adds the Left Shift + E line; a plain wood chest keeps the game's
        // two-line hover text.
        Assert.EndsWith("\n[<color=yellow><b>Left Shift + E</b></color>] Edit Sign", container.GetHoverText());
        Assert.Equal("Chest\n[<color=yellow><b>E</b></color>] Open", World.Place("piece_chest_wood", 22f).GetComponent<Container>().GetHoverText());
    }

    [Fact]
    public void BoardTextIsEditedKeptInItsZdoAndShownWhenTheBoardIsLoadedAgain()
    {
        GameObject board = World.Place("Ravenwood_Greenboard_x1_6", 24f);
        var text = board.transform.Find("Canvas/Text").GetComponent<Monobehaviour.CustomText>();
        Assert.Equal("[<color=yellow><b>E</b></color>] Edit Text", text.GetHoverText());
        Assert.True(text.Interact(World.Player, false, false));
        Assert.Equal(("Enter Text", 128), (TextInput.instance.m_topic, TextInput.instance.m_charLimit));
        TextInput.instance.OnEnter("Harvest at dawn");
        ZDO zdo = board.GetComponent<ZNetView>().GetZDO();
        Assert.Equal("Harvest at dawn", zdo.GetString("TextText"));
        Assert.Equal("Harvest at dawn", Text(board, "Canvas/Text"));

        GameObject ward = World.Place("guard_stone", 24f);
        ward.GetComponent<PrivateArea>().m_ownerID = 99L;
        TextInput.instance.m_queuedSign = null;
        Assert.False(text.Interact(World.Player, false, false));
        Object.Destroy(ward);
        Assert.Null(TextInput.instance.m_queuedSign);

        // Destroying the board and creating it again from the same ZDO shows the stored text, so
        // the text is read back from the ZDO on load.
        Object.Destroy(board);
        Assert.Equal("Harvest at dawn", Text(ZNetScene.instance.CreateObject(zdo), "Canvas/Text"));
    }

    [Fact]
    public void ShortcutsAreDownOnTheirStepAndHeldWhileEveryModifierIsHeld()
    {
        var shortcut = new KeyboardShortcut(KeyCode.E, KeyCode.LeftControl);
        Input.Press(KeyCode.E);
        Assert.False(shortcut.IsKeyDown());
        Input.Release(KeyCode.E);
        Engine.Step();

        Input.Press(KeyCode.LeftControl);
        Input.Press(KeyCode.E);
        Assert.True(shortcut.IsKeyDown() && shortcut.IsKeyHeld());
        // With KeyCode.None as the main key, holding only the modifier does not count as a held
        // shortcut.
        Assert.False(new KeyboardShortcut(KeyCode.None, KeyCode.LeftControl).IsKeyHeld());
        Engine.Step();
        // After a step the shortcut is no longer down, but it stays held while both keys are
        // pressed.
        Assert.False(shortcut.IsKeyDown());
        Assert.True(shortcut.IsKeyHeld());
        Input.Release(KeyCode.LeftControl);
        Assert.False(shortcut.IsKeyHeld());
        Input.Release(KeyCode.E);
    }
}
