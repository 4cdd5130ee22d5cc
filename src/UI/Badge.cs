/*
 * Builds a movable menu button by copying an element of the inventory panel, stripping the copy
 * down to its background image and drawing three bars on it. A click flips the saved MenuOpen
 * entry and shows or hides the menu rect. Dragging with the drag key held moves the button, and
 * the offset from Home is saved in the X and Y entries. Apply is the one place everything is laid
 * out: it sets the drawing order, places the button, pulls it back onto the canvas, gives it its
 * own canvas unless it sits over the panel, and puts the menu beside it. The drag handlers set
 * _moving and _live so that Apply follows the pointer until MoveTo saves the result.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StorageMaster.UI
{
  public class Badge : Button, IBeginDragHandler, IDragHandler, IEndDragHandler
  {
    /// <summary>
    /// Gap in panel units between the button's edge and the menu, on whichever side the menu opens.
    /// </summary>
    const float MenuGap = 4;

    public RectTransform Menu;
    /// <summary>
    /// Point that the saved X and Y offsets are measured from. Create sets it to the copied
    /// element's anchored position raised by that element's height plus 12. For example, (0, 100)
    /// with a height of 40 gives (0, 152).
    /// </summary>
    public Vector2 Home;
    public ConfigEntry<bool> MenuOpen;
    public ConfigEntry<int> X, Y;
    /// <summary>
    /// Holds the copied element first, then the extra boxes. Together with siblings named
    /// "ExtraSlots…", these are what KeepUnder and OverItsPanel look at.
    /// </summary>
    public Transform[] Boxes;

    /// <summary>
    /// _moving is true during a drag and inside MoveTo's first Apply; while it is set, Apply uses
    /// _live instead of the saved X and Y.
    /// </summary>
    bool _moving;
    Vector2 _grab, _live;
    /// <summary>
    /// One corner buffer shared by all badges, filled by GetWorldCorners in ShiftOnScreen.
    /// </summary>
    static readonly Vector3[] _corners = new Vector3[4];

    public RectTransform Rect => (RectTransform)transform;
    RectTransform Parent => (RectTransform)transform.parent;

    public static Badge Create(RectTransform panel, RectTransform below,
      string name, RectTransform menu, ConfigEntry<bool> menuOpen,
      ConfigEntry<int> x, ConfigEntry<int> y, params Transform[] boxes)
    {
      var go = UnityEngine.Object.Instantiate(below.gameObject, panel, false);
      go.name = name;
      var rt = (RectTransform)go.transform;
      // A centred pivot lets the bars at ±9 and the half-size maths in Apply measure from the
      // middle of the button.
      rt.pivot = new Vector2(0.5f, 0.5f);

      // Keep the wooden background; drop everything else.
      Image bkg = null;
      // Only the first child named "bkg" that has an Image survives. Destroy is deferred to the
      // end of the frame, so removing children inside this loop does not disturb the iteration.
      foreach(Transform c in rt)
      {
        if(c.name == "bkg" && bkg == null && c.TryGetComponent(out Image img))
        {
          bkg = img;
          OnlyLooks(c.gameObject);
        }
        else UnityEngine.Object.Destroy(c.gameObject);
      }
      // The root also loses its copied Button and handlers before Badge, itself a Button, is
      // added.
      OnlyLooks(go);
      // If there is no "bkg" child, the root's own Image, or a new one, becomes the graphic that
      // gets tinted.
      if(bkg == null) bkg = go.GetComponent<Image>() ?? go.AddComponent<Image>();

      // Three menu bars.
      for(int i = -1; i <= 1; i++)
      {
        // The bars are 30 by 4 and sit at y = -9, 0 and 9, nudged 1 unit to the right.
        var bar = UIKit.Solid(rt, UIKit.Parchment, "bar").rectTransform;
        bar.anchorMax = bar.anchorMin = new Vector2(0.5f, 0.5f);
        bar.sizeDelta = new Vector2(30, 4);
        bar.anchoredPosition = new Vector2(1, i * 9);
      }

      var b = rt.gameObject.AddComponent<Badge>();
      b.targetGraphic = bkg;
      var colors = b.colors;
      colors.highlightedColor = new Color(1, 0.85f, 0.6f); // orange when the mouse reaches it
      // Keeping the selected colour equal to the normal one stops the button staying tinted after
      // a click.
      colors.selectedColor = colors.normalColor;
      b.colors = colors;
      b.Menu = menu;
      b.Home = below.anchoredPosition + new Vector2(0, below.sizeDelta.y + 12);
      b.Boxes = new Transform[boxes.Length + 1];
      b.Boxes[0] = below;
      boxes.CopyTo(b.Boxes, 1);
      b.MenuOpen = menuOpen;
      b.X = x;
      b.Y = y;
      b.onClick.AddListener(b.Toggle);

      UIKit.ButtonSound(go);
      // Apply writes the real topic and text; the single space only makes sure a tooltip exists.
      UIKit.Tooltip(go, " "); // filled in by Apply()

      menu.SetParent(panel, false);
      // With the same anchors as the button, the menu's anchoredPosition is measured in the same
      // frame, which Apply relies on.
      menu.anchorMax = menu.anchorMin = rt.anchorMin;
      menu.SetAsLastSibling();
      // Sorting goes two above the parent canvas, so the menu draws over the button, which sits at
      // one above.
      OnTop(menu.gameObject, true, 2);
      b.Apply();
      return b;
    }

    // Strips everything but the image itself from a copied button or box.
    static void OnlyLooks(GameObject go)
    {
      foreach(var c in go.GetComponents<Component>())
      {
        if(c is RectTransform || c is CanvasRenderer || c is Image) continue;
        // DestroyImmediate removes the components at once, so they are already gone when Create
        // adds Badge.
        UnityEngine.Object.DestroyImmediate(c);
      }
    }

    // Puts an object in its own drawing group above its parent canvas,
    // or takes it out again.
    static void OnTop(GameObject go, bool on, int above)
    {
      var canvas = go.GetComponent<Canvas>();
      if(!on)
      {
        if(canvas == null) return;
        // GraphicRaycaster requires a Canvas, so it has to go before the Canvas can be destroyed.
        UnityEngine.Object.DestroyImmediate(go.GetComponent<GraphicRaycaster>());
        UnityEngine.Object.DestroyImmediate(canvas);
        return;
      }
      if(canvas == null)
      {
        canvas = go.AddComponent<Canvas>();
        // Without a raycaster on the new canvas, clicks would not reach the object.
        go.AddComponent<GraphicRaycaster>();
      }
      // The search starts at the parent, so the object's own canvas is skipped. With no canvas
      // above, the base is 0.
      var parent = go.transform.parent.GetComponentInParent<Canvas>();
      int level = (parent != null ? parent.sortingOrder : 0) + above;
      // Apply runs on every drag event, so values are written only when they change.
      if(!canvas.overrideSorting) canvas.overrideSorting = true;
      if(canvas.sortingOrder != level) canvas.sortingOrder = level;
    }

    // Whether this button overlaps the inventory panel or one of its boxes.
    bool OverItsPanel()
    {
      // The button's bounds are taken in the parent's space, the same space as Parent.rect.
      var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(Parent, Rect);
      bounds.Expand(new Vector3(0, 0, 1)); // CalculateRelativeRectTransformBounds reports depth as 0
      var panel = Parent.rect;
      if(new Bounds(panel.center, new Vector3(panel.width, panel.height, 1)).Intersects(bounds)) return true;
      foreach(Transform box in Parent)
      {
        if(!box.gameObject.activeInHierarchy) continue;
        // Inactive siblings, and siblings that are neither ExtraSlots nor in Boxes, are ignored;
        // zero-width boxes are skipped below.
        if(!box.name.StartsWith("ExtraSlots") && Array.IndexOf(Boxes, box) < 0) continue;
        var b = RectTransformUtility.CalculateRelativeRectTransformBounds(Parent, box);
        b.Expand(new Vector3(0, 0, 1)); // CalculateRelativeRectTransformBounds reports depth as 0
        if(b.size.x > 0 && b.Intersects(bounds)) return true;
      }
      return false;
    }

    public void Toggle()
    {
      // The flipped value is persisted before Apply shows or hides the menu.
      MenuOpen.Value = !MenuOpen.Value;
      Apply();
    }

    // Moves the button to an offset from its home and saves that offset.
    public void MoveTo(Vector2 offset)
    {
      _live = offset;
      _moving = true;
      // The first Apply lays the button out at the live offset and pulls it onto the screen. The
      // offset saved next is read back from that corrected position, so an off-screen drop is
      // stored where it ended up. For example, Home (0, 152) with _live (500, 0) shifted by -40
      // saves X = 460, Y = 0.
      Apply();
      _moving = false;
      var pos = Rect.anchoredPosition - Home;
      X.Value = Mathf.RoundToInt(pos.x);
      Y.Value = Mathf.RoundToInt(pos.y);
      // Lays the button out again from the rounded, saved values.
      Apply();
    }

    public void Apply()
    {
      // Run before positioning, so the sibling order is settled whether or not the button ends up
      // with its own canvas.
      KeepUnder();
      Rect.anchoredPosition = Home + (_moving ? _live : new Vector2(X.Value, Y.Value));
      // Pulls the button back inside the canvas when its offset would put it partly off screen.
      Rect.anchoredPosition += ShiftOnScreen(Rect);

      // Drawn on top unless it sits over the inventory or its boxes.
      OnTop(gameObject, !OverItsPanel(), 1);
      if(GetComponent<UITooltip>() is {} tip)
      {
        tip.m_topic = "Storage Master";
        // Rebuilt on every Apply, so a changed drag key shows up in the tooltip.
        tip.m_text = $"Click: open or close the menu\n{Plugin.DragKey.Value} + drag: move this button";
      }
      bool on = MenuOpen.Value;
      if(Menu.gameObject.activeSelf != on) Menu.gameObject.SetActive(on);
      if(!on) return;
      // Reasserted each time because the parent canvas's order can differ from when the menu was
      // last placed.
      OnTop(Menu.gameObject, true, 2);

      // To the right of the button when there is room, otherwise to the
      // left. Screen size varies.
      var half = Rect.sizeDelta / 2;
      var top = Rect.anchoredPosition + new Vector2(0, half.y);
      Menu.pivot = new Vector2(0, 1);
      // The menu's top-left corner goes at the button's top edge, half a width plus the gap to the
      // right. A button at x = 600 that is 40 wide puts the menu's left edge at 624.
      Menu.anchoredPosition = top + new Vector2(half.x + MenuGap, 0);
      var shift = ShiftOnScreen(Menu);
      // A negative shift means the menu runs off the right edge, so it flips to the left side with
      // its top-right pivot. Any shift still needed afterwards is applied below.
      if(shift.x < 0)
      {
        Menu.pivot = new Vector2(1, 1);
        Menu.anchoredPosition = top - new Vector2(half.x + MenuGap, 0);
        shift = ShiftOnScreen(Menu);
      }
      Menu.anchoredPosition += shift;
    }

    // Keeps the button before its boxes in drawing order.
    void KeepUnder()
    {
      // With no ExtraSlots or Boxes siblings, bottom stays at MaxValue and nothing moves.
      int bottom = int.MaxValue;
      foreach(Transform c in Parent)
      {
        if(!c.name.StartsWith("ExtraSlots") && Array.IndexOf(Boxes, c) < 0) continue;
        bottom = Mathf.Min(bottom, c.GetSiblingIndex());
      }
      // Moving the button to the lowest box index pushes the boxes up one, so they are drawn over
      // it when it shares their canvas.
      if(bottom < transform.GetSiblingIndex()) transform.SetSiblingIndex(bottom);
    }

    // How far a rect would have to move to stay on the canvas, in its own units.
    static Vector2 ShiftOnScreen(RectTransform rt)
    {
      var canvas = UIKit.CanvasRoot as RectTransform;
      if(canvas == null) return Vector2.zero;
      // Corner 0 is bottom-left and corner 2 is top-right. Both are converted into the canvas's
      // local space.
      rt.GetWorldCorners(_corners);
      var min = (Vector2)canvas.InverseTransformPoint(_corners[0]);
      var max = (Vector2)canvas.InverseTransformPoint(_corners[2]);
      var rect = canvas.rect;
      var shift = Vector2.zero;
      // If the rect is wider or taller than the canvas, the left or bottom edge wins.
      if(min.x < rect.xMin) shift.x = rect.xMin - min.x;
      else if(max.x > rect.xMax) shift.x = rect.xMax - max.x;
      if(min.y < rect.yMin) shift.y = rect.yMin - min.y;
      else if(max.y > rect.yMax) shift.y = rect.yMax - max.y;

      float parentScale = ((RectTransform)rt.parent).lossyScale.x;
      // The shift is converted from canvas units to the parent's units by the ratio of their x
      // scales; for example, canvas scale 2 and parent scale 1 turn 10 into 20. A zero parent
      // scale gives no shift.
      return parentScale > 0 ? shift * (canvas.lossyScale.x / parentScale) : Vector2.zero;
    }

    // Whether the configured drag key is held.
    public static bool DragKeyHeld() => Plugin.DragKey.Value switch
    {
      Plugin.DragKeys.Shift => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift),
      Plugin.DragKeys.Alt => Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.AltGr),
      _ => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl),
    };

    // Only with the drag key: a click without it still opens the menu.
    public void OnBeginDrag(PointerEventData e)
    {
      // When the key is not held, _moving stays false, so OnDrag and OnEndDrag do nothing.
      if(!DragKeyHeld()) return;
      if(!RectTransformUtility.ScreenPointToLocalPointInRectangle(
        Parent, e.position, e.pressEventCamera, out var p)) return;
      // _grab is the pointer's offset from the button, so the button does not jump to centre
      // itself under the cursor.
      _grab = p - Rect.anchoredPosition;
      _live = Rect.anchoredPosition - Home;
      _moving = true;
    }

    public void OnDrag(PointerEventData e)
    {
      if(!_moving) return;
      if(!RectTransformUtility.ScreenPointToLocalPointInRectangle(
        Parent, e.position, e.pressEventCamera, out var p)) return;
      // For example, a pointer at (105, 203) with _grab (5, 3) and Home (0, 152) gives _live (100,
      // 48).
      _live = p - _grab - Home;
      Apply();
    }

    public void OnEndDrag(PointerEventData e) { if(_moving) MoveTo(_live); }

    /// <summary>
    /// Clicks are dropped while a move is in progress, so a drag with the key held is not also
    /// taken as a toggle.
    /// </summary>
    public override void OnPointerClick(PointerEventData e) { if(!_moving) base.OnPointerClick(e); }
  }
}
