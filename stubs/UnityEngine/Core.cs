// Stand-in for Unity's core runtime (UnityEngine): objects, GameObjects and components with the
// MonoBehaviour lifecycle, Time, Application, Screen, Debug, Resources and the inspector attributes.
// Message methods (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy,
// OnApplicationQuit) are found by reflection, as Unity does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum HideFlags { None = 0, DontSave = 52 }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = Interlocked.Increment(ref _nextId);
        private string _name = "";
        internal bool Destroyed;

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => $"{name} ({GetType().Name})";

        public static bool operator ==(Object a, Object b)
        {
            var aNull = a is null || a.Destroyed;
            var bNull = b is null || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Destroyed;
        public override int GetHashCode() => _id;

        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj is null || obj.Destroyed) return;
            if (t > 0f)
            {
                var at = Time.time + t;
                EngineLoop.AddPerFrame(() =>
                {
                    if (Time.time < at) return true;
                    Scene.DestroyNow(obj);
                    return false;
                });
                return;
            }
            // This stub destroys the object at once, so OnDisable and OnDestroy run inside this
            // call; Unity's Destroy without a delay only marks the object and destroys it at the
            // end of the current frame.
            Scene.DestroyNow(obj);
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);
        /// <summary>
        /// The empty body has no effect here, because every object lives in the one scene list and
        /// nothing loads another scene. Unity moves the target into a separate scene that survives
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        /// <summary>
        /// The worldPositionStays argument is never read in this stub. Clone always keeps the
        /// original's local position, rotation and scale under the new parent, whatever the caller
        /// passes.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original is GameObject go) return (T)(Object)Scene.Clone(go, parent);
            if (original is Component c)
            {
                var clone = Scene.Clone(c.gameObject, parent);
                var index = c.gameObject.Components.IndexOf(c);
                return (T)(Object)clone.Components[index];
            }
            // Any other object gets a shallow copy whose reference fields still point at the
            // original's objects, and its name gets no "(Clone)" suffix. Unity copies the
            // serialized data instead.
            return (T)original.MemberwiseClone();
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent = null) where T : Object
        {
            var clone = Instantiate(original, parent, false);
            var t = clone is GameObject g ? g.transform : (clone as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return clone;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        /// <summary>
        /// The sort mode is ignored in this stub. Results always come in scene registration order,
        /// so InstanceID gives no sorting.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object =>
            Scene.Find<T>(inactive == FindObjectsInactive.Include).ToArray();

        public static T FindFirstObjectByType<T>() where T : Object => Scene.Find<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object =>
            Scene.Find<T>(inactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object => FindFirstObjectByType<T>(inactive);
        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();
    }

    /// <summary>The loaded scene: every live GameObject, and the lifecycle that runs on them.</summary>
    public static class Scene
    {
        private static readonly List<GameObject> _objects = new List<GameObject>();
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> _messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        private static readonly List<MonoBehaviour> _pendingStart = new List<MonoBehaviour>();
        private static bool _hooked;

        public static IReadOnlyList<GameObject> Objects => _objects;

        internal static void Register(GameObject go)
        {
            if (!_hooked)
            {
                _hooked = true;
                EngineLoop.BehaviourUpdate += RunUpdate;
            }
            _objects.Add(go);
        }

        internal static IEnumerable<T> Find<T>(bool includeInactive) where T : Object
        {
            foreach (var go in _objects.ToArray())
            {
                if (go.Destroyed || go.IsAsset || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T t) yield return t;
                foreach (var c in go.Components.ToArray())
                {
                    if (c is T tc && (includeInactive || !(c is Behaviour b) || b.enabled)) yield return tc;
                }
            }
        }

        internal static bool Send(Object target, string message)
        {
            var method = FindMessage(target.GetType(), message);
            if (method == null) return false;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return true;
        }

        internal static bool HasMessage(Type type, string message) => FindMessage(type, message) != null;

        private static MethodInfo FindMessage(Type type, string message)
        {
            if (!_messages.TryGetValue(type, out var map)) _messages[type] = map = new Dictionary<string, MethodInfo>();
            if (map.TryGetValue(message, out var found)) return found;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            return map[message] = found;
        }

        internal static void Awaken(MonoBehaviour mb)
        {
            if (mb.Awoken) return;
            mb.Awoken = true;
            Send(mb, "Awake");
            if (mb.enabled && mb.gameObject.activeInHierarchy) Enable(mb);
        }

        internal static void Enable(MonoBehaviour mb)
        {
            if (mb.Destroyed || mb.IsEnabledNow) return;
            mb.IsEnabledNow = true;
            Send(mb, "OnEnable");
            if (!mb.Started && !_pendingStart.Contains(mb)) _pendingStart.Add(mb);
        }

        internal static void Disable(MonoBehaviour mb)
        {
            if (!mb.IsEnabledNow) return;
            mb.IsEnabledNow = false;
            Send(mb, "OnDisable");
        }

        /// <summary>Activation of a hierarchy: Awake and OnEnable per component, object by object.</summary>
        internal static void HierarchyActivated(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var c in go.Components.ToArray())
            {
                if (c is MonoBehaviour mb)
                {
                    if (!mb.Awoken) Awaken(mb);
                    else if (mb.enabled) Enable(mb);
                }
            }
            foreach (var child in go.transform.Children.ToArray()) HierarchyActivated(child.gameObject);
        }

        internal static void HierarchyDeactivated(GameObject go)
        {
            foreach (var c in go.Components.ToArray()) if (c is MonoBehaviour mb) Disable(mb);
            foreach (var child in go.transform.Children.ToArray()) HierarchyDeactivated(child.gameObject);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.Destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.Children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in go.Components.ToArray()) DestroyNow(c);
                go.transform.SetParent(null);
                go.Destroyed = true;
                _objects.Remove(go);
                return;
            }
            if (obj is Component component)
            {
                if (component is MonoBehaviour mb)
                {
                    Disable(mb);
                    if (mb.Awoken) Send(mb, "OnDestroy");
                    mb.CancelDestroyToken();
                    _pendingStart.Remove(mb);
                }
                component.Destroyed = true;
                if (component is Transform) return;
                component.gameObject.Components.Remove(component);
                return;
            }
            obj.Destroyed = true;
        }

        private static void RunUpdate(float dt)
        {
            while (_pendingStart.Count > 0)
            {
                var starting = _pendingStart.ToArray();
                _pendingStart.Clear();
                foreach (var mb in starting)
                {
                    if (mb.Destroyed || mb.Started || !mb.IsEnabledNow) continue;
                    mb.Started = true;
                    Send(mb, "Start");
                }
            }
            foreach (var message in new[] { "Update", "LateUpdate" })
            {
                foreach (var go in _objects.ToArray())
                {
                    if (go.Destroyed || !go.activeInHierarchy) continue;
                    foreach (var c in go.Components.ToArray())
                    {
                        if (c is MonoBehaviour mb && mb.IsEnabledNow && mb.Started && !mb.Destroyed) Send(mb, message);
                    }
                }
            }
            // Coroutines resume only after every LateUpdate in this stub. Unity resumes a
            // coroutine that yielded null after the Update calls and before LateUpdate.
            foreach (var mb in Coroutines.ToArray()) mb.StepCoroutines();
        }

        internal static readonly HashSet<MonoBehaviour> Coroutines = new HashSet<MonoBehaviour>();

        /// <summary>Sends OnApplicationQuit to every live behaviour (the host calls it on quit).</summary>
        public static void Quit()
        {
            foreach (var mb in Find<MonoBehaviour>(true).ToArray()) Send(mb, "OnApplicationQuit");
        }

        /// <summary>Runs a context-menu item ([ContextMenu("name")]) on the first live behaviour that has it.</summary>
        public static bool RunContextMenu(string itemName)
        {
            foreach (var mb in Find<MonoBehaviour>(true).ToArray())
            {
                foreach (var m in mb.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var attr = m.GetCustomAttribute<ContextMenu>();
                    if (attr == null || !string.Equals(attr.menuItem, itemName, StringComparison.OrdinalIgnoreCase)) continue;
                    m.Invoke(mb, null);
                    return true;
                }
            }
            return false;
        }

        internal static GameObject Clone(GameObject original, Transform parent)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var clone = CloneTree(original, map);
            foreach (var pair in map.ToArray())
            {
                if (pair.Value is Component c && !(c is Transform)) Remap(c, map);
            }
            clone.name = original.name + "(Clone)";
            // The copies join the scene once their references point at each other.
            foreach (var copy in map.Values)
            {
                if (copy is GameObject g)
                {
                    g.IsAsset = false;
                    Register(g);
                }
            }
            clone.transform.SetParent(parent, false);
            if (clone.activeInHierarchy) HierarchyActivated(clone);
            return clone;
        }

        private static GameObject CloneTree(GameObject original, Dictionary<object, object> map)
        {
            var go = new GameObject(original.name, false) { layer = original.layer, tag = original.tag };
            go.ActiveSelfRaw = original.activeSelf;
            map[original] = go;
            map[original.transform] = go.transform;
            go.transform.localPosition = original.transform.localPosition;
            go.transform.localRotation = original.transform.localRotation;
            go.transform.localScale = original.transform.localScale;
            foreach (var c in original.Components)
            {
                if (c is Transform) continue;
                var copy = (Component)c.CloneShallow();
                copy.Attach(go);
                if (copy is MonoBehaviour mb) mb.ResetLifecycle();
                go.Components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in original.transform.Children)
            {
                var childClone = CloneTree(child.gameObject, map);
                childClone.transform.SetParent(go.transform, false);
            }
            return go;
        }

        private static void Remap(Component c, Dictionary<object, object> map)
        {
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = f.GetValue(c);
                    if (value != null && map.TryGetValue(value, out var mapped)) f.SetValue(c, mapped);
                }
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool ActiveSelfRaw = true;
        internal bool IsAsset;

        public Transform transform { get; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, true) { }

        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (var type in components) AddComponent(type);
        }

        internal GameObject(string name, bool register)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            Components.Add(transform);
            if (register) Scene.Register(this);
            else IsAsset = true;
        }

        public bool activeSelf => ActiveSelfRaw;
        public bool activeInHierarchy => ActiveSelfRaw && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (ActiveSelfRaw == value) return;
            var was = activeInHierarchy;
            ActiveSelfRaw = value;
            if (IsAsset) return;
            if (!was && activeInHierarchy) Scene.HierarchyActivated(this);
            else if (was && !activeInHierarchy) Scene.HierarchyDeactivated(this);
        }

        public bool CompareTag(string value) => tag == value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            Components.Add(c);
            if (!IsAsset && c is MonoBehaviour mb && activeInHierarchy) Scene.Awaken(mb);
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            result.AddRange(go.Components.OfType<T>());
            foreach (var child in go.transform.Children) Collect(child.gameObject, includeInactive, result);
        }

        /// <summary>
        /// This walk also looks at components on inactive parents. Unity's GetComponentInParent
        /// with no includeInactive argument skips inactive objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>
        /// The name is matched only as a whole, against every scene object in registration order.
        /// Unity also accepts a path of names separated by '/'.
        /// </summary>
        public static GameObject Find(string name) =>
            Scene.Objects.FirstOrDefault(o => !o.Destroyed && o.activeInHierarchy && o.name == name);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject?.name ?? base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        internal void Attach(GameObject go) => gameObject = go;
        internal object CloneShallow() => MemberwiseClone();

        public bool CompareTag(string value) => gameObject.CompareTag(value);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && mb.Awoken && gameObject.activeInHierarchy)
                {
                    if (value) Scene.Enable(mb);
                    else Scene.Disable(mb);
                }
            }
        }

        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal float WaitUntil;
    }

    public class YieldInstruction { }
    public class CustomYieldInstruction : YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken, Started, IsEnabledNow;
        private CancellationTokenSource _destroyCts;
        private List<Coroutine> _coroutines;

        public CancellationToken destroyCancellationToken => (_destroyCts ??= new CancellationTokenSource()).Token;

        internal virtual void CancelDestroyToken() => _destroyCts?.Cancel();

        internal void ResetLifecycle()
        {
            Awoken = Started = IsEnabledNow = false;
            _destroyCts = null;
            _coroutines = null;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine();
            co.Stack.Push(routine);
            (_coroutines ??= new List<Coroutine>()).Add(co);
            Scene.Coroutines.Add(this);
            Step(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) _coroutines?.Remove(routine);
        }

        public void StopAllCoroutines() => _coroutines?.Clear();

        internal void StepCoroutines()
        {
            if (_coroutines == null || _coroutines.Count == 0 || Destroyed)
            {
                Scene.Coroutines.Remove(this);
                return;
            }
            // While the behaviour is disabled or its object is inactive, its coroutines stay
            // paused here and go on when it becomes active again. Unity keeps a coroutine running
            // when only the behaviour is disabled, and stops it for good when the object is
            // deactivated.
            if (!isActiveAndEnabled) return;
            foreach (var co in _coroutines.ToArray())
            {
                if (Time.time >= co.WaitUntil) Step(co);
            }
        }

        private void Step(Coroutine co)
        {
            while (co.Stack.Count > 0)
            {
                var top = co.Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); moved = false; co.Stack.Clear(); }
                if (!moved)
                {
                    if (co.Stack.Count > 0) co.Stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds w: co.WaitUntil = Time.time + w.Seconds; return;
                    case IEnumerator nested: co.Stack.Push(nested); continue;
                    // Anything else that is yielded resumes on the next frame. This includes null,
                    // a Coroutine, an AsyncOperation and a CustomYieldInstruction. Unity waits
                    // until a yielded Coroutine finishes or an AsyncOperation is done.
                    default: return;
                }
            }
            _coroutines?.Remove(co);
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The instance is only constructed in this stub. Unity also sends Awake and OnEnable to a
        /// new ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value);
        }

        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
        public Transform root => _parent == null ? this : _parent.root;
        public int GetSiblingIndex() => _parent?.Children.IndexOf(this) ?? 0;

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Clamp(index, 0, _parent.Children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);

        /// <summary>
        /// Only direct children are compared, by exact name, in this stub. Unity's Transform.Find
        /// also follows a path of names separated by '/'.
        /// </summary>
        public Transform Find(string n)
        {
            foreach (var child in Children)
            {
                if (child.gameObject.name == n) return child;
            }
            return null;
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (_parent == newParent) return;
            var go = gameObject;
            var wasActive = go != null && go.activeInHierarchy;
            Vector3 pos = default, scale = default;
            Quaternion rot = default;
            if (worldPositionStays) { pos = position; rot = rotation; scale = lossyScale; }
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = newParent == null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (go == null || go.IsAsset) return;
            if (!wasActive && go.activeInHierarchy) Scene.HierarchyActivated(go);
            else if (wasActive && !go.activeInHierarchy) Scene.HierarchyDeactivated(go);
        }

        private static float Div(float a, float b) => b == 0 ? a : a / b;

        public Vector3 lossyScale
        {
            get
            {
                var s = localScale;
                for (var p = _parent; p != null; p = p._parent) s = Vector3.Scale(s, p.localScale);
                return s;
            }
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(rotation) * (p - position);
            var s = lossyScale;
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }

        public Matrix4x4 localToWorldMatrix => _parent == null
            ? Matrix4x4.TRS(localPosition, localRotation, localScale)
            : _parent.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void Translate(Vector3 translation) => localPosition += translation;
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z));
        public void Rotate(Vector3 eulers) => localRotation = localRotation * Quaternion.Euler(eulers);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle) => localRotation = localRotation * Quaternion.AngleAxis(angle, axis);

        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) => rotation = Quaternion.LookRotation(worldPosition - position, worldUp);
        public void LookAt(Transform target) => LookAt(target.position);

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        /// <summary>
        /// The rect always starts at (0, 0) in this stub. Unity offsets it by the pivot, so a
        /// centred pivot gives negative x and y.
        /// </summary>
        public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// This value only moves when a frame advances, so it stays the same within a frame.
        /// Unity's realtimeSinceStartup reads the real clock and changes between calls in the same
        /// frame.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }
    }

    public static class Application
    {
        private static string _persistentDataPath;

        /// <summary>The host's data folder: ALIGNMENT_DATA_PATH, else a folder under the user's data folder.</summary>
        public static string persistentDataPath
        {
            get
            {
                if (_persistentDataPath != null) return _persistentDataPath;
                var path = Environment.GetEnvironmentVariable("ALIGNMENT_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Alignment");
                Directory.CreateDirectory(path);
                return _persistentDataPath = path;
            }
            set => _persistentDataPath = value;
        }

        public static string dataPath => AppContext.BaseDirectory;
        public static string version { get; set; } = "1.0.0";
        public static string identifier { get; set; } = "com.example.alignment";
        public static int targetFrameRate { get; set; } = -1;
        public static bool isQuitting { get; set; }
        public static event Action quitting;
        /// <summary>Every address handed to OpenURL, newest last (the host prints it).</summary>
        public static readonly List<string> OpenedUrls = new List<string>();

        /// <summary>
        /// This only sends OnApplicationQuit and raises quitting. Nothing here ends the process or
        /// the frame loop, unlike Unity's Quit.
        /// </summary>
        public static void Quit()
        {
            if (isQuitting) return;
            isQuitting = true;
            Scene.Quit();
            quitting?.Invoke();
        }

        /// <summary>
        /// No browser or handler is opened in this stub; the address is only recorded and written
        /// to standard error.
        /// </summary>
        public static void OpenURL(string url)
        {
            OpenedUrls.Add(url);
            Console.Error.WriteLine($"[OpenURL] {url}");
        }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 800;
        public static int sleepTimeout { get; set; }

        /// <summary>
        /// The fullscreen flag is ignored in this stub; only the stored width and height change.
        /// </summary>
        public static void SetResolution(int w, int h, bool fullscreen)
        {
            width = w;
            height = h;
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Console.Error.WriteLine($"[warning] {message}");
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Console.Error.WriteLine($"[error] {message}");
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Console.Error.WriteLine($"[exception] {exception}");
        public static void LogException(Exception exception, Object context) => LogException(exception);
    }

    public static class Random
    {
        private static readonly System.Random _random = new System.Random();
        public static float value => (float)_random.NextDouble();
        /// <summary>
        /// NextDouble never reaches 1 in this stub, so max is never returned. Unity's float Range
        /// and value can return the maximum itself.
        /// </summary>
        public static float Range(float min, float max) => min + (float)_random.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : _random.Next(min, max);
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) => this.text = text;
        public string text { get; }
        public byte[] bytes => System.Text.Encoding.UTF8.GetBytes(text);
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; protected set; }
        public float progress => isDone ? 1f : 0f;
        private Action<AsyncOperation> _completed;

        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else _completed += value; }
            remove => _completed -= value;
        }

        protected void Complete()
        {
            isDone = true;
            _completed?.Invoke(this);
            _completed = null;
        }
    }

    public class ResourceRequest : AsyncOperation
    {
        public ResourceRequest(Object asset)
        {
            this.asset = asset;
            // The request is already done when it is constructed in this stub, so completed
            // handlers run at once when they are added. Unity finishes loading in a later frame.
            Complete();
        }

        public Object asset { get; }
    }

    /// <summary>
    /// Text assets are read from the Resources folder shipped beside the program (src/Resources);
    /// other assets (art, style sheets, clips, prefabs) are blank placeholders.
    /// </summary>
    public static class Resources
    {
        public static string Folder { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");
        /// <summary>Prefabs the host builds in code, by resource path.</summary>
        public static readonly Dictionary<string, Object> Registered = new Dictionary<string, Object>();
        /// <summary>Builds an asset of a type from its text (the UI stand-in registers its UXML reader here).</summary>
        public static readonly Dictionary<Type, Func<string, Object>> TextReaders = new Dictionary<Type, Func<string, Object>>();

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type type)
        {
            if (Registered.TryGetValue(path, out var registered)) return registered;
            if (type == typeof(TextAsset) || TextReaders.ContainsKey(type))
            {
                var file = FindFile(path);
                if (file == null) return null;
                // Each load reads the file again and returns a new TextAsset. Unity hands back the
                // same loaded asset for repeated loads.
                var text = File.ReadAllText(file);
                return type == typeof(TextAsset) ? new TextAsset(text) { name = Path.GetFileName(path) } : TextReaders[type](text);
            }
            // A prefab path that nothing registered still gives a new empty, unregistered
            // GameObject. Where no text file matches, this stub returns null. Unity also returns
            // null when the GameObject path does not exist.
            if (type == typeof(GameObject)) return new GameObject(Path.GetFileName(path), false);
            if (type.IsAbstract || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null) return null;
            var blank = (Object)Activator.CreateInstance(type, true);
            blank.name = Path.GetFileName(path);
            return blank;
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object => new ResourceRequest(Load<T>(path));
        public static AsyncOperation UnloadUnusedAssets() => new ResourceRequest(null);

        private static string FindFile(string path)
        {
            var dir = Path.Combine(Folder, Path.GetDirectoryName(path) ?? "");
            if (!Directory.Exists(dir)) return null;
            var stem = Path.GetFileName(path);
            return Directory.GetFiles(dir).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == stem);
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)] public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)] public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)] public class MinAttribute : Attribute { public MinAttribute(float min) { } }
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class ContextMenu : Attribute
    {
        public readonly string menuItem;
        public ContextMenu(string itemName) => menuItem = itemName;
    }
    /// <summary>
    /// RequireComponent and DisallowMultipleComponent are never checked in this stub. AddComponent
    /// neither adds the required components nor refuses a second copy, as Unity does.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { public RequireComponent(Type type) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
        public int order { get; set; }
    }
}
