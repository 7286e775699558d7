// Stand-in for UnityEngine.Object, GameObject, Component, Behaviour and MonoBehaviour: names,
// instance IDs, destruction (a destroyed object compares equal to null, as in Unity), components
// on game objects, and Instantiate, which copies a whole hierarchy with its components and points
// every reference into the copied hierarchy at the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private static int _nextId;
        private static readonly List<Object> _alive = new List<Object>();
        private int _id;
        private bool _destroyed;
        private string _name = "";

        public Object()
        {
            Register();
        }

        public virtual string name
        {
            get { return _name; }
            set { _name = value; }
        }

        public int GetInstanceID()
        {
            return _id;
        }

        private void Register()
        {
            _id = ++_nextId;
            _destroyed = false;
            RenewPointer();
            _alive.Add(this);
        }

        internal bool IsDestroyed => _destroyed;

        // Every live object of a type, in creation order; the physics and resource queries scan it.
        internal static IEnumerable<T> Alive<T>() where T : Object
        {
            var snapshot = _alive.ToArray();
            for (int i = 0; i < snapshot.Length; i++)
                if (snapshot[i] is T t && !t._destroyed) yield return t;
        }

        // Unity destroys at the end of the frame; nothing here reads an object in between, so it
        // is destroyed at once.
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.OnDestroy();
        }

        internal virtual void OnDestroy()
        {
            _destroyed = true;
            _alive.Remove(this);
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a._destroyed;
            bool bNull = (object)b == null || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other == null && _destroyed;
        }

        public override int GetHashCode()
        {
            return _id;
        }

        /// <summary>
        /// Unlike Unity, the copy runs no Awake, OnEnable or Start, and every field, public or
        /// private, serialized or not, is carried over, whereas Unity copies only serialized
        /// fields.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            Object copy = CopyOf(original);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) t.SetPositionAndRotation(position, rotation);
            return (T)copy;
        }

        private static Object CopyOf(Object original)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject root = original as GameObject ?? (original as Component)?.gameObject;
            if (root == null) return CloneBare(original);
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyHierarchy(root, null, map);
            copy.name = root.name + "(Clone)";
            // References are pointed at the copies only once every object in the hierarchy exists.
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Value is Component c && !(c is Transform)) RemapFields(c, map);
            return original is GameObject ? copy : (Object)map[original];
        }

        private static GameObject CopyHierarchy(GameObject source, Transform parent, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name);
            go.layer = source.layer;
            go.SetActive(source.activeSelf);
            map[source] = go;
            map[source.transform] = go.transform;
            Transform st = source.transform, ct = go.transform;
            if (parent != null) ct.SetParent(parent, false);
            ct.localPosition = st.localPosition;
            ct.localRotation = st.localRotation;
            ct.localScale = st.localScale;
            foreach (Component c in source.Components)
            {
                if (c is Transform) continue;
                var copy = (Component)CloneBare(c);
                go.Attach(copy);
                map[c] = copy;
            }
            for (int i = 0; i < st.childCount; i++)
                CopyHierarchy(st.GetChild(i).gameObject, ct, map);
            return go;
        }

        private static readonly MethodInfo _memberwiseClone =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static Object CloneBare(Object original)
        {
            var copy = (Object)_memberwiseClone.Invoke(original, null);
            copy.Register();
            return copy;
        }

        // Fields declared by the stand-in's own base classes hold its bookkeeping, not the
        // component's data.
        private static bool IsBookkeeping(Type declaring)
        {
            return declaring == typeof(Object) || declaring == typeof(Component) || declaring == typeof(Il2CppObjectBase);
        }

        private static void RemapFields(object target, Dictionary<object, object> map)
        {
            for (Type t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                if (IsBookkeeping(t)) continue;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && f.FieldType.IsValueType) continue;
                    f.SetValue(target, Remap(f.GetValue(target), map));
                }
            }
        }

        // A reference into the copied hierarchy goes to its copy; objects outside it (a shared
        // mesh, another avatar) stay shared; collections and plain data objects are copied so the
        // copy does not share them with the original.
        private static object Remap(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            Type type = value.GetType();
            if (value is Object || value is Type || value is Delegate || value is string || type.IsPrimitive || type.IsEnum)
                return map.TryGetValue(value, out object mapped) ? mapped : value;
            if (map.TryGetValue(value, out object done)) return done;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                map[value] = copy;
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && type.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            if (type.IsValueType)
            {
                if (type.Namespace == "UnityEngine") return value;
                object boxed = value;
                RemapFields(boxed, map);
                return boxed;
            }
            object clone = _memberwiseClone.Invoke(value, null);
            map[value] = clone;
            RemapFields(clone, map);
            return clone;
        }
    }

    public enum PrimitiveType
    {
        Sphere,
        Cube
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform => (Transform)_components[0];

        public int layer { get; set; }

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                    if (!t.gameObject._activeSelf) return false;
                return true;
            }
        }

        /// <summary>
        /// Only sets the flag, unlike Unity, where a change also calls OnEnable or OnDisable on the
        /// object's behaviours.
        /// </summary>
        public void SetActive(bool value)
        {
            _activeSelf = value;
        }

        internal IEnumerable<Component> Components => _components.ToArray();

        internal void Attach(Component c)
        {
            c.Owner = this;
            _components.Add(c);
        }

        internal void Detach(Component c)
        {
            _components.Remove(c);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            Attach(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components)
                if (c is T t && c != null) return t;
            return default(T);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        // Root first, then each child's subtree depth first, components in the order added.
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return new Il2CppArrayBase<T>(found.ToArray());
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeSelf) return;
            foreach (Component c in t.gameObject._components)
                if (c is T item && c != null) found.Add(item);
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), includeInactive, found);
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject go in Alive<GameObject>())
                if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }

        /// <summary>
        /// Unlike Unity, the primitive gets no MeshFilter or mesh, only a renderer and a collider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>().material = new Material(Shader.Find("Standard"));
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>().radius = 0.5f;
            else go.AddComponent<BoxCollider>().size = Vector3.one;
            return go;
        }

        internal override void OnDestroy()
        {
            if (IsDestroyed) return;
            base.OnDestroy();
            Transform t = transform;
            for (int i = t.childCount - 1; i >= 0; i--) t.GetChild(i).gameObject.OnDestroy();
            if (t.parent != null) t.SetParent(null, true);
            foreach (Component c in _components.ToArray()) c.OnDestroy();
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;

        public GameObject gameObject => Owner;

        public Transform transform => Owner != null ? Owner.transform : null;

        /// <summary>
        /// Setting name on a component writes a field that this getter ignores while the component
        /// is attached, so the game object keeps its name; in Unity the setter renames the game
        /// object.
        /// </summary>
        public override string name
        {
            get { return Owner != null ? Owner.name : base.name; }
        }

        public T GetComponent<T>()
        {
            return Owner.GetComponent<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return Owner.GetComponentInChildren<T>(includeInactive);
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return Owner.GetComponentsInChildren<T>(includeInactive);
        }

        /// <summary>
        /// Destroying a Transform here destroys its whole game object, whereas Unity refuses, logs
        /// an error and leaves both in place.
        /// </summary>
        internal override void OnDestroy()
        {
            if (IsDestroyed) return;
            // A transform goes only with its game object.
            if (this is Transform && Owner != null && !Owner.IsDestroyed) { Owner.OnDestroy(); return; }
            Owner?.Detach(this);
            base.OnDestroy();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag here; in Unity, disabling a behaviour also stops its Update calls and calls
        /// OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }
}
