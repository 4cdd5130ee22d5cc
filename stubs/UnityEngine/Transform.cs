// Stand-in for the Unity engine: Transform and RectTransform (the hierarchy and positions, no
// rotation), RectTransformUtility, Canvas, CanvasRenderer and Camera. A root canvas covers the
// screen, so world units are screen pixels with the bottom-left of the screen at 0,0.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        [SerializeField] internal Vector3 m_LocalPosition;
        [SerializeField] private Vector3 m_LocalScale = Vector3.one;

        public Transform parent
        {
            get => m_Parent;
        }

        public int childCount => m_Children.Count;

        public Transform GetChild(int index)
        {
            return m_Children[index];
        }

        // The children as they are now, so the loop may move or destroy them.
        public IEnumerator GetEnumerator()
        {
            return m_Children.ToArray().GetEnumerator();
        }

        // The local values stay (every caller passes worldPositionStays false).
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            // worldPositionStays is ignored here. Unity keeps the world position when that
            // argument is true and recomputes the local values to do so.
            if (SetParentCore(parent))
            {
                m_GameObject.SyncTree();
            }
        }

        internal bool SetParentCore(Transform parent)
        {
            if (ReferenceEquals(parent, m_Parent))
            {
                return false;
            }
            for (Transform p = parent; !(p is null); p = p.m_Parent)
            {
                if (ReferenceEquals(p, this))
                {
                    Debug.LogError("Can't put " + name + " under itself.");
                    return false;
                }
            }
            if (!(m_Parent is null))
            {
                m_Parent.m_Children.Remove(this);
            }
            m_Parent = parent;
            if (!(parent is null))
            {
                parent.m_Children.Add(this);
            }
            return true;
        }

        public int GetSiblingIndex()
        {
            // A transform without a parent always reports 0 in this stub. In Unity, root objects
            // have their own order among the scene's roots.
            return m_Parent is null ? 0 : m_Parent.m_Children.IndexOf(this);
        }

        public void SetSiblingIndex(int index)
        {
            if (m_Parent is null)
            {
                // Root objects are left as they are here, whereas Unity reorders them among the
                // scene's roots.
                return;
            }
            List<Transform> siblings = m_Parent.m_Children;
            siblings.Remove(this);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
        }

        public void SetAsFirstSibling()
        {
            SetSiblingIndex(0);
        }

        public void SetAsLastSibling()
        {
            SetSiblingIndex(int.MaxValue);
        }

        // A child by name, or a path of names ("a/b"), inactive children included.
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.m_Children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next is null)
                {
                    return null;
                }
                current = next;
            }
            return current;
        }

        public virtual Vector3 localPosition
        {
            get => m_LocalPosition;
            set => m_LocalPosition = value;
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set => m_LocalScale = value;
        }

        public Vector3 position
        {
            get => m_Parent is null ? localPosition : m_Parent.TransformPoint(localPosition);
            set => localPosition = m_Parent is null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Vector3 lossyScale => m_Parent is null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        public Vector3 TransformPoint(Vector3 localPoint)
        {
            return position + Vector3.Scale(lossyScale, localPoint);
        }

        public Vector3 InverseTransformPoint(Vector3 worldPoint)
        {
            return Divide(worldPoint - position, lossyScale);
        }

        private static Vector3 Divide(Vector3 a, Vector3 b)
        {
            return new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);
        }
    }

    // Laid out in its parent RectTransform's rect: the anchors pick a reference area in it, sizeDelta
    // adds to that area's size, and the pivot sits anchoredPosition away from its point in that area.
    public class RectTransform : Transform
    {
        [SerializeField] private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_AnchoredPosition;
        [SerializeField] private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        [SerializeField] private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin
        {
            get => m_AnchorMin;
            set => m_AnchorMin = value;
        }

        public Vector2 anchorMax
        {
            get => m_AnchorMax;
            set => m_AnchorMax = value;
        }

        public Vector2 anchoredPosition
        {
            get => m_AnchoredPosition;
            set => m_AnchoredPosition = value;
        }

        public Vector2 sizeDelta
        {
            get => m_SizeDelta;
            set => m_SizeDelta = value;
        }

        public Vector2 pivot
        {
            get => m_Pivot;
            set => m_Pivot = value;
        }

        // The lower-left corner relative to the lower-left anchor.
        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 shift = value - offsetMin;
                m_SizeDelta -= shift;
                m_AnchoredPosition += Vector2.Scale(shift, Vector2.one - m_Pivot);
            }
        }

        // The upper-right corner relative to the upper-right anchor.
        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 shift = value - offsetMax;
                m_SizeDelta += shift;
                m_AnchoredPosition += Vector2.Scale(shift, m_Pivot);
            }
        }

        // A Canvas with no RectTransform above it takes the whole screen.
        private bool IsRootCanvas => !(m_Parent is RectTransform) && GetComponent<Canvas>() != null;

        // The anchors' area in the parent's local space (a point at the origin without a RectTransform parent).
        private void Reference(out Vector2 min, out Vector2 max)
        {
            Rect area = m_Parent is RectTransform p ? p.rect : default;
            min = area.min + Vector2.Scale(area.size, m_AnchorMin);
            max = area.min + Vector2.Scale(area.size, m_AnchorMax);
        }

        // In local space: the pivot is at 0,0.
        public Rect rect
        {
            get
            {
                if (IsRootCanvas)
                {
                    Vector2 screen = Engine.ScreenSize;
                    Vector3 scale = localScale;
                    Vector2 size = new Vector2(scale.x == 0f ? 0f : screen.x / scale.x, scale.y == 0f ? 0f : screen.y / scale.y);
                    return new Rect(-size.x / 2f, -size.y / 2f, size.x, size.y);
                }
                Reference(out Vector2 min, out Vector2 max);
                Vector2 s = max - min + m_SizeDelta;
                return new Rect(-m_Pivot.x * s.x, -m_Pivot.y * s.y, s.x, s.y);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (IsRootCanvas)
                {
                    return new Vector3(Engine.ScreenSize.x / 2f, Engine.ScreenSize.y / 2f, m_LocalPosition.z);
                }
                Reference(out Vector2 min, out Vector2 max);
                Vector2 xy = min + Vector2.Scale(max - min, m_Pivot) + m_AnchoredPosition;
                return new Vector3(xy.x, xy.y, m_LocalPosition.z);
            }
            set
            {
                m_LocalPosition.z = value.z;
                if (IsRootCanvas)
                {
                    return;
                }
                Reference(out Vector2 min, out Vector2 max);
                m_AnchoredPosition = (Vector2)value - (min + Vector2.Scale(max - min, m_Pivot));
            }
        }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }

    public static class RectTransformUtility
    {
        // The corners of child and of its active RectTransforms below it, in root's local space.
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            RectTransform[] rects = child.GetComponentsInChildren<RectTransform>(false);
            if (rects.Length == 0)
            {
                return new Bounds(Vector3.zero, Vector3.zero);
            }
            var corners = new Vector3[4];
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            foreach (RectTransform rt in rects)
            {
                rt.GetWorldCorners(corners);
                foreach (Vector3 corner in corners)
                {
                    Vector3 p = root.InverseTransformPoint(corner);
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
            }
            var center = new Vector3((min.x + max.x) / 2f, (min.y + max.y) / 2f, min.z);
            return new Bounds(center, new Vector3(max.x - min.x, max.y - min.y, 0f));
        }

        // On an overlay canvas a screen point is a world point.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The camera argument is ignored here and the result is always true. Unity casts a ray
            // through a given camera and returns false when that ray misses the rectangle's plane.
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }

    public class Canvas : Behaviour
    {
        [field: SerializeField] public bool overrideSorting { get; set; }
        [field: SerializeField] public int sortingOrder { get; set; }

        // The Canvas closest to the root among this one and those above it.
        public Canvas rootCanvas
        {
            get
            {
                Canvas found = this;
                for (Transform t = transform.parent; !(t is null); t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null)
                    {
                        found = c;
                    }
                }
                return found;
            }
        }
    }

    public class CanvasRenderer : Component
    {
    }

    public class Camera : Behaviour
    {
    }
}
