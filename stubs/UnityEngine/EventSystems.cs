// Stand-in for the Unity engine: UnityEngine.Events (UnityAction, UnityEvent) and
// UnityEngine.EventSystems (EventSystem with its selection, the pointer event data and handler
// interfaces). There is no input module: the host calls the handlers itself.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> m_Calls = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_Calls.Add(call);

        // Over a copy, so a listener may add or remove listeners.
        public void Invoke()
        {
            foreach (UnityAction call in m_Calls.ToArray())
            {
                call();
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> m_Calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => m_Calls.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in m_Calls.ToArray())
            {
                call(arg0);
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IBeginDragHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IEndDragHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }

    public interface ISelectHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public interface IDeselectHandler
    {
        void OnDeselect(BaseEventData eventData);
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        // Screen pixels from the bottom left.
        public Vector2 position { get; set; }

        // Null for an overlay canvas.
        public Camera pressEventCamera { get; set; }

        public InputButton button { get; set; }
    }

    public class EventSystem : MonoBehaviour
    {
        private GameObject m_Selected;
        private bool m_Selecting;

        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject => m_Selected;

        // The old selection hears OnDeselect, the new one OnSelect. A call made while that is going
        // on (an edit ending that clears the selection, say) is ignored, as in Unity.
        public void SetSelectedGameObject(GameObject selected)
        {
            if (m_Selecting || selected == m_Selected)
            {
                return;
            }
            m_Selecting = true;
            try
            {
                GameObject previous = m_Selected;
                if (previous != null)
                {
                    foreach (IDeselectHandler handler in previous.GetComponents<IDeselectHandler>())
                    {
                        handler.OnDeselect(new BaseEventData(this));
                    }
                }
                m_Selected = selected;
                if (selected != null)
                {
                    foreach (ISelectHandler handler in selected.GetComponents<ISelectHandler>())
                    {
                        handler.OnSelect(new BaseEventData(this));
                    }
                }
            }
            finally
            {
                m_Selecting = false;
            }
        }

        private void OnEnable()
        {
            current = this;
        }

        private void OnDisable()
        {
            if (current == this)
            {
                current = null;
            }
        }
    }
}
