/*
 * Builds and runs the mod's options window on top of a shared ScrollWindow. ScrollWindow calls
 * Fill once, when it first builds its content, and calls Refresh each time the window opens. Fill
 * lays out hotkey rows, tick boxes, number steppers, a cycling choice and position boxes, each
 * tied to a BepInEx config entry, and each row registers a closure that copies its entry's current
 * value back into its widgets. Refresh runs those closures, relabels the hotkey buttons and sets
 * the footer. It runs after every change made here, and on KeyCapture.Changed while the window is
 * open.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StorageMaster.UI;

// The options window: a hotkey list (rebind each one by clicking it) and the other
// settings, with a working scrollbar. Everything here is kept in the config file.
public static class OptionsWindow
{
    /// <summary>
    /// Opened runs only after Build has called Fill, so the first Refresh already has rows to
    /// update; closing the window calls KeyCapture.Cancel.
    /// </summary>
    private static readonly ScrollWindow _window = new ScrollWindow(
        "StorageMasterOptions", "Options", "Storage Master  ·  hotkeys, settings and the menu buttons", Fill)
    {
        Opened = Refresh,
        Closed = KeyCapture.Cancel
    };

    /// <summary>
    /// These lists hold the rows from the current build; Fill clears both so closures that point at
    /// widgets from an earlier build are dropped.
    /// </summary>
    private static readonly List<KeyRow> _keyRows = new List<KeyRow>();
    private static readonly List<Action> _refreshers = new List<Action>();
    /// <summary>
    /// Guards the KeyCapture.Changed subscription, which is static and outlives any rebuild of the
    /// window, so the handler is added only once.
    /// </summary>
    private static bool _listening;

    public static bool IsOpen => _window.IsOpen;

    public static void Toggle() => _window.Toggle();
    public static void Open() => _window.Open();
    public static void Close() => _window.Close();

    /// <summary>Reads the keyboard for a hotkey being changed, and closes the window on Escape.</summary>
    public static void Update()
    {
        KeyCapture.Update();
        // KeyCapture runs first because ScrollWindow.Update ignores an Escape press whose frame
        // matches KeyCapture.EscapeUsedFrame, so an Escape that capture claims does not also close
        // the window.
        _window.Update();
    }

    private static void Fill(RectTransform c)
    {
        if (!_listening)
        {
            // Only refreshes while open; a closed window gets its Refresh from Opened when it is
            // shown again.
            KeyCapture.Changed += () => { if (IsOpen) Refresh(); };
            _listening = true;
        }
        _keyRows.Clear();
        _refreshers.Clear();

        // --- Hotkeys ---
        ScrollWindow.Section(c, "Hotkeys");
        ScrollWindow.Para(c, "Click a key to change it, then press the new key (hold Ctrl, Alt or Shift for a combination). Esc cancels, Backspace removes the key.");
        foreach (var (entry, title, description) in Plugin.Hotkeys)
            _keyRows.Add(KeyRowFor(c, entry, title, description));

        // --- Settings ---
        ScrollWindow.Section(c, "Settings");
        CheckRow(c, "Auto-sort on pickup", "Sort your inventory every time you pick something up.", Plugin.AutoSort);
        CheckRow(c, "Quick stack skips the hotbar", "Keep everything in the hotbar row when quick stacking.", Plugin.QuickStackSkipsHotbar);
        // Each press steps by 5 m and clamps to 5–50: at 50, plus gives 55, which is clamped back
        // to 50; at 7, minus gives 2, which is raised to 5. The label rounds to whole metres.
        NumberRow(c, "Quick stack range", "How far away chests can be for quick stack.", () => $"{Plugin.QuickStackRange.Value:0} m", d => Plugin.QuickStackRange.Value = Mathf.Clamp(Plugin.QuickStackRange.Value + d * 5f, 5f, 50f));
        NumberRow(c, "Storage window range", "How far away chests can be for the Storage window.", () => $"{Plugin.StorageRange.Value:0} m", d => Plugin.StorageRange.Value = Mathf.Clamp(Plugin.StorageRange.Value + d * 5f, 5f, 50f));
        // Steps of 4, clamped to 4–60: from 58, plus gives 62, which is stored as 60.
        NumberRow(c, "Most chests in Storage", "The nearest chests are shown first.", () => Plugin.StorageMaxChests.Value.ToString(), d => Plugin.StorageMaxChests.Value = Mathf.Clamp(Plugin.StorageMaxChests.Value + d * 4, 4, 60));

        // --- The two menu buttons ---
        ScrollWindow.Section(c, "Menu buttons");
        ScrollWindow.Para(c, "Hold the drag key and drag a menu button (the box with three bars) to move it. <color=#ffa13c>Reset</color> puts it back in its usual place, for example when it ended up out of reach.");
        // Cycles through three values by their int index, so from index 2, plus one wraps to 0.
        ChoiceRow(c, "Drag key", "Hold it to move a menu button with the mouse.",
            () => Plugin.DragKey.Value.ToString(), () => Plugin.DragKey.Value = (Plugin.DragKeys)(((int)Plugin.DragKey.Value + 1) % 3));
        PositionRow(c, "Inventory menu button", "How far it's moved: right (X) and up (Y).", Plugin.InventoryBadgeX, Plugin.InventoryBadgeY);
        PositionRow(c, "Chest menu button", "How far it's moved: right (X) and up (Y).", Plugin.ChestBadgeX, Plugin.ChestBadgeY);
    }

    // ----------------------------------------------------------------- rows

    /// <summary>One hotkey: its name and what it does, and a button showing the current key.</summary>
    private static KeyRow KeyRowFor(Transform parent, ConfigEntry<KeyboardShortcut> entry, string title, string description)
    {
        var row = new KeyRow { Entry = entry };

        var line = UIKit.HRow(parent, "key_" + title);
        line.padding = new RectOffset(6, 6, 2, 2);
        UIKit.Size(line, height: 58);

        var text = UIKit.VCol(line.transform, "text");
        text.childAlignment = TextAnchor.MiddleLeft;
        UIKit.Size(text, flex: 1);
        UIKit.Size(UIKit.Text(text.transform, title, 19), height: 22);
        UIKit.Size(UIKit.Text(text.transform, description, 15, UIKit.Grey), height: 18);

        // A heads-up when the key is also one Valheim uses.
        row.Warning = UIKit.Text(text.transform, "", 14, UIKit.Red);
        UIKit.Size(row.Warning, height: 16);
        row.Warning.gameObject.SetActive(false);

        // The click only calls KeyCapture.Begin; Refresh shows the prompt on this button whenever
        // KeyCapture.Target is this row's entry.
        row.Button = UIKit.Button(line.transform, "", () => KeyCapture.Begin(entry), 190, 38);

        return row;
    }

    /// <summary>A setting with a tick box.</summary>
    private static void CheckRow(Transform parent, string title, string description, ConfigEntry<bool> entry)
    {
        var line = UIKit.HRow(parent, "set_" + title);
        line.padding = new RectOffset(6, 6, 2, 2);
        UIKit.Size(line, height: 50);

        var check = UIKit.Check(line.transform, "", entry.Value, v =>
        {
            entry.Value = v;
            InventoryButtons.Refresh();
        });
        ScrollWindow.Labels(line.transform, title, description);
        // SetIsOnWithoutNotify stops a refresh from firing the callback above, which would write
        // the entry again and refresh the inventory buttons.
        _refreshers.Add(() => check.SetIsOnWithoutNotify(entry.Value));
    }

    /// <summary>A setting with a number and little minus / plus buttons.</summary>
    private static void NumberRow(Transform parent, string title, string description, Func<string> value, Action<int> change)
    {
        var line = UIKit.HRow(parent, "set_" + title, 8);
        line.padding = new RectOffset(6, 6, 2, 2);
        UIKit.Size(line, height: 50);
        UIKit.Spacer(line.transform, width: 30);   // keeps the number column lined up with checkboxes

        ScrollWindow.Labels(line.transform, title, description);
        UIKit.Button(line.transform, "-", () => { change(-1); Refresh(); }, 40, 36);
        var shown = UIKit.Text(line.transform, "", 19, UIKit.Parchment, TextAlignmentOptions.Center);
        UIKit.Size(shown, 80, 36);
        UIKit.Button(line.transform, "+", () => { change(1); Refresh(); }, 40, 36);
        // The buttons pass -1 or +1 to change; the shown number is set only by this refresher,
        // which is why each press is followed by Refresh.
        _refreshers.Add(() => shown.text = value());
    }

    /// <summary>A setting that cycles through two or three values.</summary>
    private static void ChoiceRow(Transform parent, string title, string description, Func<string> value, Action next)
    {
        var line = UIKit.HRow(parent, "set_" + title, 8);
        line.padding = new RectOffset(6, 6, 2, 2);
        UIKit.Size(line, height: 50);
        UIKit.Spacer(line.transform, width: 30);

        ScrollWindow.Labels(line.transform, title, description);
        var button = UIKit.Button(line.transform, "", () => { next(); Refresh(); }, 176, 36);
        _refreshers.Add(() => UIKit.SetLabel(button, value()));
    }

    /// <summary>Two number boxes, for where a menu button has been moved.</summary>
    private static void PositionRow(Transform parent, string title, string description,
                                    ConfigEntry<int> x, ConfigEntry<int> y)
    {
        var line = UIKit.HRow(parent, "set_" + title, 8);
        line.padding = new RectOffset(6, 6, 2, 2);
        UIKit.Size(line, height: 50);
        UIKit.Spacer(line.transform, width: 30);

        ScrollWindow.Labels(line.transform, title, description);
        foreach (var entry in new[] { x, y })
        {
            // entry == x compares the two config entries by reference to choose the X or Y label.
            UIKit.Size(UIKit.Text(line.transform, entry == x ? "X" : "Y", 19, UIKit.Orange, TextAlignmentOptions.Center), width: 16, height: 36);
            var field = UIKit.InputField(line.transform, "0", 72, 36);
            field.contentType = TMP_InputField.ContentType.IntegerNumber;
            field.onEndEdit.AddListener(text =>
            {
                // Text that doesn't parse, such as an empty box or a lone minus sign, leaves the
                // stored value unchanged; the badges are still reapplied and Refresh still runs.
                if (int.TryParse(text, out var v)) entry.Value = v;
                InventoryButtons.ApplyBadges();
                Refresh();
            });
            // A focused box is skipped so that a refresh from elsewhere, such as a hotkey change,
            // doesn't overwrite what is being typed.
            _refreshers.Add(() => { if (!field.isFocused) field.SetTextWithoutNotify(entry.Value.ToString()); });
        }
        // Sets both offsets to 0 and moves the badges at once.
        UIKit.Button(line.transform, "Reset", () => { x.Value = y.Value = 0; InventoryButtons.ApplyBadges(); Refresh(); }, 80, 36);
    }

    private static void Refresh()
    {
        foreach (var row in _keyRows)
        {
            // Compares by reference against the entry KeyCapture is rebinding; while that row
            // waits for a key, no conflict check is made and the warning is hidden.
            bool waiting = KeyCapture.Target == row.Entry;
            UIKit.SetLabel(row.Button, waiting ? "<color=#ffa13c>Press a key...</color>" : KeyNames.Format(row.Entry.Value));
            string conflict = waiting ? null : KeyNames.ValheimConflict(row.Entry.Value);
            row.Warning.text = conflict == null ? "" : "Valheim also uses this key for " + conflict;
            row.Warning.gameObject.SetActive(conflict != null);
        }
        foreach (var refresh in _refreshers) refresh();
        // While a capture is active, the footer names the hotkey being rebound, found in
        // Plugin.Hotkeys by the capture target. Otherwise it shows where the settings are saved.
        _window.Footer.text = KeyCapture.Active
            ? "Press the new key for <color=#ffa13c>" + Plugin.Hotkeys.Find(h => h.Key == KeyCapture.Target).Name + "</color>. Esc cancels, Backspace removes the key."
            : "Everything here is saved to BepInEx\\config\\jalranex.valheim.storagemaster.cfg";
    }

    /// <summary>
    /// Holds the widgets for one hotkey so Refresh can relabel its button and show or hide its
    /// conflict warning.
    /// </summary>
    private class KeyRow
    {
        public ConfigEntry<KeyboardShortcut> Entry;
        public UnityEngine.UI.Button Button;
        public TextMeshProUGUI Warning;
    }
}
