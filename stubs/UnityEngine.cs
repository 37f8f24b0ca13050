// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.Events, UnityEngine.InputSystem,
// UnityEngine.SceneManagement): objects, hierarchies, components and their
// messages, RectTransform layout numbers, coroutines and a frame loop driven by the host
// (StandInPlayerLoop.RunFrame). Nothing is rendered; textures and sprites only keep their sizes.
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using UnityEngine.Events;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // ---- values ---------------------------------------------------------------------------------

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public float magnitude => MathF.Sqrt(x * x + y * y);

        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, Vector2 b) => Scale(a, b);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        // Like Unity, equality is approximate (squared distance below 1e-10).
        public static bool operator ==(Vector2 a, Vector2 b)
        {
            Vector2 d = a - b;
            return d.x * d.x + d.y * d.y < 9.99999944E-11f;
        }
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);

        public override bool Equals(object other) => other is Vector2 v && x.Equals(v.x) && y.Equals(v.y);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) { this.x = x; this.y = y; z = 0f; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return d.x * d.x + d.y * d.y + d.z * d.z < 9.99999944E-11f;
        }
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override bool Equals(object other) => other is Vector3 v && x.Equals(v.x) && y.Equals(v.y) && z.Equals(v.z);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    /// <summary>Stored only: the stand-in applies no rotation.</summary>
    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        public static bool operator ==(Color l, Color r)
        {
            float dr = l.r - r.r, dg = l.g - r.g, db = l.b - r.b, da = l.a - r.a;
            return dr * dr + dg * dg + db * db + da * da < 9.99999944E-11f;
        }
        public static bool operator !=(Color l, Color r) => !(l == r);

        public override bool Equals(object other) => other is Color c && r.Equals(c.r) && g.Equals(c.g) && b.Equals(c.b) && a.Equals(c.a);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 min => new Vector2(xMin, yMin);
        public Vector2 max => new Vector2(xMax, yMax);
        public Vector2 size => new Vector2(width, height);
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture,
            "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
    }

    /// <summary>Stored only: nothing evaluates the curve in the stand-in.</summary>
    public class AnimationCurve
    {
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve();
    }

    // ---- objects --------------------------------------------------------------------------------

    public class Object
    {
        // Live objects in creation order; destroyed ones are dropped at the end of each frame.
        internal static readonly List<Object> s_live = new List<Object>();
        private static int s_nextInstanceId;

        private readonly int m_instanceId;
        private string m_name = string.Empty;
        internal bool m_destroyed;

        public Object()
        {
            m_instanceId = ++s_nextInstanceId;
            s_live.Add(this);
        }

        public virtual string name
        {
            get => m_name;
            set => m_name = value ?? string.Empty;
        }

        public int GetInstanceID() => m_instanceId;

        internal static bool IsDead(Object o) => o is null || o.m_destroyed;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool deadA = IsDead(a), deadB = IsDead(b);
            if (deadA || deadB) return deadA && deadB;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsDead(o);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_destroyed;
        public override int GetHashCode() => m_instanceId;
        public override string ToString() => $"{name} ({GetType().FullName})";

        /// <summary>Destroys the object at the end of the current (or next) frame.</summary>
        public static void Destroy(Object obj)
        {
            if (IsDead(obj)) return;
            if (obj is Transform t)
            {
                Debug.LogError($"Can't destroy Transform component of '{t.name}'. Destroy the game object instead.");
                return;
            }
            StandInPlayerLoop.s_pendingDestroy.Add(obj);
        }

        /// <summary>
        /// DontDestroyOnLoad does nothing in this stub. Unity moves the target's root GameObject
        /// into a scene that is kept across scene loads, but this stub has no scene loading for
        /// that to matter.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        /// <summary>
        /// Copies the original's whole hierarchy under <paramref name="parent"/>. Every copied
        /// component gets the original's instance fields, with references into the copied hierarchy
        /// pointed at their copies; the copies active in hierarchy then get Awake and OnEnable.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (IsDead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.m_gameObject;
            // Only GameObjects and components can be copied here. Unity's Instantiate also copies
            // other objects, such as ScriptableObjects and materials.
            if (source is null) throw new NotSupportedException($"The stand-in cannot instantiate a {original.GetType().Name}.");

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component from, Component to)>();
            GameObject copy = CloneTree(source, map, pairs);
            copy.name = source.name + "(Clone)";
            foreach ((Component from, Component to) in pairs)
                CopyFields(from, to, map);
            if (parent is not null)
            {
                copy.transform.m_parent = parent;
                parent.m_children.Add(copy.transform);
            }
            copy.RefreshActivity();
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.m_activeSelf = source.m_activeSelf;
            source.transform.CopyValuesTo(copy.transform);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component component in source.m_components)
            {
                if (component is Transform) continue;
                var created = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(created);
                map[component] = created;
                pairs.Add((component, created));
            }
            foreach (Transform child in source.transform.m_children)
            {
                GameObject childCopy = CloneTree(child.m_gameObject, map, pairs);
                childCopy.transform.m_parent = copy.transform;
                copy.transform.m_children.Add(childCopy.transform);
            }
            return copy;
        }

        /// <summary>
        /// Every instance field below the base classes is copied here, public or private,
        /// serialized or not, and a field holding a plain class instance ends up shared by both
        /// copies. Unity's Instantiate copies only serialized fields (public or marked
        /// SerializeField) and gives each serializable class field its own copy.
        /// </summary>
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            // The fields of Object, Component, Behaviour and MonoBehaviour are the stand-in's own
            // bookkeeping and are not copied; only enabled is carried over.
            for (Type type = from.GetType(); type != null && type != typeof(MonoBehaviour) && type != typeof(Behaviour)
                 && type != typeof(Component) && type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(flags))
                    field.SetValue(to, Remap(field.GetValue(from), map));
            }
            if (from is Behaviour fromBehaviour)
                ((Behaviour)to).m_enabled = fromBehaviour.m_enabled;
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out Object copy) ? copy : o;
                case Array array when array.Rank == 1 && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()):
                    var newArray = (Array)array.Clone();
                    for (int i = 0; i < newArray.Length; i++) newArray.SetValue(Remap(array.GetValue(i), map), i);
                    return newArray;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>)
                                     && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]):
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) newList.Add(Remap(item, map));
                    return newList;
                case UnityEvent unityEvent:
                    // The copy gets its own event (with the listeners it had), so that listeners
                    // added later to one of them do not reach the other.
                    return unityEvent.CopyForInstantiate();
                default:
                    return value;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private readonly Transform m_transform;
        internal bool m_activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            components ??= Type.EmptyTypes;
            m_transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            Attach(m_transform);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                    AddComponent(type);
            }
        }

        public Transform transform => m_transform;
        public bool activeSelf => m_activeSelf;
        public Scene scene => new Scene(!m_destroyed);

        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed) return false;
                for (Transform t = m_transform; t is not null; t = t.m_parent)
                {
                    if (!t.m_gameObject.m_activeSelf) return false;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            RefreshActivity();
        }

        internal void Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException($"AddComponent needs a concrete Component type, not {componentType}.");
            if (typeof(Transform).IsAssignableFrom(componentType))
                throw new ArgumentException("A GameObject has exactly one Transform, made with it.");
            // A RequireComponent attribute on the type is not read here, so no required components
            // come with it, whereas Unity adds them along with the new component.
            var component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            if (component is Behaviour behaviour && activeInHierarchy)
                behaviour.Activate();
            return component;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in m_components)
            {
                if (type.IsInstanceOfType(component)) return component;
            }
            return null;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
            {
                if (component is T found) return found;
            }
            return default;
        }

        public T[] GetComponents<T>()
        {
            var result = new List<T>();
            foreach (Component component in m_components)
            {
                if (component is T found) result.Add(found);
            }
            return result.ToArray();
        }

        /// <summary>This object first, then its ancestors.</summary>
        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched as well in this stub. Unity's GetComponentInParent
            // without includeInactive returns components only from active objects.
            for (Transform t = m_transform; t is not null; t = t.m_parent)
            {
                T found = t.m_gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>Depth first, this object first; inactive objects only with includeInactive.</summary>
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            foreach (GameObject node in Subtree())
            {
                if (!includeInactive && !node.activeInHierarchy) continue;
                T found = node.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            foreach (GameObject node in Subtree())
            {
                if (!includeInactive && !node.activeInHierarchy) continue;
                result.AddRange(node.GetComponents<T>());
            }
            return result.ToArray();
        }

        /// <summary>This object and all its descendants, depth first in sibling order.</summary>
        internal List<GameObject> Subtree()
        {
            var nodes = new List<GameObject>();
            var stack = new Stack<Transform>();
            stack.Push(m_transform);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                nodes.Add(t.m_gameObject);
                for (int i = t.m_children.Count - 1; i >= 0; i--) stack.Push(t.m_children[i]);
            }
            return nodes;
        }

        /// <summary>
        /// After a change of activeSelf or parent: behaviours of objects now active in hierarchy get
        /// Awake (once) and OnEnable, those of objects now inactive get OnDisable.
        /// </summary>
        internal void RefreshActivity()
        {
            foreach (GameObject node in Subtree())
            {
                foreach (Component component in node.m_components.ToArray())
                {
                    if (component is not Behaviour behaviour || behaviour.m_destroyed) continue;
                    if (node.activeInHierarchy) behaviour.Activate();
                    else behaviour.Deactivate();
                }
            }
        }

        internal void DestroyNow()
        {
            List<GameObject> nodes = Subtree();
            foreach (GameObject node in nodes)
            {
                foreach (Component component in node.m_components.ToArray())
                    (component as Behaviour)?.Deactivate();
            }
            foreach (GameObject node in nodes)
            {
                foreach (Component component in node.m_components.ToArray())
                {
                    if (component is Behaviour behaviour && behaviour.m_awoken)
                        Messages.Send(behaviour, "OnDestroy");
                }
            }
            Transform parent = m_transform.m_parent;
            if (parent is not null)
            {
                parent.m_children.Remove(m_transform);
                m_transform.m_parent = null;
            }
            foreach (GameObject node in nodes)
            {
                node.m_destroyed = true;
                foreach (Component component in node.m_components) component.m_destroyed = true;
            }
        }

        internal void DestroyComponentNow(Component component)
        {
            if (component is Behaviour behaviour)
            {
                behaviour.Deactivate();
                if (behaviour.m_awoken) Messages.Send(behaviour, "OnDestroy");
            }
            m_components.Remove(component);
            component.m_destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;

        public override string name
        {
            get => m_gameObject is null ? base.name : m_gameObject.name;
            set
            {
                if (m_gameObject is null) base.name = value;
                else m_gameObject.name = value;
            }
        }

        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        internal bool m_awoken;
        internal bool m_live;     // OnEnable delivered and OnDisable not yet
        internal bool m_started;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_destroyed || m_gameObject is null) return;
                if (!value) Deactivate();
                else if (m_gameObject.activeInHierarchy) Activate();
            }
        }

        public bool isActiveAndEnabled => !m_destroyed && m_enabled && m_gameObject is not null && m_gameObject.activeInHierarchy;

        internal void Activate()
        {
            if (!m_awoken)
            {
                m_awoken = true;
                Messages.Send(this, "Awake");
            }
            if (m_enabled && !m_live && !m_destroyed && m_gameObject.activeInHierarchy)
            {
                m_live = true;
                Messages.Send(this, "OnEnable");
            }
        }

        internal void Deactivate()
        {
            if (!m_live) return;
            m_live = false;
            // This also runs when enabled is set to false, so disabling a behaviour ends its
            // coroutines here. In Unity a disabled behaviour's coroutines keep running; only
            // deactivating the GameObject or destroying the behaviour stops them.
            StandInPlayerLoop.StopCoroutinesOf(this);
            Messages.Send(this, "OnDisable");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine's first step at once; it then resumes in later frames.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (!isActiveAndEnabled)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive or the behaviour is disabled!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            StandInPlayerLoop.s_coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine is not null && ReferenceEquals(routine.m_owner, this))
                routine.m_done = true;
        }
    }

    /// <summary>Finds and sends the messages (Awake, Start, Update...) by name, any access, no parameters.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string message)
        {
            if (s_methods.TryGetValue((type, message), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour); t = t.BaseType)
                found = t.GetMethod(message, flags, null, Type.EmptyTypes, null);
            s_methods[(type, message)] = found;
            return found;
        }

        /// <summary>An exception in a message is logged and the loop goes on, as in Unity.</summary>
        internal static void Send(Behaviour target, string message)
        {
            MethodInfo method = Find(target.GetType(), message);
            if (method == null) return;
            try
            {
                object result = method.Invoke(target, null);
                // A Start that is a coroutine runs as one.
                if (result is IEnumerator routine && target is MonoBehaviour mono)
                    mono.StartCoroutine(routine);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException ?? exception);
            }
        }
    }

    // ---- transforms -----------------------------------------------------------------------------

    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        private Vector3 m_localScale = Vector3.one;
        private Quaternion m_localRotation = Quaternion.identity;

        internal Transform() { }

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value, true);
        }

        public int childCount => m_children.Count;

        public virtual Vector3 localPosition
        {
            get => m_localPosition;
            set => m_localPosition = value;
        }

        public Vector3 localScale
        {
            get => m_localScale;
            set => m_localScale = value;
        }

        public Quaternion localRotation
        {
            get => m_localRotation;
            set => m_localRotation = value;
        }

        public Vector3 position
        {
            get => m_parent is null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent is null ? value : m_parent.InverseTransformPoint(value);
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        /// <summary>Local values are kept whatever worldPositionStays says.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, m_parent)) return;
            for (Transform t = parent; t is not null; t = t.m_parent)
            {
                if (ReferenceEquals(t, this))
                {
                    Debug.LogError($"Cannot parent '{name}' under itself or one of its children.");
                    return;
                }
            }
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            m_gameObject.RefreshActivity();
        }

        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here, while Unity
        /// throws a UnityException saying the child is out of bounds.
        /// </summary>
        public Transform GetChild(int index) => m_children[index];

        /// <summary>The first direct child with this name, active or not.</summary>
        public Transform Find(string n)
        {
            // Names are compared whole here, so a name with slashes only matches a child literally
            // named that. Unity reads slashes as a path and searches down through the hierarchy.
            foreach (Transform child in m_children)
            {
                if (child.name == n) return child;
            }
            return null;
        }

        /// <summary>
        /// A root gets 0 here, whereas Unity gives a root its index among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => m_parent is null ? 0 : m_parent.m_children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            // A root is left where it is in this stub, whereas Unity reorders it among the scene's
            // root objects.
            if (m_parent is null) return;
            List<Transform> siblings = m_parent.m_children;
            siblings.Remove(this);
            siblings.Insert(Math.Clamp(index, 0, siblings.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>Local point to world, through the parents' positions and scales.</summary>
        public Vector3 TransformPoint(Vector3 point)
        {
            // No rotation is applied here, unlike Unity, whose TransformPoint also rotates by
            // localRotation. The results agree only while every rotation on the path is the
            // identity.
            Vector3 inParent = localPosition + Vector3.Scale(m_localScale, point);
            return m_parent is null ? inParent : m_parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = m_parent is null ? point : m_parent.InverseTransformPoint(point);
            Vector3 d = inParent - localPosition;
            // A zero scale collapses every point onto the origin.
            return new Vector3(Divide(d.x, m_localScale.x), Divide(d.y, m_localScale.y), Divide(d.z, m_localScale.z));
        }

        private static float Divide(float value, float scale) => scale == 0f ? 0f : value / scale;

        internal virtual void CopyValuesTo(Transform target)
        {
            target.m_localPosition = m_localPosition;
            target.m_localScale = m_localScale;
            target.m_localRotation = m_localRotation;
        }
    }

    public sealed class RectTransform : Transform
    {
        private Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_pivot = new Vector2(0.5f, 0.5f);
        private Vector2 m_anchoredPosition = Vector2.zero;
        private Vector2 m_sizeDelta = new Vector2(100f, 100f);

        internal RectTransform() { }

        public Vector2 anchorMin { get => m_anchorMin; set => m_anchorMin = value; }
        public Vector2 anchorMax { get => m_anchorMax; set => m_anchorMax = value; }
        public Vector2 pivot { get => m_pivot; set => m_pivot = value; }
        public Vector2 anchoredPosition { get => m_anchoredPosition; set => m_anchoredPosition = value; }
        public Vector2 sizeDelta { get => m_sizeDelta; set => m_sizeDelta = value; }

        // Without a RectTransform parent (a root, or a plain Transform parent) the parent rect is
        // empty and at the origin.
        private Rect ParentRect => m_parent is RectTransform parentRect ? parentRect.rect : default;

        /// <summary>size = parent size * (anchorMax - anchorMin) + sizeDelta, placed around the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentRect.size, m_anchorMax - m_anchorMin) + m_sizeDelta;
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>The pivot's place in the parent: parent rect min + parent size * lerp(anchors, pivot) + anchoredPosition.</summary>
        public override Vector3 localPosition
        {
            get
            {
                Rect parentRect = ParentRect;
                Vector2 anchor = m_anchorMin + Vector2.Scale(m_anchorMax - m_anchorMin, m_pivot);
                Vector2 p = parentRect.min + Vector2.Scale(parentRect.size, anchor) + m_anchoredPosition;
                return new Vector3(p.x, p.y, m_localPosition.z);
            }
            set
            {
                Vector3 current = localPosition;
                m_anchoredPosition += new Vector2(value.x - current.x, value.y - current.y);
                m_localPosition.z = value.z;
            }
        }

        /// <summary>The lower-left corner relative to the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get => m_anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot);
            set
            {
                // Moves the lower-left corner and keeps the upper-right one.
                Vector2 change = value - offsetMin;
                m_sizeDelta -= change;
                m_anchoredPosition += Vector2.Scale(change, Vector2.one - m_pivot);
            }
        }

        /// <summary>The upper-right corner relative to the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get => m_anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot);
            set
            {
                // Moves the upper-right corner and keeps the lower-left one.
                Vector2 change = value - offsetMax;
                m_sizeDelta += change;
                m_anchoredPosition += Vector2.Scale(change, m_pivot);
            }
        }

        /// <summary>Fills bottom-left, top-left, top-right, bottom-right in world space.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        internal override void CopyValuesTo(Transform target)
        {
            base.CopyValuesTo(target);
            var rectTarget = (RectTransform)target;
            rectTarget.m_anchorMin = m_anchorMin;
            rectTarget.m_anchorMax = m_anchorMax;
            rectTarget.m_pivot = m_pivot;
            rectTarget.m_anchoredPosition = m_anchoredPosition;
            rectTarget.m_sizeDelta = m_sizeDelta;
        }
    }

    /// <summary>
    /// Empty in this stub, so a root canvas's RectTransform keeps its 100 x 100 default unless set.
    /// In Unity a root canvas in screen-space overlay mode is sized to the screen.
    /// </summary>
    public class Canvas : Behaviour { }

    /// <summary>
    /// These values are only stored here. In Unity, alpha fades every graphic below the group, and
    /// interactable and blocksRaycasts reach the selectables and raycasts below it.
    /// </summary>
    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    // ---- assets ---------------------------------------------------------------------------------

    public class Material : Object { }

    public enum TextureFormat { RGBA32 }

    public enum FilterMode { Bilinear }

    public enum TextureWrapMode { Clamp }

    public class Texture : Object
    {
        internal int m_width;
        internal int m_height;

        public int width => m_width;
        public int height => m_height;
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The format and mip-chain arguments are ignored in this stub, while Unity creates the
        /// texture with them.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_width = width;
            m_height = height;
        }

        /// <summary>Nothing is drawn: the pixels are only checked against the size.</summary>
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < width * height)
                throw new ArgumentException("Array size must be at least width*height.");
        }

        /// <summary>
        /// Empty here, whereas Unity uploads the texture's changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>True for a PNG, whose size is read from its IHDR header; false for anything else.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Unity also decodes JPG data, and on success it replaces the texture's pixels, format
            // and size. This stub accepts only a PNG and changes only width and height.
            if (tex is null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < PngSignature.Length; i++)
            {
                if (data[i] != PngSignature[i]) return false;
            }
            if (data[12] != (byte)'I' || data[13] != (byte)'H' || data[14] != (byte)'D' || data[15] != (byte)'R') return false;
            int w = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16, 4));
            int h = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20, 4));
            if (w <= 0 || h <= 0) return false;
            tex.m_width = w;
            tex.m_height = h;
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            // The pivot and pixelsPerUnit arguments are dropped here, whereas a Unity sprite keeps
            // both and exposes them as its pivot and pixelsPerUnit.
            if (texture is null) throw new ArgumentNullException(nameof(texture));
            return new Sprite { texture = texture, rect = rect };
        }
    }

    // ---- engine services ------------------------------------------------------------------------

    public static class Time
    {
        internal static double s_unscaledTime;

        public static float unscaledTime => (float)s_unscaledTime;
        public static float unscaledDeltaTime { get; internal set; }
        // The time scale is always 1.
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 x 1080 in this stub, while Unity reports the size of the actual window or
        /// display.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    /// <summary>
    /// Box calls are recorded here from anywhere, whereas Unity throws when a GUI function is
    /// called outside OnGUI.
    /// </summary>
    public static class GUI
    {
        /// <summary>Records the box for this frame (StandInPlayerLoop.GuiBoxes).</summary>
        public static void Box(Rect position, string text) => StandInPlayerLoop.s_guiBoxes.Add((position, text));
    }

    public static class Debug
    {
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Error", exception);

        private static void Write(string level, object message) => Console.WriteLine($"[{level}:Unity Log] {message}");
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, active or not.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var result = new List<T>();
            foreach (Object o in Object.s_live)
            {
                if (!o.m_destroyed && o is T found) result.Add(found);
            }
            return result.ToArray();
        }
    }

    /// <summary>Public fields through System.Text.Json.</summary>
    public static class JsonUtility
    {
        /// <summary>
        /// System.Text.Json with these options also writes and reads public properties and skips
        /// private SerializeField fields. Unity's JsonUtility ignores properties and does include
        /// such fields.
        /// </summary>
        private static readonly JsonSerializerOptions Compact = new JsonSerializerOptions { IncludeFields = true };
        private static readonly JsonSerializerOptions Pretty = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true, IndentSize = 4 };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? string.Empty : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? Pretty : Compact);

        /// <summary>Throws on broken JSON; null (default) when the JSON is not an object.</summary>
        public static T FromJson<T>(string json)
        {
            using JsonDocument document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return default;
            return document.RootElement.Deserialize<T>(Compact);
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour m_owner;
        private readonly Stack<IEnumerator> m_routines = new Stack<IEnumerator>();
        internal bool m_done;
        private int m_yieldFrame;
        private double m_resumeAt = double.NegativeInfinity;
        private Coroutine m_waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_routines.Push(routine);
        }

        // Never in the frame of its last step: yield return null resumes next frame.
        internal bool Ready => Time.frameCount > m_yieldFrame && Time.s_unscaledTime >= m_resumeAt && (m_waitFor is null || m_waitFor.m_done);

        /// <summary>Runs until the next yield; a yielded IEnumerator runs nested at once.</summary>
        internal void Step()
        {
            m_resumeAt = double.NegativeInfinity;
            m_waitFor = null;
            while (!m_done)
            {
                if (m_routines.Count == 0)
                {
                    m_done = true;
                    return;
                }
                IEnumerator routine = m_routines.Peek();
                bool moved;
                try
                {
                    moved = routine.MoveNext();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    m_done = true;
                    return;
                }
                if (m_done) return;
                if (!moved)
                {
                    m_routines.Pop();
                    continue;
                }
                m_yieldFrame = Time.frameCount;
                switch (routine.Current)
                {
                    case IEnumerator nested:
                        m_routines.Push(nested);
                        continue;
                    case Coroutine other:
                        m_waitFor = other;
                        return;
                    case WaitForSecondsRealtime wait:
                        m_resumeAt = Time.s_unscaledTime + wait.waitTime;
                        return;
                    default:
                        return;
                }
            }
        }
    }

    /// <summary>Waits on unscaled time.</summary>
    public class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public float waitTime { get; set; }
    }

    /// <summary>
    /// Stand-in only: the host runs the engine's frames. One RunFrame is one frame: time, pending
    /// Starts, Updates, coroutines, OnGUI (after clearing the GUI boxes), then the frame's Destroys.
    /// Behaviours made during a frame start and update in the next one.
    /// </summary>
    public static class StandInPlayerLoop
    {
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static readonly List<Object> s_pendingDestroy = new List<Object>();
        internal static readonly List<(Rect position, string text)> s_guiBoxes = new List<(Rect position, string text)>();
        private static bool s_inFrame;

        /// <summary>The GUI boxes drawn by the last frame's OnGUI calls.</summary>
        public static IReadOnlyList<(Rect position, string text)> GuiBoxes => s_guiBoxes;

        /// <summary>
        /// Only Start, Update and OnGUI are sent here, and OnGUI only once per frame. Unity also
        /// sends FixedUpdate and LateUpdate, and it may call OnGUI several times in one frame, once
        /// for each GUI event.
        /// </summary>
        public static void RunFrame(float seconds)
        {
            if (s_inFrame) throw new InvalidOperationException("RunFrame cannot be called from inside a frame.");
            s_inFrame = true;
            try
            {
                Time.s_unscaledTime += seconds;
                Time.unscaledDeltaTime = seconds;
                Time.frameCount++;

                var behaviours = new List<MonoBehaviour>();
                foreach (Object o in Object.s_live)
                {
                    if (o is MonoBehaviour mono) behaviours.Add(mono);
                }

                foreach (MonoBehaviour b in behaviours)
                {
                    if (b.isActiveAndEnabled && b.m_awoken && !b.m_started)
                    {
                        b.m_started = true;
                        Messages.Send(b, "Start");
                    }
                }
                foreach (MonoBehaviour b in behaviours)
                {
                    if (b.isActiveAndEnabled && b.m_started) Messages.Send(b, "Update");
                }

                foreach (Coroutine c in s_coroutines.ToArray())
                {
                    if (c.m_done) continue;
                    // A merely disabled owner also ends the coroutine here, which Unity does only
                    // when the owner's GameObject is inactive or the owner is destroyed.
                    if (!c.m_owner.isActiveAndEnabled) c.m_done = true;
                    else if (c.Ready) c.Step();
                }
                s_coroutines.RemoveAll(c => c.m_done);

                s_guiBoxes.Clear();
                foreach (MonoBehaviour b in behaviours)
                {
                    if (b.isActiveAndEnabled && b.m_started) Messages.Send(b, "OnGUI");
                }

                // Destroys requested by OnDestroy run in the same end of frame.
                while (s_pendingDestroy.Count > 0)
                {
                    Object[] batch = s_pendingDestroy.ToArray();
                    s_pendingDestroy.Clear();
                    foreach (Object o in batch) DestroyNow(o);
                }
                Object.s_live.RemoveAll(o => o.m_destroyed);
            }
            finally
            {
                s_inFrame = false;
            }
        }

        private static void DestroyNow(Object o)
        {
            if (o.m_destroyed) return;
            switch (o)
            {
                case GameObject gameObject:
                    gameObject.DestroyNow();
                    break;
                case Component component when component.m_gameObject is not null:
                    component.m_gameObject.DestroyComponentNow(component);
                    break;
                default:
                    o.m_destroyed = true;
                    break;
            }
        }

        internal static void StopCoroutinesOf(Behaviour owner)
        {
            foreach (Coroutine c in s_coroutines)
            {
                if (ReferenceEquals(c.m_owner, owner)) c.m_done = true;
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly bool m_valid;

        internal Scene(bool valid) { m_valid = valid; }

        /// <summary>True while the object it was taken from is alive.</summary>
        public bool IsValid() => m_valid;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> m_calls = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            if (call != null) m_calls.Add(call);
        }

        public void RemoveListener(UnityAction call) => m_calls.RemoveAll(c => c == call);

        public void RemoveAllListeners() => m_calls.Clear();

        public void Invoke()
        {
            foreach (UnityAction call in m_calls.ToArray()) call();
        }

        internal UnityEvent CopyForInstantiate()
        {
            // The listeners added at run time are carried into the copy here. In Unity,
            // Instantiate keeps only the persistent listeners set up in the editor, not those
            // added with AddListener.
            var copy = (UnityEvent)Activator.CreateInstance(GetType(), true);
            copy.m_calls.AddRange(m_calls);
            return copy;
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        private Color m_Color = Color.white;
        private bool m_RaycastTarget = true;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
    }

    public class Image : Graphic
    {
        public enum Type { Simple }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : Graphic { }

    public struct Navigation
    {
        public enum Mode { None }

        public Mode mode { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None }

        public Transition transition { get; set; }
        public Navigation navigation { get; set; }
        public Graphic targetGraphic { get; set; }
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick
        {
            get => m_OnClick;
            set => m_OnClick = value;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private bool m_pressed;
        private int m_pressFrame = -1;

        public bool isPressed => m_pressed;

        /// <summary>True only in the frame in which the press began.</summary>
        public bool wasPressedThisFrame => m_pressFrame == Time.frameCount;

        // The host presses between frames, so the press belongs to the next frame that runs.
        internal void Press()
        {
            if (m_pressed) return;
            m_pressed = true;
            m_pressFrame = Time.frameCount + 1;
        }

        internal void Release() => m_pressed = false;
    }
}

namespace UnityEngine.InputSystem
{
    public class Mouse
    {
        /// <summary>Null means no mouse. Starts with one, as on a machine that has a mouse.</summary>
        public static Mouse current { get; set; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();

        /// <summary>Stand-in only: the pointer in screen pixels from the bottom-left, set by the host.</summary>
        public Vector2 screenPosition { get; set; }

        /// <summary>Stand-in only: presses the left button (it counts from the next frame that runs).</summary>
        public void Press() => leftButton.Press();

        /// <summary>Stand-in only: releases the left button.</summary>
        public void Release() => leftButton.Release();
    }
}
