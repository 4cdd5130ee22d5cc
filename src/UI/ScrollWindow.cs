using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StorageMaster.UI;

// A window with a title, a close button, a scrolling list and a footer line.
// Only one of these windows is open at a time; Escape closes it.
public class ScrollWindow
{
    private const float W = 940f;
    private const float H = 820f;

    /// <summary>Every settings window, so only one of them is open at a time.</summary>
    private static readonly List<ScrollWindow> All = new List<ScrollWindow>();

    private readonly string _name;
    private readonly string _title;
    private readonly string _subtitle;
    private readonly Action<RectTransform> _fill;
    public GameObject Root;
    public TextMeshProUGUI Footer;
    public Action Opened;
    public Action Closed;
    /// <summary>
    /// This starts below any Time.frameCount, so a window that has never closed doesn't block
    /// input.
    /// </summary>
    private int _swallowUntilFrame = -10;

    public ScrollWindow(string name, string title, string subtitle, Action<RectTransform> fill)
    {
        _name    = name;
        _title   = title;
        _subtitle = subtitle;
        _fill    = fill;
        // Every window registers itself here and is never removed, even after Destroy.
        All.Add(this);
    }

    /// <summary>Whether any of the settings windows is open.</summary>
    public static bool AnyOpen
    {
        get
        {
            foreach (var w in All)
                if (w.IsOpen) return true;
            return false;
        }
    }

    /// <summary>Whether a hotkey is being captured, or any settings window is still using the mouse this frame.</summary>
    public static bool AnyBlocksInput
    {
        get
        {
            if (KeyCapture.Active) return true;
            foreach (var w in All)
                if (w.BlocksInput) return true;
            return false;
        }
    }

    public bool IsOpen => Root != null && Root.activeSelf;

    /// <summary>Whether this window should still take mouse clicks this frame.
    /// It does so while it is open and for the rest of the frame it closed on, so a
    /// click that closed it doesn't reach whatever is behind.</summary>
    public bool BlocksInput => IsOpen || Time.frameCount <= _swallowUntilFrame;

    public void Toggle()
    {
        if (IsOpen) Close(); else Open();
    }

    /// <summary>Opens the window, closing any other settings window first.</summary>
    public void Open()
    {
        // There is no window without a local player, or if UIKit fails to initialise.
        if (Player.m_localPlayer == null || !UIKit.Init()) return;
        if (Root == null) Build();

        // Other windows close before this one is shown, so only one of them is ever visible.
        StorageWindow.Close();
        foreach (var window in All)
            if (window != this) window.Close();
        if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();

        Root.SetActive(true);
        // Moving it to the end of its parent draws it above the canvas's other children.
        Root.transform.SetAsLastSibling();
        Opened?.Invoke();
    }

    /// <summary>Closes the window and clears the selected control, so the game doesn't keep highlighting a button.</summary>
    public void Close()
    {
        if (!IsOpen) return;
        Root.SetActive(false);
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
        // The blocking lasts through the frame after the close as well. A close on frame 500 keeps
        // BlocksInput true until frame 501 ends, so the click that closed it can't reach anything
        // behind.
        _swallowUntilFrame = Time.frameCount + 1;
        Closed?.Invoke();
    }

    public void Destroy()
    {
        Close();
        if (Root != null) UnityEngine.Object.Destroy(Root);
        // Clearing Root makes the next Open build the window again.
        Root = null;
    }

    /// <summary>Closes the window with Escape or when there is no local player any more.</summary>
    public void Update()
    {
        if (!IsOpen) return;
        // An Escape that KeyCapture used this frame was meant for the hotkey capture, so it
        // doesn't also close the window.
        if (Player.m_localPlayer == null || (Input.GetKeyDown(KeyCode.Escape) && KeyCapture.EscapeUsedFrame != Time.frameCount))
            Close();
    }

    private void Build()
    {
        Root = UIKit.Rect(UIKit.CanvasRoot, _name).Fill().gameObject;
        // This full-screen translucent backdrop dims the game behind the panel.
        Root.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);

        var panel = UIKit.DarkPanel(Root.transform, "window").rectTransform;
        panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
        panel.pivot = new Vector2(0.5f, 0.5f);
        panel.sizeDelta = new Vector2(W, H);

        // Title, with the close button to the right of it.
        UIKit.TopLeft(UIKit.Text(panel, _title, 40, UIKit.Orange, TextAlignmentOptions.Center, true).rectTransform, 0, 12, W, 50);
        var close = UIKit.Button(panel, "Close", Close, 110, 36).transform as RectTransform;
        // With W at 940, the 110-wide button runs from 806 to 916, which leaves a 24 margin on the
        // right.
        UIKit.TopLeft(close, W - 134, 22, 110, 36);

        UIKit.TopLeft(UIKit.Text(panel, _subtitle, 16, UIKit.Grey, TextAlignmentOptions.Center).rectTransform, 0, 64, W, 26);

        // A lined box to scroll inside, with a scrollbar down the side.
        var box = UIKit.Inset(panel, "list", 0.55f).rectTransform;
        UIKit.Anchor(box, 0, 0, 1, 1, 24, 70, 24, 98);
        var listArea = UIKit.ScrollList(box, "scroll", out _, spacing: 4);
        UIKit.Fill(listArea.parent.parent as RectTransform, 4);

        // A note at the bottom, for a line that can change while the window is open.
        Footer = UIKit.Wrap(UIKit.Text(panel, "", 16, UIKit.Grey, TextAlignmentOptions.Center));
        var foot = Footer.rectTransform;
        foot.anchorMin = new Vector2(0f, 0f);
        foot.anchorMax = new Vector2(1f, 0f);
        foot.pivot = new Vector2(0.5f, 0f);
        // The footer is 46 high and sits 14 above the bottom, inset 24 on each side.
        foot.offsetMin = new Vector2(24f, 14f);
        foot.offsetMax = new Vector2(-24f, 60f);

        _fill(listArea);
        // The window is built hidden, and Open shows it.
        Root.SetActive(false);
    }

    /// <summary>A small heading, in the orange the mod uses.</summary>
    public static void Section(Transform parent, string title)
    {
        UIKit.Spacer(parent, height: 6);
        UIKit.Size(UIKit.Text(parent, title, 26, UIKit.Orange, TextAlignmentOptions.MidlineLeft, true), height: 34);
        UIKit.Size(UIKit.Solid(parent, new Color(1f, 0.631f, 0.235f, 0.35f)), height: 2);
    }

    /// <summary>Wrapping text about as wide as the window.</summary>
    public static TextMeshProUGUI Para(Transform parent, string text)
    {
        var t = UIKit.Wrap(UIKit.Text(parent, text, 16));
        UIKit.Size(t);
        return t;
    }

    /// <summary>The name of a setting above a line about what it does.</summary>
    public static void Labels(Transform parent, string title, string description)
    {
        var text = UIKit.VCol(parent, "text");
        text.childAlignment = TextAnchor.MiddleLeft;
        UIKit.Size(text, flex: 1);
        UIKit.Size(UIKit.Text(text.transform, title, 19), height: 22);
        UIKit.Size(UIKit.Text(text.transform, description, 15, UIKit.Grey), height: 18);
    }
}
