using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StorageMaster
{
    // A box over the chest's own name. Click it, type, Enter (or click away) to save the name;
    // the X takes the name off again.
    public static class ChestRename
    {
        private const float FieldW = 260f;
        private const float FieldH = 38f;
        private const float ResetSize = 28f;

        private static TMP_InputField _field;
        private static Button _reset;
        private static Container _shown;            // The chest the box belongs to

        // True while the box is being typed in, and for a frame after editing ends, so the
        // keys and clicks meant for the box don't reach anything else.
        public static bool BlocksInput =>
            _field != null && _field.gameObject.activeInHierarchy && _field.isFocused
            || Time.frameCount <= _swallowUntilFrame;
        /// <summary>
        /// Starts below any frame number, so nothing is swallowed before the first edit.
        /// </summary>
        private static int _swallowUntilFrame = -10;

        // ---- The box: built once, placed every frame over the game's own label ----------------

        private static void Ensure(InventoryGui gui)
        {
            // Built only once; if UIKit.Init fails, _field stays null and the next call tries
            // again.
            if (_field != null) return;
            if (gui.m_containerName == null || !UI.UIKit.Init()) return;

            _field = UI.UIKit.InputField(gui.m_containerName.transform.parent, "",
                FieldW, FieldH, plain: true, findKeyHint: false);
            _field.name = "StorageMaster_ChestName";
            foreach (TMP_Text text in new[] { _field.textComponent, _field.placeholder as TMP_Text })
                if (text != null)
                {
                    // A FIXED size: long names shrink instead of overflowing onto the buttons.
                    text.fontSize = 22f;
                    text.enableAutoSizing = false;
                    text.alignment = TextAlignmentOptions.Center;
                }
            _field.textComponent.color = UI.UIKit.Parchment;
            _field.characterLimit = 32;
            _field.onEndEdit.AddListener(text =>
            {
                Save();
                // Enter, or clicking off, is "done".
                _swallowUntilFrame = Time.frameCount + 1;
                if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            });

            UI.UIKit.Tooltip(_field.gameObject,
                "Click to name this chest, then press Enter. The name shows when you look at it and in the Storage window.");

            // X: take the name off.
            _reset = UI.UIKit.Button(_field.transform, "X", ResetName, ResetSize, ResetSize);
            _reset.name = "StorageMaster_ResetName";
            var r = (RectTransform)_reset.transform;
            r.pivot = r.anchorMin = r.anchorMax = new Vector2(1f, 0.5f);
            r.anchoredPosition = new Vector2(-5f, 0f);
            // Keep the text clear of the X.
            RectTransform viewport = _field.textViewport;
            if (viewport != null)
            {
                // The text is inset by the same amount on both sides, so centred names stay
                // centred while clearing the X.
                viewport.offsetMin = new Vector2(ResetSize + 8f, viewport.offsetMin.y);
                viewport.offsetMax = new Vector2(-(ResetSize + 8f), viewport.offsetMax.y);
            }
            UI.UIKit.Tooltip(_reset.gameObject, "Remove the name.");
        }

        // The title's own frame → the exact place of the box.
        private static void Position(TMP_Text title)
        {
            RectTransform titleRect = title.rectTransform;
            RectTransform field = (RectTransform)_field.transform;
            field.pivot = field.anchorMin = field.anchorMax = new Vector2(0.5f, 0.5f);
            field.sizeDelta = new Vector2(FieldW, FieldH);
            // Placed in world space at the title's centre, so it follows the title whatever its
            // anchors are.
            field.position = titleRect.TransformPoint(titleRect.rect.center);
        }

        private static void Save()
        {
            if (_shown == null || _field == null) return;
            // Compared after trimming, as SetLabel trims too; an unchanged name leaves the ZDO
            // alone, and a non-owner's Save writes nothing.
            string typed = _field.text.Trim();
            if (typed != ChestAccess.GetLabel(_shown))
                ChestAccess.SetLabel(_shown, _field.text);
        }

        private static void ResetName()
        {
            if (_shown == null) return;
            ChestAccess.SetLabel(_shown, "");
            _field.SetTextWithoutNotify("");
            // Clicking X leaves it selected; clear the selection so the next keys aren't taken by it.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
        }

        // ---- After UpdateContainer has dressed the chest window

        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
            [HarmonyPostfix]
            private static void UpdateContainer(InventoryGui __instance)
            {
                Ensure(__instance);
                if (_field == null) return;

                Container current = __instance.m_currentContainer;
                bool showing = current != null && current.m_nview != null && current.m_nview.IsValid()
                    && current.GetComponent<TombStone>() == null;

                // Another chest: save the name typed for the old one, and show the new one's.
                if (current != _shown)
                {
                    // Save runs while _shown is still the old chest, so the typed name goes to the
                    // chest it was typed for.
                    Save();
                    // Graves and chests without a valid network view get no box, and _shown is
                    // null for them.
                    _shown = showing ? current : null;
                    if (_shown != null) _field.SetTextWithoutNotify(ChestAccess.GetLabel(_shown));
                }

                _field.gameObject.SetActive(showing);
                // The game's own title is hidden while the box covers it.
                __instance.m_containerName.enabled = !showing;
                if (!showing) { _reset.gameObject.SetActive(false); return; }

                Position(__instance.m_containerName);

                bool mine = current.IsOwner();
                _field.interactable = mine;

                // Only the chest's owner can edit the name; the game's own title shows as the hint.
                string label = ChestAccess.GetLabel(current);
                if (_field.placeholder is TMP_Text hint) hint.text = __instance.m_containerName.text;
                // While the box is focused, the stored name never overwrites what is being typed.
                if (!_field.isFocused && _field.text != label) _field.SetTextWithoutNotify(label);
                // The X only shows to the owner, and only when there is a name to take off.
                _reset.gameObject.SetActive(mine && label.Length > 0);
            }
        }
    }
}
