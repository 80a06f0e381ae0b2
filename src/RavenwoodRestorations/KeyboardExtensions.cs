/*
 * Extension methods that test a BepInEx KeyboardShortcut against Unity's legacy Input class.
 */
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace RavenwoodRestorations;

public static class KeyboardExtensions {
    public static bool IsKeyDown(this KeyboardShortcut shortcut) {
        // True only on the frame the main key goes down; an unset main key never matches, and a
        // shortcut with no modifiers passes the All check.
        return shortcut.MainKey != KeyCode.None &&
               Input.GetKeyDown(shortcut.MainKey) &&
               shortcut.Modifiers.All(Input.GetKey);
    }

    public static bool IsKeyHeld(this KeyboardShortcut shortcut) {
        // Unlike IsKeyDown, this stays true on every frame the main key and all modifiers are
        // held.
        return shortcut.MainKey != KeyCode.None &&
               Input.GetKey(shortcut.MainKey) &&
               shortcut.Modifiers.All(Input.GetKey);
    }
}
