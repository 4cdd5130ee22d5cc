/*
 * Turns key codes and BepInEx shortcuts into display text, compares shortcuts without regard to
 * modifier order, and reports what in the game already uses a key. The conflict check looks first
 * at a fixed list of keys the game handles itself, then at the gameplay buttons in ZInput's
 * current bindings. The class holds no state beyond its two read-only tables.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;

namespace StorageMaster.UI
{
  // Names of keys and shortcuts, and checks against the game's own keys.
  public static class KeyNames
  {
    /// <summary>
    /// KeyCapture reads these as the held modifiers when it records a shortcut.
    /// </summary>
    public static readonly KeyCode[] Modifiers =
    {
      KeyCode.LeftControl, KeyCode.RightControl,
      KeyCode.LeftShift, KeyCode.RightShift,
      KeyCode.LeftAlt, KeyCode.RightAlt,
    };

    // Keys the game handles itself. Entries marked withCtrl only clash
    // when Ctrl is held as well.
    static readonly (KeyCode key, bool withCtrl, string what)[] HardCoded =
    {
      (KeyCode.F1, true, "freeing the mouse"),
      (KeyCode.F2, false, "network stats"),
      (KeyCode.F3, true, "hiding the HUD"),
      (KeyCode.F9, false, "switching the controller layout"),
      (KeyCode.F11, false, "screenshots"),
      (KeyCode.Escape, false, "the menu"),
    };

    /// <summary>
    /// Command, Windows and AltGr also count as modifiers, so they can never become a main key.
    /// They are not in Modifiers either, so they are never recorded.
    /// </summary>
    public static bool IsModifier(KeyCode key) =>
      Modifiers.Contains(key) || key == KeyCode.LeftCommand || key == KeyCode.RightCommand
      || key == KeyCode.LeftWindows || key == KeyCode.RightWindows || key == KeyCode.AltGr;

    // KeyboardShortcut.EqualsIgnoreOrder is deprecated.
    public static bool Same(KeyboardShortcut a, KeyboardShortcut b) =>
      a.MainKey == b.MainKey && new HashSet<KeyCode>(a.Modifiers).SetEquals(b.Modifiers);

    /// <summary>
    /// Modifiers come in their stored order, then the main key. LeftControl, LeftShift and F give
    /// "Ctrl + Shift + F".
    /// </summary>
    public static string Format(KeyboardShortcut s) =>
      s.MainKey == KeyCode.None ? "—" : string.Join(" + ", s.Modifiers.Select(Name).Concat(new[] { Name(s.MainKey) }));

    public static string Name(KeyCode key)
    {
      switch(key)
      {
        case KeyCode.LeftControl or KeyCode.RightControl: return "Ctrl";
        case KeyCode.LeftShift or KeyCode.RightShift: return "Shift";
        case KeyCode.LeftAlt or KeyCode.RightAlt: return "Alt";
        case KeyCode.UpArrow: return "Up";
        case KeyCode.DownArrow: return "Down";
        case KeyCode.LeftArrow: return "Left";
        case KeyCode.RightArrow: return "Right";
        case KeyCode.PageUp: return "Page Up";
        case KeyCode.PageDown: return "Page Down";
        case KeyCode.Mouse0: return "Left click";
        case KeyCode.Mouse1: return "Right click";
        case KeyCode.Mouse2: return "Middle click";
        case KeyCode.Mouse3: return "Mouse 4";
        case KeyCode.Mouse4: return "Mouse 5";
        case KeyCode.Mouse5: return "Mouse 6";
        case KeyCode.Mouse6: return "Mouse 7";
        case KeyCode.Return: return "Enter";
        case KeyCode.BackQuote: return "`";
      }
      // Keys not in the table use the enum name, minus its prefix: Alpha5 becomes "5" and Keypad5
      // becomes "Num 5".
      var n = key.ToString();
      if(n.StartsWith("Alpha")) return n.Substring(5);
      if(n.StartsWith("Keypad")) return "Num " + n.Substring(6);
      return n;
    }

    // What in Valheim already uses this combination, or null if nothing does.
    // Read from ZInput's current bindings.
    public static string ValheimConflict(KeyboardShortcut s)
    {
      if(s.MainKey == KeyCode.None) return null;
      // Ctrl is the only modifier the hard-coded list cares about. F1 alone is free, Ctrl + F1
      // reports "freeing the mouse", and F2 clashes with any modifiers.
      bool ctrl = s.Modifiers.Contains(KeyCode.LeftControl) || s.Modifiers.Contains(KeyCode.RightControl);

      foreach(var (key, withCtrl, what) in HardCoded)
        if(key == s.MainKey && (!withCtrl || ctrl)) return what;

      var input = ZInput.instance;
      // With no input system, or with a key that has no path or maps to "/None", no conflict is
      // reported.
      if(input == null) return null;
      string path;
      try { path = ZInput.KeyCodeToPath(s.MainKey, false); }
      catch { return null; }
      if(string.IsNullOrEmpty(path) || path.EndsWith("/None")) return null;

      foreach(var button in input.m_buttons.Values)
      {
        // Only the main key's path is compared, so a bound game action clashes whatever modifiers
        // the shortcut adds. The first matching button wins.
        if(button.Source == ZInput.ButtonSource.System) continue;
        if(!IsGameplayButton(button.Name)) continue;
        if(button.ButtonAction == null) continue;
        foreach(var b in button.ButtonAction.bindings)
          if(string.Equals(b.effectivePath, path, System.StringComparison.OrdinalIgnoreCase))
            return Pretty(button.Name);
      }
      return null;
    }

    // Leaves out controller, mouse, chat, camera and radial menu buttons.
    static bool IsGameplayButton(string name) =>
      !name.StartsWith("Joy") && !name.StartsWith("Mouse") && !name.Contains("Chat")
      && name != "Tab" && name != "LShift" && name != "Escape"
      && !name.StartsWith("Radial") && !name.StartsWith("Cam");

    /// <summary>
    /// Known names are mapped directly and "Hotbar3" becomes "Hotbar slot 3". Any other name is
    /// split at lower-to-upper case changes and lower-cased, so "AutoRun" becomes "auto run".
    /// </summary>
    static string Pretty(string buttonName)
    {
      switch(buttonName)
      {
        case "GP": return "Forsaken power";
        case "Hide": return "Hide weapons";
        case "Use": return "Use";
        case "AltPlace": return "Alternative placement";
        case "BuildMenu": return "Build menu";
      }
      if(buttonName.StartsWith("Hotbar")) return "Hotbar slot " + buttonName.Substring(6);
      return Regex.Replace(buttonName, "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant();
    }
  }
}
