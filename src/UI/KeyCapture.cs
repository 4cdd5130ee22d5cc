using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace StorageMaster.UI
{
  // Click the key button, then press a key. Modifiers count as you hold them;
  // the shortcut is saved when the main key goes down. Escape cancels,
  // Backspace clears.
  public static class KeyCapture
  {
    /// <summary>
    /// Joystick buttons are left out. GetValues lists every KeyCode name, so values with more than
    /// one name would show up twice without Distinct.
    /// </summary>
    static readonly KeyCode[] Candidates = ((KeyCode[])Enum.GetValues(typeof(KeyCode)))
      .Where(k => k != KeyCode.None && k < KeyCode.Joystick1Button0).Distinct().ToArray();

    static int _startFrame;
    public static ConfigEntry<KeyboardShortcut> Target { get; private set; }
    public static bool Active => Target != null;

    public static event Action Changed;

    // The frame in which Escape cancelled a recording, so overlays can
    // ignore that same Escape.
    public static int EscapeUsedFrame = -1;

    public static void Begin(ConfigEntry<KeyboardShortcut> entry)
    {
      Target = entry;
      _startFrame = Time.frameCount;
      Changed?.Invoke();
    }

    public static void Cancel()
    {
      if(Target == null) return;
      Target = null;
      Changed?.Invoke();
    }

    public static void Update()
    {
      // Not in the starting frame, so the click that starts recording is not read as the key.
      if(Target == null || Time.frameCount <= _startFrame) return;
      if(Input.GetKeyDown(KeyCode.Escape))
      {
        // Escape is both a key here and a close key elsewhere; the frame lets overlays skip the
        // Escape that was used to cancel.
        EscapeUsedFrame = Time.frameCount;
        Cancel();
        return;
      }
      if(Input.GetKeyDown(KeyCode.Backspace)) { Assign(KeyboardShortcut.Empty); return; }

      foreach(var key in Candidates)
      {
        // Modifier keys are read as held, never as the main key.
        if(KeyNames.IsModifier(key)) continue;
        if(!Input.GetKeyDown(key)) continue;
        var mods = KeyNames.Modifiers.Where(Input.GetKey).ToArray();
        // A plain left or right click is refused; Target stays set, so recording goes on for
        // another key.
        if((key == KeyCode.Mouse0 || key == KeyCode.Mouse1) && mods.Length == 0)
        {
          Plugin.Show("Left and right click need Ctrl, Alt or Shift held as well");
          return;
        }
        Assign(new KeyboardShortcut(key, mods));
        return;
      }
    }

    static void Assign(KeyboardShortcut shortcut)
    {
      var entry = Target;
      // Target is cleared first, so Active is false from here on.
      Target = null;
      // A shortcut belongs to one entry only, so any other entry holding it loses it.
      var taken = "";
      // An empty shortcut never takes the key away from other entries.
      if(shortcut.MainKey != KeyCode.None) foreach(var (e, name, _) in Plugin.Hotkeys)
      {
        if(e == entry || !KeyNames.Same(e.Value, shortcut)) continue;
        e.Value = KeyboardShortcut.Empty;
        // If several entries held the shortcut, all lose it, but the message names only the last.
        taken = $"\n<size=70%>(removed from {name})</size>";
      }
      entry.Value = shortcut;
      // entry must be one of Plugin.Hotkeys; otherwise First throws.
      Plugin.Show($"{Plugin.Hotkeys.First(h => h.Key == entry).Name}: " +
        (shortcut.MainKey == KeyCode.None ? "no key" : KeyNames.Format(shortcut)) + taken);
      Changed?.Invoke();
    }
  }
}
