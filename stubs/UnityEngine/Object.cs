// Stand-in for the Unity engine's object model: Object, GameObject, Component, Transform, Behaviour, MonoBehaviour, ScriptableObject.
/*
 * Keeps every live GameObject in one list that the Find calls search. A destroyed object tests
 * false and equals null, as in Unity. AddComponent calls Awake and Destroy calls OnDestroy; the
 * frame step in Time calls Update and LateUpdate through the same message sender.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsInactive
    {
        Exclude,
        Include,
    }

    public enum FindObjectsSortMode
    {
        None,
    }

    public class Object
    {
        private bool destroyed;

        public virtual string name { get; set; }

        public static implicit operator bool(Object obj) => !IsNull(obj);

        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => base.Equals(other);

        public override int GetHashCode() => base.GetHashCode();

        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj.destroyed;

        public static T[] FindObjectsByType<T>(FindObjectsInactive findInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return GameObject.Live
                .Where(go => findInactive == FindObjectsInactive.Include || go.activeInHierarchy)
                .SelectMany(go => go.Components.OfType<T>())
                .ToArray();
        }

        public static T FindFirstObjectByType<T>(FindObjectsInactive findInactive) where T : Object
        {
            return FindObjectsByType<T>(findInactive, FindObjectsSortMode.None).FirstOrDefault();
        }

        /// <summary>
        /// Host lever. Destroys a GameObject with its children, or one component; each
        /// MonoBehaviour gets OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToList())
                    Destroy(child.gameObject);
                foreach (Component component in go.Components.ToList())
                    Destroy(component);
                go.transform.SetParent(null);
                GameObject.Live.Remove(go);
            }
            else if (obj is Component component)
            {
                component.gameObject.Components.Remove(component);
                if (component is MonoBehaviour behaviour) behaviour.SendMessage("OnDestroy");
            }
            obj.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Live.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Host lever: the physics layer, read by the terrain line cast.</summary>
        public int layer;

        /// <summary>Host lever.</summary>
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Host lever: adds the component and calls its Awake, as Unity does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            Components.Add(component);
            if (component is MonoBehaviour behaviour) behaviour.SendMessage("Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T[] GetComponents<T>() => gameObject.Components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return new T[0];
            return GetComponents<T>()
                .Concat(transform.Children.SelectMany(child => child.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent { get; private set; }
        public Transform root => parent == null ? this : parent.root;
        public int childCount => Children.Count;

        /// <summary>World position; a child does not move with its parent.</summary>
        public Vector3 position;

        public Transform GetChild(int index) => Children[index];

        /// <summary>True for this transform itself and for any transform below the given one.</summary>
        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent)
                if (t == other) return true;
            return false;
        }

        /// <summary>Host lever.</summary>
        public void SetParent(Transform newParent)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Calls the named Unity message (Awake, Update, ...) when the class declares it.</summary>
        internal void SendMessage(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, null);
        }
    }

    public class ScriptableObject : Object
    {
    }
}
