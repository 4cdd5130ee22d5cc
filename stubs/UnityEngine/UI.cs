// Stand-in for the Unity engine: UnityEngine.UI. Graphics, layout and scrolling are data only
// (nothing is drawn or laid out); Button and Toggle answer clicks the host passes them.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public Material material { get; set; }
        [field: SerializeField] public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type
        {
            Simple,
            Sliced
        }

        [field: SerializeField] public Sprite sprite { get; set; }
        [field: SerializeField] public Type type { get; set; }
        [field: SerializeField] public bool preserveAspect { get; set; }
        [field: SerializeField] public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color selectedColor { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color(1f, 1f, 1f),
            highlightedColor = new Color(0.96f, 0.96f, 0.96f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f)
        };
    }

    public class Selectable : MonoBehaviour
    {
        [field: SerializeField] public bool interactable { get; set; } = true;
        [field: SerializeField] public Graphic targetGraphic { get; set; }
        [field: SerializeField] public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        public virtual void Select()
        {
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject);
            }
        }

        // A left click on a selectable that is active, enabled and interactable; pressing it
        // selects it, as Unity's pointer-down does.
        internal bool TakeClick(PointerEventData eventData)
        {
            if (eventData == null || eventData.button != PointerEventData.InputButton.Left
                || !isActiveAndEnabled || !interactable)
            {
                return false;
            }
            Select();
            return true;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        [field: SerializeField] public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (TakeClick(eventData))
            {
                onClick.Invoke();
            }
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        // Shown while on.
        public Graphic graphic;
        public ToggleEvent onValueChanged = new ToggleEvent();
        [SerializeField] private bool m_IsOn;

        public bool isOn
        {
            get => m_IsOn;
            set => Set(value, true);
        }

        public void SetIsOnWithoutNotify(bool value)
        {
            Set(value, false);
        }

        private void Set(bool value, bool notify)
        {
            bool changed = m_IsOn != value;
            m_IsOn = value;
            if (graphic != null)
            {
                // The graphic is switched on and off in this stub. Unity's Toggle leaves it
                // enabled and fades its alpha to 1 or 0 instead.
                graphic.enabled = value;
            }
            if (changed && notify)
            {
                onValueChanged.Invoke(value);
            }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (TakeClick(eventData))
            {
                isOn = !isOn;
            }
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight,
            BottomToTop
        }

        [Serializable]
        public class ScrollEvent : UnityEvent<float>
        {
        }

        [field: SerializeField] public Direction direction { get; set; }
        [field: SerializeField] public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
    }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType
        {
            Elastic,
            Clamped
        }

        public enum ScrollbarVisibility
        {
            Permanent,
            AutoHideAndExpandViewport
        }

        [field: SerializeField] public bool horizontal { get; set; } = true;
        [field: SerializeField] public bool vertical { get; set; } = true;
        [field: SerializeField] public MovementType movementType { get; set; } = MovementType.Elastic;
        [field: SerializeField] public float scrollSensitivity { get; set; } = 1f;
        [field: SerializeField] public RectTransform viewport { get; set; }
        [field: SerializeField] public RectTransform content { get; set; }
        [field: SerializeField] public Scrollbar verticalScrollbar { get; set; }
        [field: SerializeField] public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        [field: SerializeField] public float verticalScrollbarSpacing { get; set; }
    }

    public class RectMask2D : MonoBehaviour
    {
    }

    public class Mask : MonoBehaviour
    {
    }

    public class GraphicRaycaster : MonoBehaviour
    {
    }

    public class LayoutElement : MonoBehaviour
    {
        [field: SerializeField] public float minWidth { get; set; } = -1f;
        [field: SerializeField] public float minHeight { get; set; } = -1f;
        [field: SerializeField] public float preferredWidth { get; set; } = -1f;
        [field: SerializeField] public float preferredHeight { get; set; } = -1f;
        [field: SerializeField] public float flexibleWidth { get; set; } = -1f;
        [field: SerializeField] public float flexibleHeight { get; set; } = -1f;
    }

    public abstract class LayoutGroup : MonoBehaviour
    {
        [field: SerializeField] public RectOffset padding { get; set; } = new RectOffset();
        [field: SerializeField] public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [field: SerializeField] public float spacing { get; set; }
        [field: SerializeField] public bool childForceExpandWidth { get; set; } = true;
        [field: SerializeField] public bool childForceExpandHeight { get; set; } = true;
        [field: SerializeField] public bool childControlWidth { get; set; } = true;
        [field: SerializeField] public bool childControlHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            PreferredSize
        }

        [field: SerializeField] public FitMode verticalFit { get; set; }
    }
}
