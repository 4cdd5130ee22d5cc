// Stand-in for the Unity engine: TextMesh Pro (TMPro). Texts hold their settings as data;
// TMP_InputField is edited as a player would: clicked to focus, typed into through Engine.Type,
// ended with Return, Escape or by selecting something else.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Left = 513,
        Center = 514,
        BottomRight = 1028,
        MidlineLeft = 4097
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
        Truncate = 3
    }

    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public abstract class TMP_Text : Graphic
    {
        [SerializeField] private string m_text = "";

        public string text
        {
            get => m_text;
            set => m_text = value ?? "";
        }

        [field: SerializeField] public TMP_FontAsset font { get; set; }
        [field: SerializeField] public Material fontSharedMaterial { get; set; }
        [field: SerializeField] public float fontSize { get; set; } = 36f;
        [field: SerializeField] public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        [field: SerializeField] public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        [field: SerializeField] public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        [field: SerializeField] public bool richText { get; set; } = true;
        [field: SerializeField] public bool enableAutoSizing { get; set; }
        [field: SerializeField] public float fontSizeMin { get; set; } = 18f;
        [field: SerializeField] public float fontSizeMax { get; set; } = 72f;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable, IPointerClickHandler, ISelectHandler, IDeselectHandler
    {
        public enum ContentType
        {
            Standard = 0,
            IntegerNumber = 2
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class SelectionEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        private static TMP_InputField s_LastFocused;

        [SerializeField] private string m_Text = "";
        [SerializeField] private int m_CharacterLimit;
        private bool m_Focused;
        private bool m_AllSelected;
        private string m_OriginalText = "";

        [field: SerializeField] public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        [field: SerializeField] public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        [field: SerializeField] public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        [field: SerializeField] public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        [field: SerializeField] public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        [field: SerializeField] public TMP_Text textComponent { get; set; }
        [field: SerializeField] public Graphic placeholder { get; set; }
        [field: SerializeField] public RectTransform textViewport { get; set; }
        [field: SerializeField] public TMP_FontAsset fontAsset { get; set; }
        [field: SerializeField] public bool customCaretColor { get; set; }
        [field: SerializeField] public Color caretColor { get; set; } = new Color(0.2f, 0.2f, 0.2f);
        [field: SerializeField] public int caretWidth { get; set; } = 1;
        [field: SerializeField] public Color selectionColor { get; set; } = new Color(0.66f, 0.81f, 1f, 0.75f);
        [field: SerializeField] public ContentType contentType { get; set; }

        // The field Engine.Type writes into.
        internal static TMP_InputField Focused => s_LastFocused != null && s_LastFocused.m_Focused ? s_LastFocused : null;

        public bool isFocused => m_Focused;

        // 0: no limit.
        public int characterLimit
        {
            get => m_CharacterLimit;
            set => m_CharacterLimit = Math.Max(0, value);
        }

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string value)
        {
            SetText(value, false);
        }

        private void SetText(string value, bool notify)
        {
            value = value ?? "";
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit)
            {
                value = value.Substring(0, m_CharacterLimit);
            }
            bool changed = value != m_Text;
            m_Text = value;
            Show();
            if (changed && notify)
            {
                onValueChanged.Invoke(m_Text);
            }
        }

        // The text component shows the text; the placeholder shows while there is none.
        private void Show()
        {
            if (textComponent != null)
            {
                textComponent.text = m_Text;
            }
            if (placeholder != null)
            {
                placeholder.enabled = m_Text.Length == 0;
            }
        }

        // Focused, the way a first click leaves it: all of the text selected, so typing replaces it.
        public void ActivateInputField()
        {
            if (m_Focused || !isActiveAndEnabled || !interactable)
            {
                return;
            }
            // Focus takes hold at once here, with the whole text selected. TextMesh Pro's input
            // field only marks itself to activate, and the activation happens on its next update.
            m_Focused = true;
            m_AllSelected = m_Text.Length > 0;
            m_OriginalText = m_Text;
            s_LastFocused = this;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (TakeClick(eventData))
            {
                ActivateInputField();
            }
        }

        public void OnSelect(BaseEventData eventData)
        {
            onSelect.Invoke(m_Text);
            ActivateInputField();
        }

        public void OnDeselect(BaseEventData eventData)
        {
            EndEdit(false);
            onDeselect.Invoke(m_Text);
        }

        // No longer focused before the events go out, so a listener that changes the selection
        // doesn't end the edit a second time.
        private void EndEdit(bool submit)
        {
            if (!m_Focused)
            {
                return;
            }
            m_Focused = false;
            m_AllSelected = false;
            if (submit)
            {
                onSubmit.Invoke(m_Text);
            }
            onEndEdit.Invoke(m_Text);
        }

        private void LetGo()
        {
            EventSystem events = EventSystem.current;
            if (events != null && events.currentSelectedGameObject == gameObject)
            {
                events.SetSelectedGameObject(null);
            }
        }

        // Return submits; Escape puts back the text the edit started with; Backspace deletes.
        private void Update()
        {
            if (!m_Focused)
            {
                return;
            }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                EndEdit(true);
                LetGo();
            }
            else if (Input.GetKeyDown(KeyCode.Escape))
            {
                SetText(m_OriginalText, true);
                EndEdit(false);
                LetGo();
            }
            else if (Input.GetKeyDown(KeyCode.Backspace))
            {
                // This stub has no caret, so Backspace always removes the last character, or
                // clears the text when all of it is selected. TextMesh Pro deletes the character
                // before the caret.
                string rest = m_AllSelected ? "" : m_Text.Substring(0, Math.Max(0, m_Text.Length - 1));
                m_AllSelected = false;
                SetText(rest, true);
            }
        }

        internal void TypeText(string typed)
        {
            foreach (char ch in typed)
            {
                if (!m_Focused)
                {
                    return;
                }
                // Typed characters always go at the end here, or replace the whole text when all
                // of it is selected. TextMesh Pro inserts them at the caret instead.
                string before = m_AllSelected ? "" : m_Text;
                if (!Accepts(before, ch) || (m_CharacterLimit > 0 && before.Length >= m_CharacterLimit))
                {
                    continue;
                }
                m_AllSelected = false;
                SetText(before + ch, true);
            }
        }

        private bool Accepts(string before, char ch)
        {
            bool digit = ch >= '0' && ch <= '9';
            switch (contentType)
            {
                case ContentType.IntegerNumber:
                    return digit || (ch == '-' && before.Length == 0);
                default:
                    return !char.IsControl(ch);
            }
        }

        private void OnEnable()
        {
            Show();
        }

        private void OnDisable()
        {
            EndEdit(false);
        }
    }
}
