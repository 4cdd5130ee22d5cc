using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace StorageMaster.UI;

/// <summary>
/// Helpers that build our panel's pieces from Valheim's own sprites and templates, so they pick up
/// the vanilla look automatically and degrade to a plain dark box when a source is missing.
/// </summary>
public static class UIKit
{
    // ---- typefaces (populated by Init) -------------------------------------

    /// <summary>Font used by every element we instantiate here; <see cref="Norse"/> currently
    /// shares it.</summary>
    public static TMP_FontAsset Font;
    // shared material for Font; Norse text keeps its own
    public static Material FontMaterial;
    public static TMP_FontAsset Norse;

    public static Sprite PanelSprite;
    public static Sprite ButtonSprite;
    public static Sprite FieldSprite;
    public static Sprite SlotSprite;
    public static Sprite CheckSprite;
    public static Sprite CheckMarkSprite;
    public static Sprite InteriorSprite;

    /// <summary>The inventory button our buttons are cloned from.</summary>
    private static GameObject _buttonTemplate;

    /// <summary>The inventory tab our tab buttons are cloned from.</summary>
    private static GameObject _tabTemplate;

    /// <summary>The crafting list's scrollbar, cloned for our scroll lists.</summary>
    private static GameObject _scrollbarTemplate;
    public static Transform CanvasRoot;
    public static bool Ready;

    /// <summary>Clone everything once Valheim's UI exists. Idempotent; call from whatever event
    /// first touches the panel. False while InventoryGui isn't awake yet (menu/boot).</summary>
    public static bool Init()
    {
        // Ready alone is not enough. A canvas destroyed on a scene change compares equal to null
        // under Unity's object equality, so that case falls through and everything is rebuilt.
        if (Ready && CanvasRoot != null) return true;
        InventoryGui igui = InventoryGui.instance;
        if (igui == null) return false;

        // Typefaces: the container title's font and material.
        Font = igui.m_containerName.font;
        FontMaterial = igui.m_containerName.fontSharedMaterial;
        Norse = Font;

        static Sprite find(string name, Dictionary<string, Sprite> sprites)
        { sprites.TryGetValue(name, out Sprite s); return s; }

        // Every loaded sprite (FindObjectsOfTypeAll includes inactive prefab
        // assets). Keyed by name for the lookups below.
        Dictionary<string, Sprite> sprites = new();
        // The first sprite seen under a name wins and later ones with the same name are skipped,
        // so the pick depends on the order FindObjectsOfTypeAll returns them.
        foreach (Sprite s in Resources.FindObjectsOfTypeAll<Sprite>())
            if (s != null && !sprites.ContainsKey(s.name)) sprites[s.name] = s;
        Image crafting = igui.m_crafting != null ? igui.m_crafting.GetComponent<Image>() : null;
        // Each fallback is tried in turn. The crafting panel's own sprite is the last resort, and
        // it may still leave this null.
        PanelSprite = find("woodpanel_trophys", sprites) ?? find("woodpanel_settings", sprites) ??
            find("woodpanel_512x512", sprites) ?? crafting?.sprite;
        ButtonSprite = find("button", sprites);
        FieldSprite = find("text_field", sprites);
        InteriorSprite = find("panel_interior_bkg_128", sprites) ?? find("darken_blob", sprites);
        SlotSprite = find("item_background_sharp", sprites) ?? find("item_background", sprites);
        CheckSprite = find("checkbox", sprites);
        CheckMarkSprite = find("checkbox_marker", sprites);
        // Buttons are cloned from the take-all button, or the craft button if that is missing, or
        // not at all.
        _buttonTemplate = igui.m_takeAllButton != null ? igui.m_takeAllButton.gameObject : igui.m_craftButton?.gameObject;
        // If the crafting tab is missing, tabs fall back to the button template, which may itself
        // be null.
        _tabTemplate = igui.m_tabCraft != null ? igui.m_tabCraft.gameObject : _buttonTemplate;   // Valheim's crafting tab
        _scrollbarTemplate = igui.m_recipeListScroll != null ? igui.m_recipeListScroll.gameObject : null;   // the crafting list's scrollbar

        Canvas canvas = igui.GetComponentInParent<Canvas>();
        // Panels go on the top-level canvas. Without a canvas, InventoryGui's parent transform is
        // used.
        CanvasRoot = canvas != null ? canvas.rootCanvas.transform : igui.transform.parent;
        // Readiness depends only on finding a canvas root. Any sprite or template may still be
        // null, and every builder below has its own fallback for that.
        Ready = CanvasRoot != null;
        return Ready;
    }

    // ---- geometry ---------------------------------------------------------

    public static RectTransform Rect(Transform parent, string name)
    {
        RectTransform rt = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
        rt.SetParent(parent, false);
        // A child takes its parent's layer, and a root object goes on the UI layer.
        rt.gameObject.layer = parent != null ? parent.gameObject.layer : LayerMask.NameToLayer("UI");
        return rt;
    }

    /// <summary>Anchor to a fractional rect with pixel insets (left/bottom for minX/minY, right/top inset for max).</summary>
    public static RectTransform Anchor(this RectTransform rt, float minX, float minY, float maxX, float maxY,
        float left = 0f, float bottom = 0f, float right = 0f, float top = 0f)
    {
        rt.anchorMin = new Vector2(minX, minY);
        rt.anchorMax = new Vector2(maxX, maxY);
        rt.offsetMin = new Vector2(left, bottom);
        // Right and top are inward distances, and offsetMax takes them negated. For example, right
        // = 16 puts the right edge 16px left of the max anchor.
        rt.offsetMax = new Vector2(-right, -top);
        return rt;
    }

    /// <summary>Fill a parent with a uniform inset.</summary>
    public static RectTransform Fill(this RectTransform rt, float pad = 0f)
        => Anchor(rt, 0f, 0f, 1f, 1f, pad, pad, pad, pad);

    /// <summary>Pin top-left with a pixel rect (for absolutely placed panels on the Canvas).</summary>
    public static RectTransform TopLeft(this RectTransform rt, float x, float y, float w, float h)
    {
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        // y counts downward from the top edge, but anchoredPosition grows upward, so it is
        // negated. For example, y = 40 gives anchoredPosition.y = -40.
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    /// <summary>
    /// A negative argument leaves that property unchanged. A width or height sets both the min and
    /// preferred values, so a layout group cannot squeeze the element below them.
    /// </summary>
    public static LayoutElement Size(this Component c, float width = -1f, float height = -1f, float flex = -1f, float flexH = -1f)
    {
        // An existing LayoutElement is reused, so repeated calls adjust one component instead of
        // stacking several.
        LayoutElement le = c.GetComponent<LayoutElement>() ?? c.gameObject.AddComponent<LayoutElement>();
        if (width >= 0f) { le.preferredWidth = width; le.minWidth = width; }
        if (height >= 0f) { le.preferredHeight = height; le.minHeight = height; }
        if (flex >= 0f) le.flexibleWidth = flex;
        if (flexH >= 0f) le.flexibleHeight = flexH;
        return le;
    }

    /// <summary>An auto-laid-out horizontal row.</summary>
    public static HorizontalLayoutGroup HRow(Transform parent, string name, float spacing = 6f, int padding = 0)
    {
        RectTransform rt = Rect(parent, name);
        HorizontalLayoutGroup hlg = rt.gameObject.AddComponent<HorizontalLayoutGroup>();
        hlg.spacing = spacing;
        hlg.padding = new RectOffset(padding, padding, padding, padding);
        hlg.childAlignment = TextAnchor.MiddleLeft;
        hlg.childControlWidth = true;
        hlg.childControlHeight = true;
        hlg.childForceExpandWidth = false;
        hlg.childForceExpandHeight = false;
        return hlg;
    }

    /// <summary>An auto-laid-out vertical column.</summary>
    public static VerticalLayoutGroup VCol(Transform parent, string name, float spacing = 4f, int padding = 0)
    {
        RectTransform rt = Rect(parent, name);
        VerticalLayoutGroup vlg = rt.gameObject.AddComponent<VerticalLayoutGroup>();
        vlg.spacing = spacing;
        vlg.padding = new RectOffset(padding, padding, padding, padding);
        vlg.childAlignment = TextAnchor.UpperLeft;
        vlg.childControlWidth = true;
        vlg.childControlHeight = true;
        vlg.childForceExpandWidth = true;
        vlg.childForceExpandHeight = false;
        return vlg;
    }

    /// <summary>Flexible empty filler for row layouts.</summary>
    public static RectTransform Spacer(Transform parent, float width = -1f, float height = -1f, float flex = 1f)
    {
        RectTransform rt = Rect(parent, "spacer");
        // Only an axis with no fixed size gets flexibility. For example, Spacer(width: 8) is a
        // fixed 8px gap that flexes only vertically.
        Size(rt, width, height, width < 0 ? flex : -1, height < 0 ? flex : -1);
        return rt;
    }

    // ---- surfaces ---------------------------------------------------------

    /// <summary>Wooden panel using Valheim's woodpanel sprite family, or a flat brown fill when
    /// none was found.</summary>
    public static Image Panel(Transform parent, string name = "panel")
    {
        Image img = Rect(parent, name).gameObject.AddComponent<Image>();
        if (PanelSprite != null)
        {
            // The tint is white so the sliced sprite shows in its own colours.
            img.sprite = PanelSprite; img.type = Image.Type.Sliced; img.color = Color.white;
        }
        else
        {
            img.color = new Color(0.22f, 0.16f, 0.1f, 0.97f);
        }
        return img;
    }

    /// <summary>Dark interior panel for our framed layout. Copies the look of the player
    /// inventory's background so our body reads as part of the same screen; falls back to
    /// <see cref="Panel"/> when that background isn't available.</summary>
    public static Image DarkPanel(Transform parent, string name = "panel")
    {
        Image img = Panel(parent, name);
        InventoryGui igui = InventoryGui.instance;
        Transform bkg = igui != null && igui.m_player != null ? igui.m_player.Find("Bkg") : null;
        Image src;
        if (bkg != null && bkg.TryGetComponent(out src) && src.sprite != null)
        { img.sprite = src.sprite; img.type = src.type; img.material = src.material; img.color = src.color; img.pixelsPerUnitMultiplier = src.pixelsPerUnitMultiplier; }
        return img;
    }

    public static Image Inset(Transform parent, string name = "inset", float alpha = 0.55f)
    {
        Image img = Rect(parent, name).gameObject.AddComponent<Image>();
        if (InteriorSprite != null)
        { img.sprite = InteriorSprite; img.type = Image.Type.Sliced; img.color = new Color(1f, 1f, 1f, Mathf.Clamp01(alpha + 0.3f)); }
        else
        {
            img.color = new Color(0f, 0f, 0f, alpha);
        }
        return img;
    }

    public static Image Solid(Transform parent, Color color, string name = "solid")
    {
        Image img = Rect(parent, name).gameObject.AddComponent<Image>();
        // This is decoration only and never blocks clicks meant for what lies beneath it.
        img.color = color; img.raycastTarget = false;
        return img;
    }

    // ---- icons ------------------------------------------------------------

    /// <summary>A sprite, optionally on an item slot background.</summary>
    public static Image Icon(Transform parent, Sprite sprite, float size, bool slot = false)
    {
        RectTransform rt = Rect(parent, "icon");
        Size(rt, size, size);
        if (slot && SlotSprite != null)
        {
            Image bg = rt.gameObject.AddComponent<Image>();
            bg.sprite = SlotSprite; bg.type = Image.Type.Sliced;
            bg.color = new Color(1f, 1f, 1f, 0.8f);
        }
        // On a slot, the 3px inset keeps the icon inside the slot frame.
        Image img = Fill(Rect(rt, "img"), slot ? 3f : 0f).gameObject.AddComponent<Image>();
        img.sprite = sprite;
        img.preserveAspect = true;
        img.raycastTarget = false;
        // An Image with no sprite would draw a plain white box, so it is hidden until a sprite is
        // set.
        img.enabled = sprite != null;
        return img;
    }

    // ---- text -------------------------------------------------------------

    public static TextMeshProUGUI Text(Transform parent, string text,
        float size = 18f, Color? color = null, TextAlignmentOptions align = TextAlignmentOptions.Left,
        bool norse = false, string name = "text")
    {
        // Build inactive while the font and material are assigned.
        RectTransform rt = Rect(parent, name);
        rt.gameObject.SetActive(false);
        TextMeshProUGUI t = rt.gameObject.AddComponent<TextMeshProUGUI>();
        t.font = norse ? Norse : Font;
        // Norse currently shares Font, so norse text differs only by keeping the font asset's own
        // material instead of the title's shared one.
        if (!norse && FontMaterial != null) t.fontSharedMaterial = FontMaterial;
        rt.gameObject.SetActive(true);
        t.fontSize = size;
        t.color = color ?? Parchment;
        t.alignment = align;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.overflowMode = TextOverflowModes.Ellipsis;
        t.richText = true;
        // Text never catches clicks, so clicks pass through to the button or row underneath.
        t.raycastTarget = false;
        t.text = text;
        return t;
    }

    public static TextMeshProUGUI Wrap(this TextMeshProUGUI t)
    {
        t.textWrappingMode = TextWrappingModes.Normal;
        // Wrapped text is cut off at the bottom of its rect rather than ending in an ellipsis.
        t.overflowMode = TextOverflowModes.Truncate;
        return t;
    }

    // ---- widgets ------------------------------------------------------------

    /// <summary>A themed button: cloned from the game's button template when there is one (so it
    /// carries Valheim's state tinting, glow and sounds), else a sliced-sprite fallback box.</summary>
    public static Button Button(Transform parent, string label, UnityEngine.Events.UnityAction onClick,
        float width = 140f, float height = 34f, bool tab = false)
    {
        GameObject template = tab ? _tabTemplate : _buttonTemplate;
        GameObject go;
        Button btn;
        if (template != null)
        {
            go = UnityEngine.Object.Instantiate(template, parent, false);
            // The clone inherits the template's active state, which may be inactive.
            go.SetActive(true);
            // Drop the template's gamepad hints and tooltips; they belong to the original button.
            foreach (UIGamePad gp in go.GetComponentsInChildren<UIGamePad>(true))
                { if (gp.m_hint != null) UnityEngine.Object.Destroy(gp.m_hint); UnityEngine.Object.Destroy(gp); }
            // Copied tooltips would show the original button's text.
            foreach (UITooltip tip in go.GetComponentsInChildren<UITooltip>(true)) UnityEngine.Object.Destroy(tip);
            btn = go.GetComponent<Button>();
            // A fresh event object drops every listener copied from the template, persistent ones
            // included, so the clone never fires the inventory button's own action.
            btn.onClick = new Button.ButtonClickedEvent();
            btn.interactable = true;
            TMP_Text tmp = go.GetComponentInChildren<TMP_Text>(true);
            if (tmp != null)
            {
                tmp.text = label;
                tmp.textWrappingMode = TextWrappingModes.NoWrap;
                tmp.enableAutoSizing = true;
                tmp.fontSizeMin = 10f;
                // Auto-sizing shrinks long labels down to 10pt. The cap is at least 14pt, or the
                // template's own size if that is larger.
                tmp.fontSizeMax = Mathf.Max(14f, tmp.fontSize);
            }
            else
            {
                Fill(Text(go.transform, label, 16f, Parchment, TextAlignmentOptions.Center).rectTransform);
            }
        }
        else
        {
            go = Rect(parent, "button").gameObject;
            Image bg = go.AddComponent<Image>();
            bg.sprite = ButtonSprite;
            bg.type = Image.Type.Sliced;
            btn = go.AddComponent<Button>();
            btn.targetGraphic = bg;
            Fill(Text(go.transform, label, 16f, Parchment, TextAlignmentOptions.Center).rectTransform, 4f);
        }
        go.name = "btn_" + label;
        RectTransform rt = (RectTransform)go.transform;
        // Centre anchors plus an explicit sizeDelta let the button be placed freely. Size mirrors
        // the same size for layout groups.
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(width, height);
        Size(rt, width, height);
        if (onClick != null) btn.onClick.AddListener(onClick);
        return btn;
    }

    /// <summary>Give a dynamically built button Valheim's hover/click sounds by copying the
    /// <c>ButtonSfx</c> config of the inventory's own button template.</summary>
    public static void ButtonSound(GameObject go)
    {
        ButtonSfx src = _buttonTemplate != null ? _buttonTemplate.GetComponent<ButtonSfx>() : null;
        // Without the template's ButtonSfx, no sound is added.
        if (src == null) return;
        ButtonSfx sfx = go.AddComponent<ButtonSfx>();
        sfx.m_sfxPrefab = src.m_sfxPrefab;
        sfx.m_selectSfxPrefab = src.m_selectSfxPrefab;
        sfx.m_enterSfxPrefab = src.m_enterSfxPrefab;
    }


    public static void SetLabel(this Button b, string label)
    {
        // The label is the first TMP_Text under the button, including inactive ones. A button
        // without one is left unchanged.
        TMP_Text t = b.GetComponentInChildren<TMP_Text>(true);
        if (t != null) t.text = label;
    }

    public static Toggle Check(Transform parent, string label, bool value,
        UnityEngine.Events.UnityAction<bool> onChange, float width = 180f)
    {
        HorizontalLayoutGroup row = HRow(parent, "check_" + label, 6f);
        row.Size(width, 26f);

        RectTransform box = Rect(row.transform, "box");
        box.Size(22f, 22f);
        Image bg = box.gameObject.AddComponent<Image>();
        bg.sprite = CheckSprite;
        // Without the checkbox sprites, the box is a dark square and the mark is an orange fill
        // inset by 4px.
        if (CheckSprite == null) bg.color = new Color(0f, 0f, 0f, 0.6f);
        Image mark = Fill(Rect(box, "mark"), CheckSprite == null ? 4f : 0f).gameObject.AddComponent<Image>();
        mark.sprite = CheckMarkSprite;
        mark.color = CheckMarkSprite == null ? Orange : Color.white;

        Toggle t = row.gameObject.AddComponent<Toggle>();
        t.targetGraphic = bg;
        t.graphic = mark;
        t.isOn = value;
        if (onChange != null) t.onValueChanged.AddListener(onChange);

        if (!string.IsNullOrEmpty(label))
            Text(row.transform, label).Size(flex: 1f, height: 22f);
        return t;
    }

    /// <summary>A clipped vertical scroller. Parent rows/cells into the returned content rect; the
    /// ScrollRect is also returned out.</summary>
    public static RectTransform ScrollList(Transform parent, string name, out ScrollRect scroll,
        float spacing = 4f, int padding = 4)
    {
        RectTransform root = Rect(parent, name);
        scroll = root.gameObject.AddComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 3000f;

        // The viewport stops 16px short of the right edge. The 12px bar below fits in that strip
        // and leaves a 4px gap.
        RectTransform viewport = Rect(root, "viewport").Anchor(0f, 0f, 1f, 1f, 0f, 0f, 16f, 0f);	// 16px for the scrollbar column
        Image vpImg = viewport.gameObject.AddComponent<Image>();
        vpImg.color = new Color(0f, 0f, 0f, 0.01f);      // nearly invisible; the mask does the work
        viewport.gameObject.AddComponent<RectMask2D>();

        RectTransform content = Rect(viewport, "content");
        // The content is stretched across the top with its pivot at the top edge. As the
        // ContentSizeFitter sets its height from the children, it grows downward and the list
        // starts at the top.
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.offsetMin = content.offsetMax = Vector2.zero;
        VerticalLayoutGroup vlg = content.gameObject.AddComponent<VerticalLayoutGroup>();
        vlg.spacing = spacing;
        vlg.padding = new RectOffset(padding, padding, padding, padding);
        vlg.childControlWidth = true;
        vlg.childControlHeight = true;
        vlg.childForceExpandWidth = true;
        vlg.childForceExpandHeight = false;
        ContentSizeFitter csf = content.gameObject.AddComponent<ContentSizeFitter>();
        csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        scroll.viewport = viewport;
        scroll.content = content;

        if (_scrollbarTemplate != null)
        {
            GameObject sb = UnityEngine.Object.Instantiate(_scrollbarTemplate, root, false);
            sb.SetActive(true);
            foreach (UIGamePad gp in sb.GetComponentsInChildren<UIGamePad>(true)) UnityEngine.Object.Destroy(gp);
            RectTransform bar = (RectTransform)sb.transform;
            bar.anchorMin = new Vector2(1f, 0f);
            bar.anchorMax = new Vector2(1f, 1f);
            bar.pivot = new Vector2(1f, 0.5f);
            bar.offsetMin = new Vector2(-12f, 0f);	// within the 16px the viewport leaves free
            bar.offsetMax = new Vector2(0f, 0f);
            Scrollbar sbar = sb.GetComponent<Scrollbar>();
            // Replacing the event drops the crafting list's handlers that came with the clone, so
            // the bar drives only the ScrollRect it is assigned to.
            sbar.onValueChanged = new Scrollbar.ScrollEvent();
            sbar.direction = Scrollbar.Direction.BottomToTop;
            scroll.verticalScrollbar = sbar;
            // With auto-hide the bar disappears when the content fits, and the viewport is
            // expanded into the bar's space.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
            scroll.verticalScrollbarSpacing = 2f;
        }
        return content;
    }

    /// <summary>Destroy every child of a transform (for rebuilding lists).</summary>
    public static void Clear(Transform t)
    {
        for (int i = t.childCount - 1; i >= 0; i--)
        {
            GameObject c = t.GetChild(i).gameObject;
            // Hide now; Destroy only takes effect at the end of the frame.
            c.SetActive(false);
            UnityEngine.Object.Destroy(c);
        }
    }

    public static TextMeshProUGUI Field(Transform parent, string label, string value, float labelWidth = 110f, float height = 24f)
    {
        HorizontalLayoutGroup rt = HRow(parent, "field_" + label, 4f);
        // Width is left to the parent layout; only the height is fixed.
        rt.Size(-1, height);
        // A fixed label width lines up the values of stacked fields in one column.
        Text(rt.transform, label, 16f, Orange).Size(labelWidth, height);
        TextMeshProUGUI v = Text(rt.transform, value);
        v.Size(-1f, height, flex: 1f);
        return v;
    }

    /// <summary>Give a GameObject a vanilla hover tooltip (Valheim's own UITooltip) using the
    /// game's tooltip prefab.</summary>
    public static void Tooltip(GameObject go, string text)
    {
        // Empty text leaves any tooltip already on the object unchanged.
        if (string.IsNullOrEmpty(text)) return;
        UITooltip ut = go.GetComponent<UITooltip>() ?? go.AddComponent<UITooltip>();
        ut.m_text = text;
        // The prefab is looked up at call time. Before InventoryGui exists this is null, and the
        // tooltip gets no prefab.
        ut.m_tooltipPrefab = TooltipPrefab();
    }

    private static GameObject TooltipPrefab()
    {
        InventoryGui igui = InventoryGui.instance;
        if (igui == null) return null;
        UITooltip t = igui.m_playerGrid != null && igui.m_playerGrid.m_elementPrefab != null
            ? igui.m_playerGrid.m_elementPrefab.GetComponent<UITooltip>() : null;
        // The player grid's slot prefab is tried first, then any tooltip under the inventory GUI,
        // including inactive ones.
        if (t != null && t.m_tooltipPrefab != null) return t.m_tooltipPrefab;
        // Container panel / crafting list may hold live instances with the resolved prefab.
        foreach (UITooltip u in igui.GetComponentsInChildren<UITooltip>(true))
            if (u.m_tooltipPrefab != null) return u.m_tooltipPrefab;
        return null;
    }

    // A search field cloned from the build menu's Hud.m_buildUi.m_searchField, with its events
    // reset; a plain sliced box with our own text components when that source is missing or
    // a plain field is requested.
    public static TMP_InputField InputField(Transform parent, string placeholder,
        float width, float height, bool plain = false, bool findKeyHint = false)
    {
        TMP_InputField tmp = null;
        GameObject src = plain ? null
            : Hud.instance != null && Hud.instance.m_buildUi != null
              && Hud.instance.m_buildUi.m_searchField != null
            ? Hud.instance.m_buildUi.m_searchField.gameObject : null;
        if (src != null)
        {
            GameObject go = UnityEngine.Object.Instantiate(src, parent, false);
            go.name = "input";
            go.SetActive(true);
            // Drop the source's gamepad hints; keep its key hint only when the owner asks for it.
            foreach (UIGamePad gp in go.GetComponentsInChildren<UIGamePad>(true))
            { if (gp.m_hint != null) UnityEngine.Object.Destroy(gp.m_hint); UnityEngine.Object.Destroy(gp); }
            if (!findKeyHint)
                foreach (UIInputHint hint in go.GetComponentsInChildren<UIInputHint>(true))
                    UnityEngine.Object.DestroyImmediate(hint.gameObject);
            tmp = go.GetComponent<TMP_InputField>();
            // Each event is replaced so the clone keeps none of the build menu's search handlers;
            // only listeners the caller adds afterwards will run.
            tmp.onValueChanged = new TMP_InputField.OnChangeEvent();
            tmp.onSelect = new TMP_InputField.SelectionEvent();
            tmp.onDeselect = new TMP_InputField.SelectionEvent();
            tmp.onEndEdit = new TMP_InputField.SubmitEvent();
            tmp.onSubmit = new TMP_InputField.SubmitEvent();
            // This clears text carried over from the source field.
            tmp.text = "";
        }
        else
        {
        RectTransform rt = Rect(parent, "input");
        // Our own box: the sliced text field sprite.
        Image bg = rt.gameObject.AddComponent<Image>();
        bg.sprite = FieldSprite;
        bg.type = Image.Type.Sliced;
        if (FieldSprite == null) bg.color = new Color(0f, 0f, 0f, 0.6f);   // translucent dark behind the text
        RectTransform area = Rect(rt, "area").Fill(6f);
        area.gameObject.AddComponent<RectMask2D>();
        TextMeshProUGUI ph = Text(area, "", 18f, Grey, TextAlignmentOptions.Left, false, "Placeholder");
        ph.rectTransform.Fill();
        TextMeshProUGUI txt = Text(area, "", 18f, null, TextAlignmentOptions.Left, false, "Text");
        txt.rectTransform.Fill();

        // The component is added while the object is inactive so its viewport, text and
        // placeholder are wired before it is enabled. The previous active state is restored
        // afterwards.
        bool wasActive = rt.gameObject.activeSelf;
        rt.gameObject.SetActive(false);
        tmp = rt.gameObject.AddComponent<TMP_InputField>();
        tmp.textViewport = area;
        tmp.textComponent = txt;
        tmp.placeholder = ph;
        tmp.fontAsset = Font;
        tmp.customCaretColor = true;
        tmp.caretColor = Parchment;
        tmp.caretWidth = 2;
        tmp.selectionColor = new Color(Orange.r, Orange.g, Orange.b, 0.35f);
        rt.gameObject.SetActive(wasActive);
        }
        // This applies to both paths. If a cloned field's placeholder is not a TMP_Text, it keeps
        // the text it came with.
        if (tmp.placeholder is TMP_Text phTxt) phTxt.text = placeholder;
        RectTransform frt = (RectTransform)tmp.transform;
        frt.anchorMin = frt.anchorMax = new Vector2(0.5f, 0.5f);
        frt.pivot = new Vector2(0.5f, 0.5f);
        frt.sizeDelta = new Vector2(width, height);
        frt.Size(width, height);
        return tmp;
    }

    /// <summary>Put Valheim's cloned scrollbar down a ScrollRect's right edge. No-op until the
    /// template exists.</summary>
    public static void AttachScrollbar(RectTransform root, ScrollRect scroll)
    {
        if (_scrollbarTemplate == null) return;
        GameObject sb = UnityEngine.Object.Instantiate(_scrollbarTemplate, root, false);
        sb.SetActive(true);
        foreach (UIGamePad gp in sb.GetComponentsInChildren<UIGamePad>(true)) UnityEngine.Object.Destroy(gp);
        RectTransform bar = (RectTransform)sb.transform;
        bar.anchorMin = new Vector2(1f, 0f);
        bar.anchorMax = new Vector2(1f, 1f);
        bar.pivot = new Vector2(1f, 0.5f);
        bar.offsetMin = new Vector2(-12f, 0f);
        bar.offsetMax = new Vector2(0f, 0f);
        Scrollbar sbar = sb.GetComponent<Scrollbar>();
        sbar.onValueChanged = new Scrollbar.ScrollEvent();
        sbar.direction = Scrollbar.Direction.BottomToTop;
        scroll.verticalScrollbar = sbar;
        // Unlike ScrollList, this bar stays visible even when everything fits, and no bar spacing
        // is set.
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
    }

    public static bool TextFieldFocused()
    {
        GameObject sel = UnityEngine.EventSystems.EventSystem.current != null
            ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject : null;
        // A selected input field only counts while it is focused for typing.
        return sel != null && sel.TryGetComponent(out TMP_InputField tmp) && tmp.isFocused;
    }

    // ---- color & type (Valheim's HUD language) -----------------------------
    public static readonly Color Orange = new Color(1f, 0.631f, 0.235f);
    public static readonly Color Parchment = new Color(0.93f, 0.89f, 0.8f);
    public static readonly Color Grey = new Color(0.68f, 0.66f, 0.62f);
    public static readonly Color Dim = new Color(0f, 0f, 0f, 0.45f);
    public static readonly Color Red = new Color(1f, 0.38f, 0.32f);
    public static readonly Color Green = new Color(0.55f, 0.85f, 0.4f);

    /// <summary>Valheim's own recipe row prefab. Null until the inventory GUI exists.</summary>
    public static GameObject RecipeRowTemplate
        => InventoryGui.instance != null ? InventoryGui.instance.m_recipeElementPrefab : null;

    /// <summary>Vanilla recipe row pitch (the recipe list's spacing).</summary>
    public static float RecipeRowHeight
        => InventoryGui.instance != null ? InventoryGui.instance.m_recipeListSpace : 30f;
}
