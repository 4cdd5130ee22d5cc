// Stand-in for the Unity engine: UnityEngine.Object (names, Unity's null, the registry of live
// objects, Destroy, Instantiate and the finders), Resources, SerializeField, Sprite and Material.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public enum FindObjectsSortMode
    {
        None
    }

    public class Object
    {
        // Every live object in creation order; destroyed ones are swept out when the list is next read.
        private static readonly List<Object> s_Live = new List<Object>();
        private static readonly List<Object> s_PendingDestroy = new List<Object>();
        private static bool s_NeedsSweep;

        private string m_Name = "";
        internal bool m_Destroyed;

        public Object()
        {
            s_Live.Add(this);
        }

        // A component's name is its GameObject's.
        public string name
        {
            get
            {
                if (this is Component c && !(c.m_GameObject is null))
                {
                    return c.m_GameObject.name;
                }
                return m_Name;
            }
            set
            {
                if (this is Component c && !(c.m_GameObject is null))
                {
                    c.m_GameObject.name = value;
                }
                else
                {
                    m_Name = value ?? "";
                }
            }
        }

        // Unity's null: a destroyed object equals null.
        private static bool IsNull(Object obj)
        {
            return obj is null || obj.m_Destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        /// <summary>
        /// This is plain reference equality, so a destroyed object does not Equals null here,
        /// whereas Unity's Equals uses the same destroyed-is-null test as ==.
        /// </summary>
        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return RuntimeHelpers.GetHashCode(this);
        }

        public override string ToString()
        {
            return m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";
        }

        internal void MarkDestroyed()
        {
            if (!m_Destroyed)
            {
                m_Destroyed = true;
                s_NeedsSweep = true;
            }
        }

        // What destroying means for this kind of object; GameObject and Component add to it.
        internal virtual void DestroyNow()
        {
            MarkDestroyed();
        }

        // A copy of the live objects of type T, in creation order.
        internal static List<T> Live<T>() where T : Object
        {
            if (s_NeedsSweep)
            {
                s_Live.RemoveAll(o => o.m_Destroyed);
                s_NeedsSweep = false;
            }
            var found = new List<T>();
            foreach (Object o in s_Live)
            {
                if (o is T t)
                {
                    found.Add(t);
                }
            }
            return found;
        }

        public static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            s_PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            obj.DestroyNow();
        }

        // End of frame: what Destroy asked for (and whatever OnDestroy asks for in turn).
        internal static void RunPendingDestroys()
        {
            while (s_PendingDestroy.Count > 0)
            {
                Object[] batch = s_PendingDestroy.ToArray();
                s_PendingDestroy.Clear();
                foreach (Object obj in batch)
                {
                    if (!obj.m_Destroyed)
                    {
                        obj.DestroyNow();
                    }
                }
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // Only a GameObject is marked here: for a component, go is null and the next line
            // throws, whereas Unity keeps the component's GameObject. No check is made that the
            // object is a root, whereas Unity warns when it is not.
            GameObject go = target as GameObject;
            go.m_DontDestroyOnLoad = true;
        }

        // Scene objects of type T on GameObjects that are active in the hierarchy.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (T obj in Live<T>())
            {
                GameObject go = obj as GameObject;
                if (go is null && obj is Component c)
                {
                    go = c.m_GameObject;
                }
                if (go != null && go.activeInHierarchy)
                {
                    found.Add(obj);
                }
            }
            return found.ToArray();
        }

        // Copies a GameObject with its children and components.
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            // worldPositionStays is never read, and only a GameObject original is handled: for a
            // component, source is null, whereas Unity copies the component's GameObject and
            // returns the copied component.
            GameObject source = original as GameObject;

            var map = new Dictionary<Object, Object>();
            GameObject copy = Cloner.CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            copy.transform.SetParentCore(parent);
            copy.SyncTree();
            return (T)map[original];
        }
    }

    // Copies GameObject trees as Unity's serialization does for Instantiate.
    internal static class Cloner
    {
        private const int MaxDepth = 10;
        private static readonly MethodInfo s_MemberwiseClone =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        public static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CopyObjects(source, null, map, pairs);
            foreach (KeyValuePair<Component, Component> pair in pairs)
            {
                CopyFields(pair.Key, pair.Value, pair.Key.GetType(), map, 0);
            }
            return root;
        }

        // The GameObjects and blank components first, so references can be pointed at the copies.
        private static GameObject CopyObjects(GameObject source, Transform parent, Dictionary<Object, Object> map,
            List<KeyValuePair<Component, Component>> pairs)
        {
            var copy = new GameObject(source.name, source.transform.GetType(), source.activeSelf);
            copy.layer = source.layer;
            map[source] = copy;
            map[source.transform] = copy.transform;
            pairs.Add(new KeyValuePair<Component, Component>(source.transform, copy.transform));
            if (!(parent is null))
            {
                copy.transform.SetParentCore(parent);
            }
            foreach (Component c in source.m_Components)
            {
                if (c is Transform)
                {
                    continue;
                }
                Component cc = copy.AddComponentCore(c.GetType());
                map[c] = cc;
                pairs.Add(new KeyValuePair<Component, Component>(c, cc));
            }
            foreach (Transform child in source.transform.m_Children)
            {
                CopyObjects(child.gameObject, copy.transform, map, pairs);
            }
            return copy;
        }

        // Public and [SerializeField] fields, through the class hierarchy below UnityEngine.Object.
        private static void CopyFields(object from, object to, Type type, Dictionary<Object, Object> map, int depth)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(flags))
                {
                    if (field.IsInitOnly || field.IsNotSerialized || !IsSerializable(field.FieldType))
                    {
                        continue;
                    }
                    if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), false))
                    {
                        continue;
                    }
                    field.SetValue(to, CloneValue(field.GetValue(from), field.FieldType, map, depth));
                }
            }
        }

        private static object CloneValue(object value, Type type, Dictionary<Object, Object> map, int depth)
        {
            if (value == null)
            {
                // A null field of a plain [Serializable] class stays null in the copy, whereas
                // Unity's serializer gives the copy a new instance with default values.
                return null;
            }
            if (value is Object obj)
            {
                return map.TryGetValue(obj, out Object copy) ? copy : obj;
            }
            if (type.IsValueType || value is string)
            {
                return value;
            }
            if (value is UnityEventBase)
            {
                // Listeners are not copied.
                return Activator.CreateInstance(value.GetType(), true);
            }
            if (value is Array array)
            {
                Type elementType = type.GetElementType();
                Array result = Array.CreateInstance(elementType, array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    result.SetValue(CloneValue(array.GetValue(i), elementType, map, depth), i);
                }
                return result;
            }
            if (IsList(type))
            {
                Type elementType = type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in (IList)value)
                {
                    list.Add(CloneValue(item, elementType, map, depth));
                }
                return list;
            }
            // A plain [Serializable] class: a copy, with its own serialized fields copied the same way.
            if (depth >= MaxDepth)
            {
                return null;
            }
            // Fields that are not serialized keep the source's values through MemberwiseClone,
            // whereas Unity builds a fresh object, so those fields would hold their defaults.
            object clone = s_MemberwiseClone.Invoke(value, null);
            CopyFields(value, clone, value.GetType(), map, depth + 1);
            return clone;
        }

        private static bool IsList(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
        }

        // What Unity would serialize: values, strings, Objects, events, arrays and lists of
        // those, and the project's own [Serializable] classes.
        private static bool IsSerializable(Type type)
        {
            if (type.IsValueType || type == typeof(string))
            {
                return true;
            }
            if (typeof(Object).IsAssignableFrom(type) || typeof(UnityEventBase).IsAssignableFrom(type))
            {
                return true;
            }
            if (typeof(Delegate).IsAssignableFrom(type))
            {
                return false;
            }
            if (type.IsArray)
            {
                return type.GetArrayRank() == 1 && IsSerializable(type.GetElementType());
            }
            if (IsList(type))
            {
                return IsSerializable(type.GetGenericArguments()[0]);
            }
            string ns = type.Namespace ?? "";
            return type.IsClass && !type.IsAbstract && type.IsSerializable
                && type.Assembly != typeof(object).Assembly && !ns.StartsWith("System");
        }
    }

    public static class Resources
    {
        // Every live object of type T, inactive and assets included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.Live<T>().ToArray();
        }
    }

    public class Sprite : Object
    {
    }

    public class Material : Object
    {
    }
}
