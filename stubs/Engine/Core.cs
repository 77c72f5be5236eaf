// Stand-in for the engine's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform, RectTransform, coroutines): the lifecycle as the engine orders it,
// hierarchy, Instantiate and deferred Destroy. The frame loop that drives it is PlayerLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] internal bool destroyed;
        [NonSerialized] private string objectName = "";

        public virtual string name { get { return objectName; } set { objectName = value; } }

        /// <summary>
        /// The runtime identity hash used here need not be unique across live objects, unlike
        /// Unity's instance ID, which is unique for each object.
        /// </summary>
        public int GetInstanceID() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }

        private static bool isNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = isNull(a), bNull = isNull(b);
            return (aNull || bNull) ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !isNull(o); }
        public override bool Equals(object other) { return other is Object ? this == (Object) other : (other == null && isNull(this)); }
        public override int GetHashCode() { return GetInstanceID(); }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        public static void Destroy(Object obj, float t = 0f) { if (!isNull(obj)) { PlayerLoop.scheduleDestroy(obj, t); } }

        public static T Instantiate<T>(T original) where T : Object { return Cloner.instantiate(original, null, false, Vector3.zero, Quaternion.identity); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return Cloner.instantiate(original, parent, false, Vector3.zero, Quaternion.identity); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return Cloner.instantiate(original, null, true, position, rotation); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object { return Cloner.instantiate(original, parent, true, position, rotation); }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (GameObject root in Scene.roots.ToArray())
            {
                T found = root.GetComponentInChildren<T>();
                if (found != null) { return found; }
            }
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool activeFlag = true;
        [NonSerialized] private readonly Transform ownTransform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            // Every GameObject here gets a RectTransform, whereas Unity gives a new GameObject a
            // plain Transform.
            ownTransform = new RectTransform();
            ownTransform.owner = this;
            components.Add(ownTransform);
            Scene.roots.Add(this);
        }

        public Transform transform { get { return ownTransform; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return activeFlag; } }
        public bool activeInHierarchy { get { return activeFlag && (ownTransform.parent == null || ownTransform.parent.gameObject.activeInHierarchy); } }

        public void SetActive(bool value)
        {
            if (value == activeFlag) { return; }
            bool wasActive = activeInHierarchy;
            if (!value && wasActive) { Lifecycle.deactivate(this); }
            activeFlag = value;
            if (value && activeInHierarchy) { Lifecycle.activate(this); }
        }

        public T AddComponent<T>() where T : Component { return (T) AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            Component component = (Component) Activator.CreateInstance(type, true);
            component.owner = this;
            components.Add(component);
            if (activeInHierarchy) { Lifecycle.awakeAndEnable(component); }
            return component;
        }

        public T GetComponent<T>() { return (T) (object) GetComponent(typeof(T)); }
        public Component GetComponent(Type type)
        {
            foreach (Component component in components)
            {
                if (!component.destroyed && type.IsInstanceOfType(component)) { return component; }
            }
            // Objects that carry no script in the scene get the engine's own components on demand.
            if (typeof(Component).IsAssignableFrom(type) && type.Assembly == typeof(Component).Assembly && !type.IsAbstract && !typeof(MonoBehaviour).IsAssignableFrom(type))
            {
                // Unity's GetComponent returns null when the component is missing and never adds
                // one; this stub adds any concrete engine component that is not a MonoBehaviour.
                return AddComponent(type);
            }
            return null;
        }
        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component component in components.ToArray())
            {
                if (!component.destroyed && component is T) { found.Add((T) (object) component); }
            }
            return found.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default(T);
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void collect<T>(GameObject gameObject, bool includeInactive, List<T> found)
        {
            if (gameObject.destroyed || (!includeInactive && !gameObject.activeInHierarchy)) { return; }
            found.AddRange(gameObject.GetComponents<T>());
            foreach (Transform child in gameObject.transform.children.ToArray()) { collect(child.gameObject, includeInactive, found); }
        }
    }

    /// <summary>The root objects of the one scene.</summary>
    public static class Scene
    {
        public static readonly List<GameObject> roots = new List<GameObject>();
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;

        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner.transform; } }
        public override string name { get { return owner.name; } set { owner.name = value; } }

        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public Component GetComponent(Type type) { return owner.GetComponent(type); }
        public T[] GetComponents<T>() { return owner.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return owner.GetComponentInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                // Unity's GetComponentInParent, by default, finds components only on active
                // GameObjects; this loop takes them from inactive parents as well.
                T[] found = t.gameObject.GetComponents<T>();
                if (found.Length > 0) { return found[0]; }
            }
            return default(T);
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return owner.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        [NonSerialized] internal bool enabledFlag = true;
        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool enableCalled;
        [NonSerialized] internal bool started;

        public bool enabled
        {
            get { return enabledFlag; }
            set
            {
                if (value == enabledFlag) { return; }
                enabledFlag = value;
                if (!awoken || destroyed || !owner.activeInHierarchy) { return; }
                if (value && !enableCalled) { enableCalled = true; Lifecycle.call(this, "OnEnable"); }
                else if (!value && enableCalled) { enableCalled = false; Lifecycle.call(this, "OnDisable"); }
            }
        }
        public bool isActiveAndEnabled { get { return !destroyed && enabledFlag && awoken && owner.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) { return Coroutine.start(this, routine); }
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        [NonSerialized] public Vector3 localPosition;
        [NonSerialized] public Quaternion localRotation = Quaternion.identity;
        [NonSerialized] public Vector3 localScale = Vector3.one;

        public Transform parent { get { return parentTransform; } set { SetParent(value, true); } }
        public int childCount { get { return children.Count; } }

        public void SetParent(Transform newParent) { SetParent(newParent, true); }
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Vector3 worldEuler = eulerAngles;
            bool wasActive = owner.activeInHierarchy;
            if (parentTransform != null) { parentTransform.children.Remove(this); } else { Scene.roots.Remove(owner); }
            parentTransform = newParent;
            if (newParent != null) { newParent.children.Add(this); } else { Scene.roots.Add(owner); }
            if (worldPositionStays) { position = worldPosition; eulerAngles = worldEuler; }
            bool isActive = owner.activeInHierarchy;
            if (wasActive && !isActive) { Lifecycle.deactivate(owner); }
            if (!wasActive && isActive) { Lifecycle.activate(owner); }
        }

        public Vector3 position
        {
            get { return parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition); }
            set { localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return parentTransform == null ? localRotation : parentTransform.rotation * localRotation; }
            // Unity sets localRotation to the inverse of the parent's rotation times the value;
            // subtracting Euler angles here gives the same result only when both rotations turn
            // about one axis.
            set { localRotation = parentTransform == null ? value : Quaternion.Euler(value.eulerAngles - parentTransform.rotation.eulerAngles); }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 localEulerAngles { get { return localRotation.eulerAngles; } set { localRotation = Quaternion.Euler(value); } }
        public Vector3 lossyScale { get { return parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale); } }

        public Vector3 TransformPoint(Vector3 point) { return position + rotation * Vector3.Scale(lossyScale, point); }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            // Only the yaw of this transform is undone here, while Unity's InverseTransformPoint
            // undoes the full rotation.
            Vector3 local = Quaternion.Euler(0, -rotation.eulerAngles.y, 0) * (point - position);
            Vector3 scale = lossyScale;
            return new Vector3(scale.x == 0 ? 0 : local.x / scale.x, scale.y == 0 ? 0 : local.y / scale.y, scale.z == 0 ? 0 : local.z / scale.z);
        }

        /// <summary>A child the scene leaves out is created on demand, as DESIGN.md asks.</summary>
        public Transform GetChild(int index)
        {
            // Unity throws for an index at or past childCount; here the missing children are
            // created, named Child plus their index, and parented to this transform.
            while (children.Count <= index) { createChild("Child" + children.Count); }
            return children[index];
        }
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children)
                {
                    if (!child.destroyed && child.name == part) { next = child; break; }
                }
                // Unity's Find returns null when a path part matches no child; here the missing
                // part is created as a new child, so this method never returns null.
                current = next ?? current.createChild(part);
            }
            return current;
        }
        private Transform createChild(string childName)
        {
            GameObject child = new GameObject(childName);
            child.transform.SetParent(this, false);
            return child.transform;
        }

        public IEnumerator GetEnumerator() { return children.ToArray().GetEnumerator(); }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100, 100);

        public Vector2 anchoredPosition { get { return new Vector2(localPosition.x, localPosition.y); } set { localPosition = new Vector3(value.x, value.y, localPosition.z); } }

        /// <summary>The parent's rect, or the screen for a root canvas.</summary>
        private Rect parentRect
        {
            get
            {
                RectTransform parentRectTransform = parentTransform as RectTransform;
                return parentRectTransform == null ? new Rect(0, 0, Screen.width, Screen.height) : parentRectTransform.rect;
            }
        }
        public Rect rect
        {
            get
            {
                if (parentTransform == null) { return new Rect(-Screen.width / 2f, -Screen.height / 2f, Screen.width, Screen.height); }
                Rect p = parentRect;
                Vector2 size = new Vector2(p.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, p.height * (anchorMax.y - anchorMin.y) + sizeDelta.y);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>
    /// Runs to its first yield at once; null or a number waits a frame, WaitForSeconds waits that
    /// long, a yielded IEnumerator runs nested to its end, a yielded Coroutine is waited for.
    /// </summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> running = new List<Coroutine>();

        private readonly MonoBehaviour owner;
        private readonly IEnumerator root;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private int resumeFrame;
        private float resumeTime;
        private Coroutine waitedFor;
        internal bool done;

        private Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; root = routine; stack.Push(routine); }

        internal static Coroutine start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(owner, routine);
            running.Add(coroutine);
            coroutine.step();
            return coroutine;
        }

        internal void stop() { done = true; running.Remove(this); }

        internal static void stopAll(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine coroutine in running.ToArray())
            {
                if (coroutine.owner == (Object) owner && (routine == null || coroutine.root == routine)) { coroutine.stop(); }
            }
        }

        internal static void stepAll()
        {
            foreach (Coroutine coroutine in running.ToArray())
            {
                if (coroutine.done) { continue; }
                if (ReferenceEquals(coroutine.owner, null) || coroutine.owner.destroyed || !coroutine.owner.gameObject.activeInHierarchy) { coroutine.stop(); continue; }
                if (PlayerLoop.frameCount < coroutine.resumeFrame || Time.time < coroutine.resumeTime) { continue; }
                if (coroutine.waitedFor != null && !coroutine.waitedFor.done) { continue; }
                coroutine.step();
            }
        }

        private void step()
        {
            waitedFor = null;
            try
            {
                while (stack.Count > 0 && !done)
                {
                    IEnumerator top = stack.Peek();
                    if (!top.MoveNext()) { stack.Pop(); continue; }
                    object yielded = top.Current;
                    if (yielded is IEnumerator) { stack.Push((IEnumerator) yielded); continue; }
                    resumeFrame = PlayerLoop.frameCount + 1;
                    resumeTime = 0;
                    if (yielded is WaitForSeconds) { resumeTime = Time.time + ((WaitForSeconds) yielded).seconds; }
                    if (yielded is Coroutine) { waitedFor = (Coroutine) yielded; }
                    return;
                }
            }
            catch (Exception e)
            {
                PlayerLoop.reportException(e);
            }
            stop();
        }
    }

    /// <summary>Calls the engine messages (Awake, OnEnable, ...) as the engine does, by name.</summary>
    internal static class Lifecycle
    {
        private static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();

        private static MethodInfo find(Type type, string name)
        {
            string key = type.FullName + "." + name;
            MethodInfo method;
            if (methods.TryGetValue(key, out method)) { return method; }
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) { break; }
            }
            methods[key] = method;
            return method;
        }

        internal static bool has(Behaviour behaviour, string name) { return find(behaviour.GetType(), name) != null; }

        /// <summary>Any exception is caught, printed and raised as LogType.Exception; the loop goes on.</summary>
        internal static void call(Behaviour behaviour, string name)
        {
            MethodInfo method = find(behaviour.GetType(), name);
            if (method == null) { return; }
            try
            {
                object result = method.Invoke(behaviour, null);
                // Any message that returns an IEnumerator is started as a coroutine here, while
                // Unity does not run Awake or OnEnable as a coroutine.
                if (result is IEnumerator && behaviour is MonoBehaviour) { ((MonoBehaviour) behaviour).StartCoroutine((IEnumerator) result); }
            }
            catch (TargetInvocationException e)
            {
                PlayerLoop.reportException(e.InnerException);
            }
        }

        internal static void awakeAndEnable(Component component)
        {
            Behaviour behaviour = component as Behaviour;
            if (behaviour == null || behaviour.destroyed) { return; }
            if (!behaviour.awoken)
            {
                behaviour.awoken = true;
                PlayerLoop.register(behaviour);
                call(behaviour, "Awake");
            }
            if (behaviour.enabledFlag && !behaviour.enableCalled && !behaviour.destroyed && behaviour.gameObject.activeInHierarchy)
            {
                behaviour.enableCalled = true;
                call(behaviour, "OnEnable");
            }
        }

        internal static void activate(GameObject gameObject)
        {
            if (gameObject.destroyed || !gameObject.activeInHierarchy) { return; }
            foreach (Component component in gameObject.components.ToArray()) { awakeAndEnable(component); }
            foreach (Transform child in gameObject.transform.children.ToArray())
            {
                if (child.gameObject.activeFlag) { activate(child.gameObject); }
            }
        }

        internal static void deactivate(GameObject gameObject)
        {
            foreach (Component component in gameObject.components.ToArray())
            {
                Behaviour behaviour = component as Behaviour;
                if (behaviour != null && behaviour.enableCalled)
                {
                    behaviour.enableCalled = false;
                    call(behaviour, "OnDisable");
                }
                if (behaviour is MonoBehaviour) { Coroutine.stopAll((MonoBehaviour) behaviour, null); }
            }
            foreach (Transform child in gameObject.transform.children.ToArray())
            {
                if (child.gameObject.activeFlag) { deactivate(child.gameObject); }
            }
        }
    }

    /// <summary>
    /// Copies a hierarchy with its components and their field values, as the engine's Instantiate
    /// does: references into the copied hierarchy point at the copies.
    /// </summary>
    internal static class Cloner
    {
        internal static T instantiate<T>(T original, Transform parent, bool worldSpace, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original is GameObject ? (GameObject) (Object) original : ((Component) (Object) original).gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = copyHierarchy(source, map);
            copy.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component) { copyFields((Component) pair.Key, (Component) pair.Value, map); }
            }
            // Without a position, Unity keeps the original's world pose when no parent is given;
            // the local pose copied here equals that only for an original that is a root.
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            Scene.roots.Remove(copy);
            copy.transform.parentTransform = parent;
            if (parent != null) { parent.children.Add(copy.transform); } else { Scene.roots.Add(copy); }
            if (worldSpace) { copy.transform.position = position; copy.transform.rotation = rotation; }
            if (copy.activeInHierarchy) { Lifecycle.activate(copy); }
            return (T) map[original];
        }

        private static GameObject copyHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name);
            copy.activeFlag = source.activeFlag;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component component in source.components)
            {
                if (component is Transform || component.destroyed) { continue; }
                Component componentCopy = (Component) Activator.CreateInstance(component.GetType(), true);
                componentCopy.owner = copy;
                if (component is Behaviour) { ((Behaviour) componentCopy).enabledFlag = ((Behaviour) component).enabledFlag; }
                copy.components.Add(componentCopy);
                map[component] = componentCopy;
            }
            RectTransform from = (RectTransform) source.transform, to = (RectTransform) copy.transform;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            to.anchorMin = from.anchorMin;
            to.anchorMax = from.anchorMax;
            to.pivot = from.pivot;
            to.sizeDelta = from.sizeDelta;
            foreach (Transform child in source.transform.children)
            {
                if (child.destroyed) { continue; }
                GameObject childCopy = copyHierarchy(child.gameObject, map);
                Scene.roots.Remove(childCopy);
                childCopy.transform.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        private static void copyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            bool engineType = from.GetType().Assembly == typeof(Component).Assembly;
            for (Type type = from.GetType(); type != typeof(Behaviour) && type != typeof(Component) && type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsNotSerialized || field.IsInitOnly) { continue; }
                    if (!engineType && !field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) { continue; }
                    field.SetValue(to, copyValue(field.GetValue(from), map));
                }
            }
        }

        private static object copyValue(object value, Dictionary<Object, Object> map)
        {
            Object unityObject = value as Object;
            if (!ReferenceEquals(unityObject, null))
            {
                Object mapped;
                return map.TryGetValue(unityObject, out mapped) ? mapped : value;
            }
            if (value is Array)
            {
                Array array = (Array) ((Array) value).Clone();
                for (int i = 0; i < array.Length; i++) { array.SetValue(copyValue(array.GetValue(i), map), i); }
                return array;
            }
            if (value is IList && value.GetType().IsGenericType)
            {
                IList list = (IList) Activator.CreateInstance(value.GetType());
                foreach (object item in (IList) value) { list.Add(copyValue(item, map)); }
                return list;
            }
            if (value is Events.UnityEventBase) { return ((Events.UnityEventBase) value).copy(); }
            // Any other reference, including an instance of a serializable plain class, is shared
            // with the original, whereas Unity's Instantiate gives the copy its own copy of such
            // objects.
            return value;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public RequireComponent(Type type) { } }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        internal abstract UnityEventBase copy();
    }

    public class UnityEvent : UnityEventBase
    {
        private List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void Invoke() { foreach (UnityAction listener in listeners.ToArray()) { listener(); } }
        /// <summary>
        /// The copy keeps the listeners added with AddListener, whereas Unity's Instantiate copies
        /// only the persistent listeners set up in the editor.
        /// </summary>
        internal override UnityEventBase copy() { UnityEvent e = (UnityEvent) MemberwiseClone(); e.listeners = new List<UnityAction>(listeners); return e; }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { listeners.Add(call); }
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> listener in listeners.ToArray()) { listener(arg0); } }
        internal override UnityEventBase copy() { UnityEvent<T0> e = (UnityEvent<T0>) MemberwiseClone(); e.listeners = new List<UnityAction<T0>>(listeners); return e; }
    }
}
