// Stand-in for the Unity engine's core object model, frame loop, time, input, camera and physics (not part of the mod).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Every live object in creation order; the frame loop and FindObjectsOfTypeAll read it.
        private static readonly List<Object> s_live = new List<Object>();
        private static readonly List<Object> s_pendingDestroy = new List<Object>();

        private string m_name;
        private bool m_destroyed;

        public Object()
        {
            s_live.Add(this);
        }

        public virtual string name
        {
            get => m_name;
            set => m_name = value;
        }

        // A destroyed object compares equal to null, as in Unity.
        private static bool IsNull(Object o) => (object)o == null || o.m_destroyed;

        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => base.GetHashCode();

        internal static List<T> Live<T>() => s_live.OfType<T>().ToList();

        public static void Destroy(Object obj)
        {
            if (!IsNull(obj) && !s_pendingDestroy.Contains(obj))
            {
                s_pendingDestroy.Add(obj);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj))
            {
                return;
            }
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, false);
                DestroyTree(go);
            }
            else if (obj is Component c)
            {
                if (c is Transform)
                {
                    // Destroying a Transform is silently skipped here; Unity logs an error for it
                    // instead.
                    return;
                }
                (c as MonoBehaviour)?.Call("OnDestroy");
                c.gameObject.m_components.Remove(c);
                Kill(c);
            }
            else
            {
                Kill(obj);
            }
        }

        private static void DestroyTree(GameObject go)
        {
            // OnDestroy runs here even on behaviours whose object was never active; Unity calls it
            // only on objects that have been active.
            foreach (Component c in go.m_components.ToArray())
            {
                (c as MonoBehaviour)?.Call("OnDestroy");
            }
            foreach (Transform child in go.transform.m_children.ToArray())
            {
                DestroyTree(child.gameObject);
            }
            foreach (Component c in go.m_components)
            {
                Kill(c);
            }
            Kill(go);
        }

        internal static void Kill(Object obj)
        {
            s_live.Remove(obj);
            obj.m_destroyed = true;
        }

        internal static void FlushDestroys()
        {
            while (s_pendingDestroy.Count > 0)
            {
                Object obj = s_pendingDestroy[0];
                s_pendingDestroy.RemoveAt(0);
                DestroyImmediate(obj);
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // There are no scenes here, so every object already survives.
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var clones = new List<Component>();
            GameObject copy = CloneTree(source, map, clones);
            copy.name = source.name + "(Clone)";

            // Fields that point into the cloned hierarchy are re-pointed at the copies.
            foreach (Component clone in clones)
            {
                for (Type t = clone.GetType(); t != null; t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.GetValue(clone) is Object o && map.TryGetValue(o, out Object mapped))
                        {
                            f.SetValue(clone, mapped);
                        }
                    }
                }
                if (clone is MonoBehaviour mb)
                {
                    mb.m_started = false;
                }
            }
            copy.transform.SetParent(parent, false);
            foreach (Component clone in clones)
            {
                (clone as MonoBehaviour)?.Call("Awake");
            }
            return original is GameObject ? (T)(Object)copy : (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map, List<Component> clones)
        {
            var copy = new GameObject(source);
            map[source] = copy;
            foreach (Component c in source.m_components)
            {
                // MemberwiseClone copies every field, including private non-serialized ones, and
                // lists or other references stay shared with the original; Unity's Instantiate
                // copies only serialized fields, gives the clone its own copies of serialized
                // lists and leaves the rest at their defaults.
                var clone = (Component)c.MemberwiseClone();
                s_live.Add(clone);
                map[c] = clone;
                clones.Add(clone);
                copy.m_components.Add(clone);
            }
            copy.m_transform = (Transform)map[source.transform];
            copy.m_transform.m_children = new List<Transform>();
            foreach (Transform child in source.transform.m_children)
            {
                copy.m_transform.m_children.Add(CloneTree(child.gameObject, map, clones).transform);
            }
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        private bool m_active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_transform = new Transform();
            Attach(m_transform);
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        // Bare copy for Instantiate, which fills in the components.
        internal GameObject(GameObject source)
        {
            name = source.name;
            m_active = source.m_active;
            layer = source.layer;
        }

        public Transform transform => m_transform;
        public int layer { get; set; }
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // No OnEnable or OnDisable runs on a change here, unlike Unity; activating an object
            // also never triggers a deferred Awake.
            m_active = value;
        }

        private void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform))
                {
                    UseRectTransform();
                }
                return m_transform;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            if (c.NeedsRectTransform)
            {
                UseRectTransform();
            }
            Attach(c);
            (c as MonoBehaviour)?.Call("Awake");
            return c;
        }

        // Swaps the plain Transform for a RectTransform in the same place of the hierarchy.
        private void UseRectTransform()
        {
            if (m_transform is RectTransform)
            {
                return;
            }
            Transform old = m_transform;
            var rt = new RectTransform();
            rt.m_gameObject = this;
            rt.localPosition = old.localPosition;
            rt.localRotation = old.localRotation;
            rt.localScale = old.localScale;
            rt.m_parent = old.m_parent;
            if (old.m_parent != null)
            {
                old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
            }
            rt.m_children = old.m_children;
            foreach (Transform child in rt.m_children)
            {
                child.m_parent = rt;
            }
            m_components[m_components.IndexOf(old)] = rt;
            m_transform = rt;
            Kill(old);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T found)
                {
                    return found;
                }
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            found.AddRange(m_components.OfType<T>());
            foreach (Transform child in m_transform.m_children)
            {
                child.gameObject.Collect(found, includeInactive);
            }
        }

        /// <summary>
        /// Inactive parents are searched too here; Unity's GetComponentInParent without
        /// includeInactive returns only components on active objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;

        public override string name
        {
            get => m_gameObject.name;
            set => m_gameObject.name = value;
        }

        // UI classes (Canvas, Graphic...) override this so AddComponent gives their object a RectTransform.
        internal virtual bool NeedsRectTransform => false;

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Always true and read-only in this stub; in Unity enabled can be set, and a disabled
        /// behaviour gets no Update.
        /// </summary>
        public bool enabled { get; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_lifecycle = new Dictionary<(Type, string), MethodInfo>();

        internal bool m_started;

        // Calls a lifecycle method found by name (private and inherited ones too); an exception is
        // logged and the frame goes on, as in Unity.
        internal void Call(string method)
        {
            Type type = GetType();
            if (!s_lifecycle.TryGetValue((type, method), out MethodInfo info))
            {
                for (Type t = type; info == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_lifecycle[(type, method)] = info;
            }
            try
            {
                info?.Invoke(this, null);
            }
            catch (TargetInvocationException ex)
            {
                System.Console.Error.WriteLine(ex.InnerException);
            }
        }
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, point);
            return m_parent == null ? p : m_parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = Quaternion.Inverse(localRotation) * ((m_parent == null ? point : m_parent.InverseTransformPoint(point)) - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }

        public Transform parent => m_parent;

        public Transform root => m_parent == null ? this : m_parent.root;

        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (m_parent != null)
            {
                m_parent.m_children.Remove(this);
                m_parent.m_children.Insert(Mathf.Clamp(index, 0, m_parent.m_children.Count), this);
            }
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 s = parent == null ? Vector3.one : parent.lossyScale;
                localScale = new Vector3(worldScale.x / s.x, worldScale.y / s.y, worldScale.z / s.z);
            }
        }

        public void Rotate(float xAngle, float yAngle, float zAngle)
        {
            localRotation = localRotation * Quaternion.Euler(xAngle, yAngle, zAngle);
        }
    }

    public sealed class RectTransform : Transform
    {
        private Vector2 m_anchoredPosition;

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        // Kept as its own value; localPosition follows it so world positions work (no anchoring maths).
        public Vector2 anchoredPosition
        {
            get => m_anchoredPosition;
            set
            {
                m_anchoredPosition = value;
                localPosition = new Vector3(value.x, value.y, localPosition.z);
            }
        }
    }

    public static class EngineLoop
    {
        public static void RunFrame()
        {
            Input.NextFrame();
            Time.Advance();
            List<MonoBehaviour> behaviours = Object.Live<MonoBehaviour>();
            foreach (MonoBehaviour b in behaviours)
            {
                if (Runs(b) && !b.m_started)
                {
                    b.m_started = true;
                    b.Call("Start");
                }
            }
            Pass(behaviours, "Update");
            Pass(behaviours, "LateUpdate");
            GUI.BeginFrame();
            // OnGUI runs once per frame here; Unity calls it once per GUI event, so at least for
            // layout and for repaint in every frame.
            Pass(behaviours, "OnGUI");
            GUI.EndFrame();
            Object.FlushDestroys();
        }

        // Like closing the game: every GameObject goes, each OnDestroy runs.
        public static void Quit()
        {
            // Newest first, so the game's objects go before the loader's plug-ins that patch them.
            List<GameObject> all = Object.Live<GameObject>();
            all.Reverse();
            foreach (GameObject go in all)
            {
                if (go.transform.parent == null)
                {
                    Object.DestroyImmediate(go);
                }
            }
            Object.FlushDestroys();
        }

        private static bool Runs(MonoBehaviour b) => b != null && b.enabled && b.gameObject.activeInHierarchy;

        private static void Pass(List<MonoBehaviour> behaviours, string method)
        {
            foreach (MonoBehaviour b in behaviours)
            {
                if (Runs(b))
                {
                    b.Call(method);
                }
            }
        }
    }

    public static class Time
    {
        private static double s_time;

        /// <summary>
        /// The clock advances by a fixed 1/60 s per RunFrame, and unscaledTime equals time because
        /// there is no time scale; in Unity both follow real elapsed time and deltaTime varies from
        /// frame to frame.
        /// </summary>
        public static float time => (float)s_time;
        public static float unscaledTime => (float)s_time;
        public static float deltaTime => 1f / 60f;

        internal static void Advance()
        {
            s_time += 1.0 / 60.0;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here so a test can pick a size; Unity's Screen.width and height are read-only.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_set = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_heldBefore = new HashSet<KeyCode>();

        private static Vector3 s_mousePosition;

        // The pointer moves only while the cursor is free; a locked one stays at the screen's centre.
        public static Vector3 mousePosition
        {
            get => s_mousePosition;
            // This setter does not exist in Unity, where Input.mousePosition is read-only.
            set
            {
                if (Cursor.lockState != CursorLockMode.Locked)
                {
                    s_mousePosition = value;
                }
            }
        }

        internal static void CenterPointer()
        {
            s_mousePosition = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }

        // Holds or releases a key between frames; the next frame sees the change.
        public static void SetKey(KeyCode key, bool held)
        {
            if (held)
            {
                s_set.Add(key);
            }
            else
            {
                s_set.Remove(key);
            }
        }

        internal static void NextFrame()
        {
            s_heldBefore.Clear();
            s_heldBefore.UnionWith(s_held);
            s_held.Clear();
            s_held.UnionWith(s_set);
        }

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_held.Contains(key) && !s_heldBefore.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !s_held.Contains(key) && s_heldBefore.Contains(key);
    }

    public static class Cursor
    {
        private static CursorLockMode s_lockState;

        // Locking puts the pointer at the centre of the screen, where it stays once freed.
        public static CursorLockMode lockState
        {
            get => s_lockState;
            set
            {
                s_lockState = value;
                if (value == CursorLockMode.Locked)
                {
                    Input.CenterPointer();
                }
            }
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live<T>().ToArray();
    }

    public struct LayerMask
    {
        // Unity's built-in slots, then the game's layers that the mod names.
        private static readonly string[] s_layers =
        {
            "Default", null, null, null, "Water", "UI", null, null,
            "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net", "item", "vehicle",
        };

        public static int NameToLayer(string layerName) => Array.IndexOf(s_layers, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Fixed at Unity's default values in this stub; a Unity Camera exposes fieldOfView and
        /// nearClipPlane as settable properties.
        /// </summary>
        private const float NearClipPlane = 0.3f;
        private const float FieldOfView = 60f;

        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        private float Focal => 1f / (float)Math.Tan(FieldOfView * Mathf.Deg2Rad * 0.5f);
        private float Aspect => (float)pixelWidth / pixelHeight;

        // Pixels from the bottom left; z is the depth in front of the camera (negative behind).
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float nx = p.x * Focal / Aspect / p.z;
            float ny = p.y * Focal / p.z;
            return new Vector3((nx + 1f) * 0.5f * pixelWidth, (ny + 1f) * 0.5f * pixelHeight, p.z);
        }

        // The ray starts on the near clip plane, as Unity's does.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float nx = pos.x / pixelWidth * 2f - 1f;
            float ny = pos.y / pixelHeight * 2f - 1f;
            Vector3 dir = transform.rotation * new Vector3(nx * Aspect / Focal, ny / Focal, 1f);
            return new Ray(transform.position + dir * NearClipPlane, dir);
        }
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            bool found = false;
            foreach (Collider c in Object.Live<Collider>())
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy || (layerMask & (1 << c.gameObject.layer)) == 0)
                {
                    continue;
                }
                Bounds b = c.bounds;
                float near = float.NegativeInfinity;
                float far = float.PositiveInfinity;
                bool crosses = Slab(origin.x, dir.x, b.min.x, b.max.x, ref near, ref far)
                    && Slab(origin.y, dir.y, b.min.y, b.max.y, ref near, ref far)
                    && Slab(origin.z, dir.z, b.min.z, b.max.z, ref near, ref far);
                // near <= 0 means the ray starts inside the box, which does not count as a hit.
                if (crosses && near > 0f && near <= maxDistance && (!found || near < hitInfo.distance))
                {
                    hitInfo = new RaycastHit { point = origin + dir * near, distance = near, collider = c };
                    found = true;
                }
            }
            return found;
        }

        private static bool Slab(float origin, float dir, float min, float max, ref float near, ref float far)
        {
            if (Math.Abs(dir) < 1e-9f)
            {
                return origin >= min && origin <= max;
            }
            float t1 = (min - origin) / dir;
            float t2 = (max - origin) / dir;
            near = Math.Max(near, Math.Min(t1, t2));
            far = Math.Min(far, Math.Max(t1, t2));
            return near <= far;
        }
    }

    public abstract class Collider : Component
    {
        /// <summary>
        /// Always true and read-only here, so Raycast never skips a collider for being disabled; in
        /// Unity a collider's enabled flag can be set.
        /// </summary>
        public bool enabled { get; } = true;
        public abstract Bounds bounds { get; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    // Axis-aligned in world space: the transform's rotation is ignored.
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 scale = transform.lossyScale;
                return new Bounds(transform.position + Vector3.Scale(center, scale), Vector3.Scale(size, scale));
            }
        }
    }

    /// <summary>
    /// An empty body here, so only its presence matters, through attachedRigidbody; Unity's
    /// Rigidbody carries mass and velocity and takes part in physics.
    /// </summary>
    public class Rigidbody : Component
    {
    }
}
