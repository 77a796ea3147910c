// Stand-in for Unity's object model: objects that compare equal to null once destroyed, game
// objects holding components, a transform per object, Instantiate/Destroy, and a tiny engine loop
// (StandInEngine) that the host steps to run Start and Update on every live behaviour.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        // Unity's null check: a destroyed object equals null.
        private static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => ReferenceEquals(this, other) || other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, Position(original), Quaternion.identity);

        // A clone of a component is a clone of its whole game object; the matching component is
        // returned.
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            GameObject copy = source.Copy(position, rotation);
            return original is GameObject ? copy as T : copy.components[source.components.IndexOf(original as Component)] as T;
        }

        private static Vector3 Position(Object original) => (original as GameObject ?? (original as Component)?.gameObject)?.transform.position ?? Vector3.zero;

        // Destruction happens at once (Unity waits for the end of the frame); OnDestroy runs on
        // every component that was awake.
        public static void Destroy(Object target)
        {
            if (Dead(target)) return;
            if (target is Component component && !(target is Transform))
            {
                component.gameObject.components.Remove(component);
                StandInEngine.Retire(component);
                return;
            }
            GameObject gameObject = target as GameObject ?? ((Component)target).gameObject;
            foreach (Transform child in gameObject.transform.children.ToArray()) Destroy(child.gameObject);
            gameObject.destroyed = true;
            foreach (Component each in gameObject.components.ToArray()) StandInEngine.Retire(each);
            gameObject.transform.SetParent(null);
            StandInEngine.Objects.Remove(gameObject);
        }

    }

    public partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
            StandInEngine.Objects.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public int layer { get; set; }

        // An inactive object is a template (a prefab): its components sleep until it is activated.
        public void SetActive(bool value)
        {
            active = value;
            if (value) foreach (Component component in components.ToArray()) StandInEngine.Wake(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (activeInHierarchy) StandInEngine.Wake(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        // As in Unity, a copy's components are new ones that take the prefab's serialized (public)
        // fields; what Unity does not serialize (private state, dictionaries, delegates) starts as
        // in a new component. References to the prefab's own object or components point at the
        // copy's.
        internal GameObject Copy(Vector3 position, Quaternion rotation)
        {
            var copy = new GameObject(name + "(Clone)") { active = false, layer = layer };
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            var map = new Dictionary<object, object> { [this] = copy, [transform] = copy.transform };
            foreach (Component component in components.Skip(1))
            {
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.gameObject = copy;
                copy.components.Add(clone);
                map[component] = clone;
            }
            foreach (Component component in components.Skip(1))
                for (Type type = component.GetType(); type != typeof(Component); type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                        if (!field.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(field.FieldType) &&
                            !(field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(Dictionary<,>)))
                        {
                            object value = field.GetValue(component);
                            field.SetValue(map[component], value != null && map.TryGetValue(value, out object mapped) ? mapped : value);
                        }
            copy.SetActive(true);
            return copy;
        }
    }

    public partial class Component : Object
    {
        internal bool awake, started;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    }

    public partial class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public partial class MonoBehaviour : Behaviour { }

    public partial class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Transform parent { get; private set; }

        public void SetParent(Transform value)
        {
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
        }
    }

    /// <summary>
    /// The engine loop: the host calls Step to advance the clock one frame and run each live
    /// behaviour's Start (once) and Update, found by name as Unity does.
    /// </summary>
    public static partial class StandInEngine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<Component> Live = new List<Component>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            foreach (Component component in Live.ToArray())
            {
                if (component.destroyed || !(component is Behaviour behaviour) || !behaviour.enabled || !component.gameObject.activeInHierarchy) continue;
                if (!component.started)
                {
                    component.started = true;
                    Call(component, "Start");
                }
                if (!component.destroyed) Call(component, "Update");
            }
        }

        internal static void Wake(Component component)
        {
            if (component.awake || component.destroyed) return;
            component.awake = true;
            if (component is MonoBehaviour) Live.Add(component);
            Call(component, "Awake");
        }

        internal static void Retire(Component component)
        {
            if (component.destroyed) return;
            component.destroyed = true;
            if (!component.awake) return;
            Live.Remove(component);
            Call(component, "OnDestroy");
        }

        // As in Unity, an exception thrown by a message is logged and the frame goes on.
        private static void Call(Component component, string message)
        {
            Type type = component.GetType();
            if (!Methods.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type each = type; method == null && each != null && each != typeof(MonoBehaviour); each = each.BaseType)
                    method = each.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, message)] = method;
            }
            try { method?.Invoke(component, null); }
            catch (TargetInvocationException exception) { Debug.LogException(exception.InnerException ?? exception); }
        }
    }
}
