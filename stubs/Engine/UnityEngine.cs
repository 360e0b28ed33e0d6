// Stand-in for UnityEngine (with UnityEngine.Rendering and UnityEngine.SceneManagement): the part of
// the engine API that TradeWind's src/ and the other stand-ins call, run without the engine.
// Objects, the component lifecycle, Instantiate's deep copy, Transform maths, meshes, materials and
// textures keep real state; nothing is drawn and there is no physics. IMGUI draws nothing but records
// every label, button and text field with its screen rect, so the game stand-in can print the screen
// and click on it. Frame is the stand-in's own frame driver, called by the game stand-in.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }

    public enum RenderQueue
    {
        Geometry = 2000
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly string m_name;

        internal Scene(string name)
        {
            m_name = name;
        }

        public string name => m_name;
        public bool IsValid() => m_name != null;
    }
}

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    // ------------------------------------------------------------------------------------------
    // Frame driver (stand-in only): the game stand-in calls these in Unity's order each frame.
    // ------------------------------------------------------------------------------------------

    public static class Frame
    {
        public static void Update()
        {
            EngineCore.RunStarts();
            EngineCore.Broadcast("Update");
        }

        // Inside FixedUpdate Unity's Time.deltaTime reads the fixed step.
        public static void FixedUpdate()
        {
            EngineCore.RunStarts();
            float delta = Time.deltaTime;
            Time.deltaTime = Time.fixedDeltaTime;
            try
            {
                EngineCore.Broadcast("FixedUpdate");
            }
            finally
            {
                Time.deltaTime = delta;
            }
        }

        public static void LateUpdate()
        {
            EngineCore.Broadcast("LateUpdate");
        }

        public static void OnGUI()
        {
            // Unity calls OnGUI several times a frame: a Layout event, one call per input event,
            // then a Repaint. This stub makes one pass per frame instead, with a MouseDown event
            // when a click is queued and a Repaint otherwise, so code that waits for a Layout or
            // MouseUp event never sees one here.
            GUI.BeginPass();
            foreach (MonoBehaviour behaviour in EngineCore.Listening("OnGUI"))
            {
                if (!behaviour.m_running)
                {
                    continue;
                }
                GUI.BeginCall();
                EngineCore.Call(behaviour, "OnGUI");
            }
            GUI.EndPass();
        }

        public static void EndOfFrame()
        {
            EngineCore.FlushDestroyed();
        }

        public static void Advance(float dt)
        {
            Time.time += dt;
            Time.unscaledTime += dt;
            Time.deltaTime = dt;
            Time.frameCount++;
        }
    }

    // The object registry, the lifecycle and Instantiate's copy. Everything runs on the thread that
    // drives the frames, as in Unity.
    internal static class EngineCore
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Running = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<Object, float>> s_doomed = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_methods = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        // Unity finds message methods by name at any access level, inherited ones too.
        internal static MethodInfo Callback(Type type, string name)
        {
            if (!s_methods.TryGetValue(type, out Dictionary<string, MethodInfo> byName))
            {
                byName = new Dictionary<string, MethodInfo>();
                s_methods[type] = byName;
            }
            if (!byName.TryGetValue(name, out MethodInfo method))
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                }
                byName[name] = method;
            }
            return method;
        }

        // An exception in a message is logged and the frame goes on, as in Unity.
        internal static void Call(MonoBehaviour behaviour, string name)
        {
            MethodInfo method = Callback(behaviour.GetType(), name);
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e) when (e.InnerException is ExitGUIException)
            {
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        internal static List<MonoBehaviour> Listening(string name)
        {
            var list = new List<MonoBehaviour>();
            foreach (MonoBehaviour behaviour in Running)
            {
                if (Callback(behaviour.GetType(), name) != null)
                {
                    list.Add(behaviour);
                }
            }
            return list;
        }

        internal static void Broadcast(string name)
        {
            foreach (MonoBehaviour behaviour in Listening(name))
            {
                if (behaviour.m_running)
                {
                    Call(behaviour, name);
                }
            }
        }

        internal static void RunStarts()
        {
            foreach (MonoBehaviour behaviour in Running.ToArray())
            {
                if (behaviour.m_running && !behaviour.m_started)
                {
                    behaviour.m_started = true;
                    Call(behaviour, "Start");
                }
            }
        }

        // Brings one component's Awake/OnEnable/OnDisable up to date with its object's state.
        internal static void Sync(Component component)
        {
            if (!(component is MonoBehaviour behaviour))
            {
                return;
            }
            GameObject go = behaviour.gameObject;
            bool live = !behaviour.m_destroyed && !ReferenceEquals(go, null) && go.IsLive;
            if (live && !behaviour.m_awoken)
            {
                behaviour.m_awoken = true;
                Call(behaviour, "Awake");
                live = !behaviour.m_destroyed && go.IsLive;
            }
            bool run = live && behaviour.enabled;
            if (run && !behaviour.m_running)
            {
                behaviour.m_running = true;
                Running.Add(behaviour);
                Call(behaviour, "OnEnable");
            }
            else if (!run && behaviour.m_running)
            {
                behaviour.m_running = false;
                Running.Remove(behaviour);
                Call(behaviour, "OnDisable");
            }
        }

        // Parent first, then children, each component in order.
        internal static void Refresh(GameObject go)
        {
            foreach (Component component in go.m_components.ToArray())
            {
                if (!component.m_destroyed)
                {
                    Sync(component);
                }
            }
            foreach (Transform child in go.transform.m_children.ToArray())
            {
                Refresh(child.gameObject);
            }
        }

        internal static Component Create(GameObject owner, Type type)
        {
            GameObject previous = Component.s_owner;
            Component.s_owner = owner;
            try
            {
                return (Component)Activator.CreateInstance(type, true);
            }
            catch (Exception e)
            {
                Debug.LogException(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e);
                return null;
            }
            finally
            {
                Component.s_owner = previous;
            }
        }

        // ----- destroy -----

        internal static void DestroyLater(Object obj, float delay)
        {
            if (!ReferenceEquals(obj, null) && !obj.m_destroyed)
            {
                s_doomed.Add(new KeyValuePair<Object, float>(obj, Time.time + Mathf.Max(0f, delay)));
            }
        }

        internal static void FlushDestroyed()
        {
            var due = new List<Object>();
            for (int i = 0; i < s_doomed.Count; i++)
            {
                if (s_doomed[i].Value <= Time.time)
                {
                    due.Add(s_doomed[i].Key);
                    s_doomed.RemoveAt(i--);
                }
            }
            foreach (Object obj in due)
            {
                DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.m_destroyed)
            {
                return;
            }
            if (obj is GameObject go)
            {
                DestroyTree(go);
            }
            else if (obj is Transform)
            {
                Debug.LogError("Can't destroy Transform component of '" + obj.name + "'. Destroy the GameObject instead.");
            }
            else if (obj is Component component)
            {
                Disable(component);
                Ending(component);
                component.gameObject.m_components.Remove(component);
                component.m_destroyed = true;
            }
            else
            {
                obj.m_destroyed = true;
            }
        }

        // Unity: OnDisable on everything that ran, then OnDestroy on everything that woke, then gone.
        private static void DestroyTree(GameObject root)
        {
            if (root.m_dying)
            {
                return;
            }
            var tree = new List<GameObject>();
            Collect(root, tree);
            foreach (GameObject go in tree)
            {
                go.m_dying = true;
            }
            foreach (GameObject go in tree)
            {
                foreach (Component component in go.m_components.ToArray())
                {
                    Disable(component);
                }
            }
            foreach (GameObject go in tree)
            {
                foreach (Component component in go.m_components.ToArray())
                {
                    Ending(component);
                }
            }
            root.transform.SetParentRaw(null);
            foreach (GameObject go in tree)
            {
                foreach (Component component in go.m_components)
                {
                    component.m_destroyed = true;
                }
                go.m_destroyed = true;
                Objects.Remove(go);
            }
        }

        private static void Collect(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform child in go.transform.m_children)
            {
                Collect(child.gameObject, into);
            }
        }

        private static void Disable(Component component)
        {
            if (component is MonoBehaviour behaviour && behaviour.m_running)
            {
                behaviour.m_running = false;
                Running.Remove(behaviour);
                Call(behaviour, "OnDisable");
            }
        }

        private static void Ending(Component component)
        {
            if (component is MonoBehaviour behaviour && behaviour.m_awoken && !behaviour.m_destroyed)
            {
                Call(behaviour, "OnDestroy");
            }
        }

        // ----- Instantiate -----

        internal static Object Instantiate(Object original, bool posed, Vector3 position, Quaternion rotation)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject source = original is Component oc ? oc.gameObject : original as GameObject;
            if (source == null)
            {
                return original.CloneObject();
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CloneTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component)
                {
                    CopyFields(pair.Key, pair.Value, pair.Key.GetType(), map, 0);
                }
            }
            // The copy is a root object: at the given pose, else at the original's.
            Transform t = copy.transform;
            t.position = posed ? position : source.transform.position;
            t.rotation = posed ? rotation : source.transform.rotation;
            Refresh(copy);
            return map[original];
        }

        // The structure first (objects, components, children); fields are copied once every
        // reference inside the hierarchy has its copy.
        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name);
            copy.m_activeSelf = source.m_activeSelf;
            copy.layer = source.layer;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component component in source.m_components)
            {
                if (component is Transform)
                {
                    continue;
                }
                Component made = Create(copy, component.GetType());
                if (made != null)
                {
                    copy.m_components.Add(made);
                    map[component] = made;
                }
            }
            foreach (Transform child in source.transform.m_children)
            {
                CloneTree(child.gameObject, map).transform.SetParentRaw(copy.transform);
            }
            return copy;
        }

        private static void CopyFields(object from, object to, Type type, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo field in SerializedFields(type))
            {
                field.SetValue(to, CopyValue(field.GetValue(from), map, depth));
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null)
            {
                return null;
            }
            if (value is Object obj)
            {
                return map.TryGetValue(obj, out Object mapped) ? mapped : obj;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || (type.IsValueType && type.Namespace == "UnityEngine"))
            {
                return value;
            }
            if (value is Array array)
            {
                Array result = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    result.SetValue(CopyValue(array.GetValue(i), map, depth), i);
                }
                return result;
            }
            if (value is IList list)
            {
                var result = (IList)Activator.CreateInstance(type);
                foreach (object item in list)
                {
                    result.Add(CopyValue(item, map, depth));
                }
                return result;
            }
            // Unity stops serializing nested plain classes at depth 10.
            if (depth >= 10)
            {
                return type.IsValueType ? value : null;
            }
            object copy = value;
            if (!type.IsValueType)
            {
                try
                {
                    copy = Activator.CreateInstance(type, true);
                }
                catch (MissingMethodException)
                {
                    copy = RuntimeHelpers.GetUninitializedObject(type);
                }
            }
            CopyFields(value, copy, type, map, depth + 1);
            return copy;
        }

        private static FieldInfo[] SerializedFields(Type type)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] cached))
            {
                return cached;
            }
            var list = new List<FieldInfo>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(flags))
                {
                    if (!field.IsInitOnly && !field.IsDefined(typeof(NonSerializedAttribute), false)
                        && (field.IsPublic || field.IsDefined(typeof(SerializeField), false))
                        && Serializable(field.FieldType, true))
                    {
                        list.Add(field);
                    }
                }
            }
            cached = list.ToArray();
            s_fields[type] = cached;
            return cached;
        }

        // Unity's rules: primitives, enums, strings, engine objects, [Serializable] plain types,
        // and one level of array or List<T> of those. Dictionaries, delegates, interfaces are not.
        private static bool Serializable(Type type, bool outer)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type))
            {
                return true;
            }
            if (type.IsArray)
            {
                return outer && type.GetArrayRank() == 1 && Serializable(type.GetElementType(), false);
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return outer && Serializable(type.GetGenericArguments()[0], false);
            }
            if (type.IsAbstract || type.IsInterface || type.IsGenericType || typeof(Delegate).IsAssignableFrom(type))
            {
                return false;
            }
            return type.IsDefined(typeof(SerializableAttribute), false) && (type.Namespace == null || !type.Namespace.StartsWith("System", StringComparison.Ordinal));
        }
    }

    // ------------------------------------------------------------------------------------------
    // Objects
    // ------------------------------------------------------------------------------------------

    public class Object
    {
        private static int s_nextId;
        private int m_id = Interlocked.Increment(ref s_nextId);
        private string m_name = "";
        internal bool m_destroyed;
        public string name { get { return GetName(); } set { SetName(value); } }
        internal virtual string GetName() => m_name;

        internal virtual void SetName(string value)
        {
            m_name = value ?? "";
        }

        internal virtual Object CloneObject()
        {
            Object copy = (Object)MemberwiseClone();
            copy.m_id = Interlocked.Increment(ref s_nextId);
            copy.m_name = m_name + "(Clone)";
            return copy;
        }

        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj.m_destroyed;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b))
            {
                return IsNull(a) && IsNull(b);
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object obj ? this == obj : other == null && m_destroyed;
        public override int GetHashCode() => m_id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)EngineCore.Instantiate(original, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)EngineCore.Instantiate(original, true, position, rotation);
        }

        // Deferred to the end of the frame (Frame.EndOfFrame); the object reads as null after.
        public static void Destroy(Object obj)
        {
            EngineCore.DestroyLater(obj, 0f);
        }

        public static void DestroyImmediate(Object obj)
        {
            EngineCore.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target is Component c ? c.gameObject : target as GameObject;
            if (go != null)
            {
                // For an object below a root, this stub keeps the whole root hierarchy. Unity acts
                // only on root objects, or components on them, and for a child object it logs a
                // warning and keeps nothing.
                go.transform.root.gameObject.m_keep = true;
            }
        }

        // Only components on active objects in the scene; never prefab assets.
        public static T[] FindObjectsOfType<T>() where T : Object => Find<T>(false, false);

        internal static T[] Find<T>(bool includeInactive, bool includeAssets) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in EngineCore.Objects)
            {
                if ((!includeAssets && go.IsAsset) || (!includeInactive && !go.activeInHierarchy))
                {
                    continue;
                }
                if (go is T asT)
                {
                    found.Add(asT);
                }
                foreach (Component component in go.m_components)
                {
                    if (component is T c)
                    {
                        found.Add(c);
                    }
                }
            }
            return found.ToArray();
        }
    }

    /// <summary>
    /// Here FindObjectsOfTypeAll walks only GameObjects and their components, so asking for Mesh,
    /// Material, Texture or Shader gives an empty array. Unity returns every loaded object of the
    /// type, assets included.
    /// </summary>
    public static class Resources
    {
        // Every GameObject and component, prefab assets and inactive objects included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Find<T>(true, true);
    }

    public enum PrimitiveType
    {
        Cylinder = 2,
        Cube = 3
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        internal bool m_asset;
        internal bool m_keep;
        internal bool m_dying;
        private readonly Transform m_transform;
        private int m_layer;
        private static readonly Dictionary<PrimitiveType, Mesh> s_primitives = new Dictionary<PrimitiveType, Mesh>();
        private static Material s_defaultMaterial;

        public GameObject(string name)
        {
            this.name = name;
            GameObject previous = Component.s_owner;
            Component.s_owner = this;
            try
            {
                m_transform = new Transform();
            }
            finally
            {
                Component.s_owner = previous;
            }
            m_components.Add(m_transform);
            EngineCore.Objects.Add(this);
        }

        public Transform transform => m_transform;

        public int layer
        {
            get { return m_layer; }
            set
            {
                if (value < 0 || value > 31)
                {
                    Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]");
                    return;
                }
                m_layer = value;
            }
        }

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                Transform parent = m_transform.parent;
                return m_activeSelf && (ReferenceEquals(parent, null) || parent.gameObject.activeInHierarchy);
            }
        }

        // A prefab asset (MarkAsset on it or a parent) is outside the scene and runs no scripts.
        internal bool IsAsset
        {
            get
            {
                for (Transform t = m_transform; !ReferenceEquals(t, null); t = t.parent)
                {
                    if (t.gameObject.m_asset)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        internal bool IsLive => !m_destroyed && activeInHierarchy && !IsAsset;
        /// <summary>
        /// Every object that is not an asset and not kept by DontDestroyOnLoad reads the scene name
        /// "main" here. Unity gives the name of the scene the object really belongs to.
        /// </summary>
        public Scene scene => IsAsset ? default(Scene) : new Scene(m_transform.root.gameObject.m_keep ? "DontDestroyOnLoad" : "main");

        /// <summary>Stand-in hook: marks go (and so everything under it) as a prefab asset.</summary>
        internal static void MarkAsset(GameObject go)
        {
            go.m_asset = true;
            EngineCore.Refresh(go);
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value)
            {
                return;
            }
            m_activeSelf = value;
            EngineCore.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform))
            {
                return m_transform;
            }
            if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent: '" + componentType + "' is not a concrete component type.");
                return null;
            }
            Component component = EngineCore.Create(this, componentType);
            if (component == null)
            {
                return null;
            }
            m_components.Add(component);
            EngineCore.Sync(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return default(T);
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component component in m_components)
            {
                if (component is T found)
                {
                    list.Add(found);
                }
            }
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        // Depth first, this object first; without includeInactive, inactive objects are skipped.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Gather(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Gather<T>(GameObject go, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            foreach (Component component in go.m_components)
            {
                if (component is T found)
                {
                    into.Add(found);
                }
            }
            foreach (Transform child in go.m_transform.m_children)
            {
                Gather(child.gameObject, includeInactive, into);
            }
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = m_transform; !ReferenceEquals(t, null); t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    T found = t.gameObject.GetComponent<T>();
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return default(T);
        }

        // The mesh is shared by every primitive of a type, as Unity's built-in meshes are.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // This stub throws NotSupportedException for any type but Cube and Cylinder. Unity
            // also builds Sphere, Capsule, Plane and Quad primitives.
            if (type != PrimitiveType.Cube && type != PrimitiveType.Cylinder)
            {
                throw new NotSupportedException("The stand-in makes Cube and Cylinder primitives only.");
            }
            var go = new GameObject(type.ToString());
            if (!s_primitives.TryGetValue(type, out Mesh mesh))
            {
                mesh = type == PrimitiveType.Cube ? PrimitiveMesh.Cube() : PrimitiveMesh.Cylinder(20);
                s_primitives[type] = mesh;
            }
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (s_defaultMaterial == null)
            {
                s_defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            }
            go.AddComponent<MeshRenderer>().sharedMaterial = s_defaultMaterial;
            if (type == PrimitiveType.Cube)
            {
                go.AddComponent<BoxCollider>();
            }
            else
            {
                go.AddComponent<CapsuleCollider>();
            }
            return go;
        }
    }

    // Unity's primitive shapes: a unit cube (24 vertices, 4 a face) and a cylinder 2 tall, radius 0.5.
    internal static class PrimitiveMesh
    {
        internal static Mesh Cube()
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var tris = new List<int>();
            Vector3[] normals = { Vector3.up, Vector3.down, Vector3.right, Vector3.left, Vector3.forward, Vector3.back };
            foreach (Vector3 normal in normals)
            {
                Vector3 u = Mathf.Abs(normal.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 w = Vector3.Cross(normal, u);
                int start = v.Count;
                Vector3 centre = normal * 0.5f;
                v.Add(centre - u * 0.5f - w * 0.5f);
                v.Add(centre + u * 0.5f - w * 0.5f);
                v.Add(centre + u * 0.5f + w * 0.5f);
                v.Add(centre - u * 0.5f + w * 0.5f);
                uv.Add(new Vector2(0f, 0f));
                uv.Add(new Vector2(1f, 0f));
                uv.Add(new Vector2(1f, 1f));
                uv.Add(new Vector2(0f, 1f));
                for (int i = 0; i < 4; i++)
                {
                    n.Add(normal);
                }
                Triangle(v, tris, start, start + 1, start + 2, normal);
                Triangle(v, tris, start, start + 2, start + 3, normal);
            }
            return Build("Cube", v, n, uv, tris);
        }

        internal static Mesh Cylinder(int segments)
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var tris = new List<int>();
            for (int i = 0; i <= segments; i++)
            {
                float a = i * 2f * Mathf.PI / segments;
                var normal = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                v.Add(new Vector3(normal.x * 0.5f, -1f, normal.z * 0.5f));
                v.Add(new Vector3(normal.x * 0.5f, 1f, normal.z * 0.5f));
                n.Add(normal);
                n.Add(normal);
                uv.Add(new Vector2((float)i / segments, 0f));
                uv.Add(new Vector2((float)i / segments, 1f));
                if (i > 0)
                {
                    int b = 2 * i;
                    Vector3 outward = (normal + n[b - 2]).normalized;
                    Triangle(v, tris, b - 2, b - 1, b + 1, outward);
                    Triangle(v, tris, b - 2, b + 1, b, outward);
                }
            }
            foreach (float y in new[] { -1f, 1f })
            {
                var normal = new Vector3(0f, y, 0f);
                int centre = v.Count;
                v.Add(new Vector3(0f, y, 0f));
                n.Add(normal);
                uv.Add(new Vector2(0.5f, 0.5f));
                for (int i = 0; i <= segments; i++)
                {
                    float a = i * 2f * Mathf.PI / segments;
                    v.Add(new Vector3(Mathf.Cos(a) * 0.5f, y, Mathf.Sin(a) * 0.5f));
                    n.Add(normal);
                    uv.Add(new Vector2(0.5f + Mathf.Cos(a) * 0.5f, 0.5f + Mathf.Sin(a) * 0.5f));
                    if (i > 0)
                    {
                        Triangle(v, tris, centre, centre + i, centre + i + 1, normal);
                    }
                }
            }
            return Build("Cylinder", v, n, uv, tris);
        }

        // Unity's front faces wind clockwise, so Cross(b - a, c - a) points out of the face.
        private static void Triangle(List<Vector3> v, List<int> tris, int a, int b, int c, Vector3 outward)
        {
            bool flip = Vector3.Dot(Vector3.Cross(v[b] - v[a], v[c] - v[a]), outward) < 0f;
            tris.Add(a);
            tris.Add(flip ? c : b);
            tris.Add(flip ? b : c);
        }

        private static Mesh Build(string name, List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> tris)
        {
            var mesh = new Mesh { name = name };
            mesh.vertices = v.ToArray();
            mesh.normals = n.ToArray();
            mesh.uv = uv.ToArray();
            mesh.triangles = tris.ToArray();
            return mesh;
        }
    }

    public class Component : Object
    {
        // The object a component is being made for, so its constructor already sees gameObject.
        [ThreadStatic]
        internal static GameObject s_owner;
        private readonly GameObject m_gameObject;
        internal bool m_awoken;
        internal bool m_running;
        internal bool m_started;

        public Component()
        {
            m_gameObject = s_owner;
        }

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        internal override string GetName() => m_gameObject != null ? m_gameObject.name : base.GetName();

        internal override void SetName(string value)
        {
            if (m_gameObject != null)
            {
                m_gameObject.name = value;
            }
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        [SerializeField]
        private bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                m_Enabled = value;
                EngineCore.Sync(this);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component, IEnumerable
    {
        [SerializeField]
        private Vector3 m_LocalPosition;
        [SerializeField]
        private Quaternion m_LocalRotation = Quaternion.identity;
        [SerializeField]
        private Vector3 m_LocalScale = Vector3.one;
        private Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        internal Transform()
        {
        }

        public Vector3 localPosition { get { return m_LocalPosition; } set { m_LocalPosition = value; } }
        public Quaternion localRotation { get { return m_LocalRotation; } set { m_LocalRotation = value.normalized; } }
        public Vector3 localScale { get { return m_LocalScale; } set { m_LocalScale = value; } }
        public Vector3 position { get { return ReferenceEquals(m_parent, null) ? m_LocalPosition : m_parent.TransformPoint(m_LocalPosition); } set { m_LocalPosition = ReferenceEquals(m_parent, null) ? value : m_parent.InverseTransformPoint(value); } }
        public Quaternion rotation { get { return ReferenceEquals(m_parent, null) ? m_LocalRotation : m_parent.rotation * m_LocalRotation; } set { m_LocalRotation = (ReferenceEquals(m_parent, null) ? value : Quaternion.Inverse(m_parent.rotation) * value).normalized; } }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }

        // Like Unity's, exact only while no rotated parent skews the scale.
        public Vector3 lossyScale => ReferenceEquals(m_parent, null) ? m_LocalScale : Vector3.Scale(m_parent.lossyScale, m_LocalScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Transform parent { get { return m_parent; } set { SetParent(value, true); } }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (!ReferenceEquals(t.m_parent, null))
                {
                    t = t.m_parent;
                }
                return t;
            }
        }

        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, m_parent))
            {
                return;
            }
            if (!ReferenceEquals(p, null) && p.IsChildOf(this))
            {
                Debug.LogError("SetParent: '" + name + "' can't be parented under its own child '" + p.name + "'.");
                return;
            }
            Vector3 at = position;
            Quaternion turn = rotation;
            Vector3 scale = lossyScale;
            SetParentRaw(p);
            if (worldPositionStays)
            {
                position = at;
                rotation = turn;
                m_LocalScale = ReferenceEquals(p, null) ? scale : Divide(scale, p.lossyScale);
            }
            EngineCore.Refresh(gameObject);
        }

        // Only the links; no lifecycle and no pose change.
        internal void SetParentRaw(Transform p)
        {
            if (!ReferenceEquals(m_parent, null))
            {
                m_parent.m_children.Remove(this);
            }
            m_parent = p;
            if (!ReferenceEquals(p, null))
            {
                p.m_children.Add(this);
            }
        }

        // A path of child names separated by '/', each step among direct children.
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.m_children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; !ReferenceEquals(t, null); t = t.m_parent)
            {
                if (ReferenceEquals(t, p))
                {
                    return true;
                }
            }
            return false;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, point);
            return ReferenceEquals(m_parent, null) ? local : m_parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = ReferenceEquals(m_parent, null) ? point : m_parent.InverseTransformPoint(point);
            return Divide(Quaternion.Inverse(m_LocalRotation) * (local - m_LocalPosition), m_LocalScale);
        }

        // foreach (Transform child in transform), over a snapshot of the children.
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        private static Vector3 Divide(Vector3 a, Vector3 b)
        {
            return new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);
        }
    }

    // ------------------------------------------------------------------------------------------
    // Meshes, rendering, physics components (values only)
    // ------------------------------------------------------------------------------------------

    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector2[] m_uv = new Vector2[0];
        private Color[] m_colors = new Color[0];
        private int[] m_triangles = new int[0];
        private Bounds m_bounds;
        private IndexFormat m_indexFormat = IndexFormat.UInt16;
        public int vertexCount => m_vertices.Length;
        public IndexFormat indexFormat { get { return m_indexFormat; } set { m_indexFormat = value; } }

        // As in Unity the arrays are copied in and out, so a caller's array never aliases the mesh.
        public Vector3[] vertices
        {
            get { return (Vector3[])m_vertices.Clone(); }
            set
            {
                value = value ?? new Vector3[0];
                if (value.Length > 65535 && m_indexFormat == IndexFormat.UInt16)
                {
                    Debug.LogError("Mesh.vertices is too large: " + value.Length + " vertices need IndexFormat.UInt32.");
                    return;
                }
                if (value.Length != m_vertices.Length)
                {
                    m_normals = new Vector3[0];
                    m_uv = new Vector2[0];
                    m_colors = new Color[0];
                }
                m_vertices = (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        public Vector3[] normals { get { return (Vector3[])m_normals.Clone(); } set { m_normals = Checked(value, "normals") ?? m_normals; } }
        public Vector2[] uv { get { return (Vector2[])m_uv.Clone(); } set { m_uv = Checked(value, "uv") ?? m_uv; } }
        public Color[] colors { get { return (Color[])m_colors.Clone(); } set { m_colors = Checked(value, "colors") ?? m_colors; } }

        public int[] triangles
        {
            get { return (int[])m_triangles.Clone(); }
            set
            {
                value = value ?? new int[0];
                if (value.Length % 3 != 0)
                {
                    Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                    return;
                }
                foreach (int index in value)
                {
                    if (index < 0 || index >= m_vertices.Length)
                    {
                        Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                        return;
                    }
                }
                m_triangles = (int[])value.Clone();
                RecalculateBounds();
            }
        }

        public Bounds bounds { get { return m_bounds; } set { m_bounds = value; } }

        private T[] Checked<T>(T[] value, string what)
        {
            value = value ?? new T[0];
            if (value.Length != 0 && value.Length != m_vertices.Length)
            {
                Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return null;
            }
            return (T[])value.Clone();
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                m_bounds = default(Bounds);
                return;
            }
            Vector3 min = m_vertices[0];
            Vector3 max = m_vertices[0];
            foreach (Vector3 v in m_vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            m_bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Each vertex gets the normalised sum of the (area weighted) normals of its triangles.
        public void RecalculateNormals()
        {
            var sum = new Vector3[m_vertices.Length];
            for (int i = 0; i + 2 < m_triangles.Length; i += 3)
            {
                int a = m_triangles[i];
                int b = m_triangles[i + 1];
                int c = m_triangles[i + 2];
                Vector3 face = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                sum[a] += face;
                sum[b] += face;
                sum[c] += face;
            }
            for (int i = 0; i < sum.Length; i++)
            {
                sum[i] = sum[i].normalized;
            }
            m_normals = sum;
        }
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField]
        private Mesh m_Mesh;
        private bool m_instanced;

        public Mesh sharedMesh
        {
            get { return m_Mesh; }
            set
            {
                m_Mesh = value;
                m_instanced = false;
            }
        }

        // Like Unity, reading mesh gives this filter its own copy of a shared mesh.
        public Mesh mesh
        {
            get
            {
                if (m_Mesh != null && !m_instanced)
                {
                    string original = m_Mesh.name;
                    m_Mesh = Instantiate(m_Mesh);
                    m_Mesh.name = original + " Instance";
                    m_instanced = true;
                }
                return m_Mesh;
            }
            set
            {
                m_Mesh = value;
                m_instanced = true;
            }
        }
    }

    public class Renderer : Component
    {
        [SerializeField]
        private bool m_Enabled = true;
        [SerializeField]
        private Material[] m_Materials = new Material[0];
        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set
            {
                m_Materials = m_Materials.Length == 0 ? new Material[1] : (Material[])m_Materials.Clone();
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials { get { return (Material[])m_Materials.Clone(); } set { m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); } }

        private Mesh DrawnMesh
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                return filter != null ? filter.sharedMesh : null;
            }
        }

        // World space: the eight corners of the mesh's bounds through the transform.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = DrawnMesh;
                Transform t = transform;
                if (mesh == null)
                {
                    return new Bounds(t.position, Vector3.zero);
                }
                Bounds local = mesh.bounds;
                var world = new Bounds(t.TransformPoint(local.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    Vector3 e = local.extents;
                    var corner = new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
                    world.Encapsulate(t.TransformPoint(local.center + corner));
                }
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Collider : Component
    {
        [SerializeField]
        private bool m_Enabled = true;
        [SerializeField]
        private bool m_IsTrigger;
        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public bool isTrigger { get { return m_IsTrigger; } set { m_IsTrigger = value; } }
    }

    public class BoxCollider : Collider
    {
        [SerializeField]
        private Vector3 m_Center;
        [SerializeField]
        private Vector3 m_Size = Vector3.one;
        public Vector3 center { get { return m_Center; } set { m_Center = value; } }
        public Vector3 size { get { return m_Size; } set { m_Size = value; } }
    }

    public class CapsuleCollider : Collider
    {
    }

    public enum RigidbodyInterpolation
    {
        None = 0
    }

    // Values only: nothing integrates the velocity; position is the transform's.
    public class Rigidbody : Component
    {
        [SerializeField]
        private bool m_IsKinematic;
        [SerializeField]
        private RigidbodyInterpolation m_Interpolate;
        private bool m_detectCollisions = true;
        private Vector3 m_velocity;
        private Vector3 m_angularVelocity;
        public bool isKinematic { get { return m_IsKinematic; } set { m_IsKinematic = value; } }
        public RigidbodyInterpolation interpolation { get { return m_Interpolate; } set { m_Interpolate = value; } }
        public bool detectCollisions { get { return m_detectCollisions; } set { m_detectCollisions = value; } }
        public Vector3 linearVelocity { get { return m_velocity; } set { m_velocity = value; } }
        public Vector3 angularVelocity { get { return m_angularVelocity; } set { m_angularVelocity = value; } }
        /// <summary>
        /// Setting position here moves the transform at once. Unity sets the body's position, and
        /// the transform follows only after the next physics step.
        /// </summary>
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
    }

    public class LODGroup : Component
    {
        [SerializeField]
        private bool m_Enabled = true;
        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
    }

    [Serializable]
    public struct LayerMask
    {
        // Unity's built-in layers plus the game's own, at fixed indexes.
        private static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
            "piece_nonsolid", "character_net", "vehicle", "", "", "", "", "",
            "", "", "", "", "", "", "", ""
        };

        private int m_Mask;
        public int value { get { return m_Mask; } set { m_Mask = value; } }
        public static implicit operator LayerMask(int value) => new LayerMask { m_Mask = value };
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] : "";

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName))
            {
                return -1;
            }
            return Array.IndexOf(s_names, layerName);
        }
    }

    // ------------------------------------------------------------------------------------------
    // Materials, shaders, textures, sprites
    // ------------------------------------------------------------------------------------------

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_cache = new Dictionary<string, Shader>();
        private static readonly string[] s_creature = { "_Color", "_MainTex", "_Cull", "_Hue", "_Saturation", "_Value" };
        private static readonly string[] s_plain = { "_Color", "_MainTex" };
        private string[] m_properties;

        // Any name gives a shader (the real one would come from the game's bundles).
        public static Shader Find(string name)
        {
            if (name == null)
            {
                return null;
            }
            // Unity returns null for a name that no loaded shader has. This stub never returns
            // null for a name that is not null, so a misspelt shader name still gives a shader
            // here.
            if (!s_cache.TryGetValue(name, out Shader shader))
            {
                shader = new Shader { name = name };
                if (name.IndexOf("Creature", StringComparison.Ordinal) >= 0)
                {
                    shader.m_properties = s_creature;
                }
                else
                {
                    shader.m_properties = name.StartsWith("Hidden/", StringComparison.Ordinal) ? new string[0] : s_plain;
                }
                s_cache[name] = shader;
            }
            return shader;
        }

        /// <summary>
        /// Every shader reports queue 2000 here. Unity reads the queue from the shader's own Queue
        /// tag, so a transparent shader gives 3000 there.
        /// </summary>
        public int renderQueue => 2000;
        internal bool Declares(string property) => Array.IndexOf(m_properties, property) >= 0;
    }

    public class Material : Object
    {
        [SerializeField]
        private Shader m_Shader;
        private Dictionary<string, float> m_floats = new Dictionary<string, float>();
        private Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        private Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        private Dictionary<string, Vector2> m_scales = new Dictionary<string, Vector2>();
        private Dictionary<string, Vector2> m_offsets = new Dictionary<string, Vector2>();
        private string[] m_keywords = new string[0];
        private int m_renderQueue = -1;

        public Material(Shader shader)
        {
            m_Shader = shader;
        }

        private void CopyFrom(Material source)
        {
            m_Shader = source.m_Shader;
            m_floats = new Dictionary<string, float>(source.m_floats);
            m_colors = new Dictionary<string, Color>(source.m_colors);
            m_textures = new Dictionary<string, Texture>(source.m_textures);
            m_scales = new Dictionary<string, Vector2>(source.m_scales);
            m_offsets = new Dictionary<string, Vector2>(source.m_offsets);
            m_keywords = (string[])source.m_keywords.Clone();
            m_renderQueue = source.m_renderQueue;
        }

        internal override Object CloneObject()
        {
            var copy = (Material)base.CloneObject();
            copy.CopyFrom(this);
            return copy;
        }

        public Shader shader { get { return m_Shader; } set { m_Shader = value; } }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Vector2 mainTextureScale { get { return m_scales.TryGetValue("_MainTex", out Vector2 v) ? v : Vector2.one; } set { m_scales["_MainTex"] = value; } }
        public Vector2 mainTextureOffset { get { return m_offsets.TryGetValue("_MainTex", out Vector2 v) ? v : Vector2.zero; } set { m_offsets["_MainTex"] = value; } }
        public int renderQueue { get { return m_renderQueue >= 0 ? m_renderQueue : (m_Shader != null ? m_Shader.renderQueue : 2000); } set { m_renderQueue = value; } }
        public string[] shaderKeywords { get { return (string[])m_keywords.Clone(); } set { m_keywords = value == null ? new string[0] : (string[])value.Clone(); } }

        // A property exists when the shader declares it or a value was set on this material.
        public bool HasProperty(string name)
        {
            // Here a value set on the material counts as a property. Unity's HasProperty asks only
            // the shader, so SetFloat or SetColor on a name the shader lacks does not make it true
            // there.
            return (m_Shader != null && m_Shader.Declares(name)) || m_floats.ContainsKey(name)
                || m_colors.ContainsKey(name) || m_textures.ContainsKey(name);
        }

        public void SetFloat(string name, float value)
        {
            m_floats[name] = value;
        }

        public float GetFloat(string name) => m_floats.TryGetValue(name, out float v) ? v : 0f;

        public void SetColor(string name, Color value)
        {
            m_colors[name] = value;
        }

        public Color GetColor(string name) => m_colors.TryGetValue(name, out Color v) ? v : (name == "_Color" ? Color.white : default(Color));

        public void SetTexture(string name, Texture value)
        {
            m_textures[name] = value;
        }

        public Texture GetTexture(string name) => m_textures.TryGetValue(name, out Texture v) ? v : null;
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Clamp = 1
    }

    public class Texture : Object
    {
        internal int m_width;
        internal int m_height;
        public int width => m_width;
        public int height => m_height;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// Here the format and mip chain arguments are ignored, and no pixel memory exists until
        /// something writes a pixel. Unity allocates the texture in the given format, with or
        /// without mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_width = width;
            m_height = height;
        }

        internal override Object CloneObject()
        {
            var copy = (Texture2D)base.CloneObject();
            copy.m_pixels = m_pixels == null ? null : (Color[])m_pixels.Clone();
            return copy;
        }

        // Pixels are kept only once something writes them: a loaded image is never decoded.
        private Color[] Pixels => m_pixels ?? (m_pixels = new Color[m_width * m_height]);

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < m_width && y < m_height)
            {
                Pixels[y * m_width + x] = color;
            }
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != m_width * m_height)
            {
                Debug.LogError("Texture2D.SetPixels: the array needs " + m_width * m_height + " pixels.");
                return;
            }
            m_pixels = (Color[])colors.Clone();
        }

        /// <summary>
        /// The body is empty here, and pixels written with SetPixel or SetPixels are simply kept.
        /// In Unity, Apply uploads the pixels changed since the last call to the GPU, rebuilding
        /// mipmaps when asked; until it runs, drawing shows the old pixels.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        // Reads a PNG's size from its IHDR header; anything that is not a PNG fails.
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            // Unity decodes both PNG and JPG data into pixels. This stub accepts only a PNG, takes
            // its width and height, and leaves the pixels unset, so a JPG that loads in the game
            // returns false here.
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 24)
            {
                return false;
            }
            for (int i = 0; i < signature.Length; i++)
            {
                if (data[i] != signature[i])
                {
                    return false;
                }
            }
            if (data[12] != (byte)'I' || data[13] != (byte)'H' || data[14] != (byte)'D' || data[15] != (byte)'R')
            {
                return false;
            }
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0)
            {
                return false;
            }
            m_width = w;
            m_height = h;
            m_pixels = null;
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            // Here the rect, pivot and pixelsPerUnit arguments are dropped. Unity's sprite keeps
            // all three: the rect chooses the part of the texture shown, and the pivot and
            // pixelsPerUnit set its placement and size.
            return new Sprite
            {
                texture = texture,
                name = texture != null ? texture.name : ""
            };
        }
    }

    // ------------------------------------------------------------------------------------------
    // Maths
    // ------------------------------------------------------------------------------------------

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public static readonly float Epsilon = float.Epsilon;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int value) => Math.Abs(value);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Floor(float f) => (float)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Clamp01(float value) => value < 0f ? 0f : (value > 1f ? 1f : value);
        public static float Clamp(float value, float min, float max) => value < min ? min : (value > max ? max : value);
        public static int Clamp(int value, int min, int max) => value < min ? min : (value > max ? max : value);

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            if (Math.Abs(target - current) <= maxDelta)
            {
                return target;
            }
            return current + Sign(target - current) * maxDelta;
        }

        public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0f, length);

        public static float DeltaAngle(float current, float target)
        {
            float delta = Repeat(target - current, 360f);
            return delta > 180f ? delta - 360f : delta;
        }
    }

    [Serializable]
    public struct Vector2 : IEquatable<Vector2>
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public bool Equals(Vector2 other) => x.Equals(other.x) && y.Equals(other.y);
        public override bool Equals(object other) => other is Vector2 v && Equals(v);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
        public override string ToString() => ToString("F2");

        public string ToString(string format)
        {
            return "(" + x.ToString(format, CultureInfo.InvariantCulture) + ", " + y.ToString(format, CultureInfo.InvariantCulture) + ")";
        }
    }

    [Serializable]
    public struct Vector3 : IEquatable<Vector3>
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public Vector3 normalized
        {
            get
            {
                float m = magnitude;
                return m > 1E-05f ? this / m : zero;
            }
        }

        public void Normalize()
        {
            this = normalized;
        }

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }

        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public bool Equals(Vector3 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);
        public override bool Equals(object other) => other is Vector3 v && Equals(v);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        public override string ToString() => ToString("F2");

        public string ToString(string format)
        {
            return "(" + x.ToString(format, CultureInfo.InvariantCulture) + ", " + y.ToString(format, CultureInfo.InvariantCulture)
                + ", " + z.ToString(format, CultureInfo.InvariantCulture) + ")";
        }
    }

    [Serializable]
    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        // Unity's order: z first, then x, then y (q = qy * qx * qz).
        public static Quaternion Euler(float x, float y, float z)
        {
            return AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        }

        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 n = axis.normalized;
            float half = angle * Mathf.Deg2Rad * 0.5f;
            float s = (float)Math.Sin(half);
            return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(half));
        }

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            if (f.sqrMagnitude < 1E-10f)
            {
                // Unity also returns identity for a zero forward vector, but it logs that the
                // viewing vector is zero. This stub returns identity without logging.
                return identity;
            }
            Vector3 r = Vector3.Cross(upwards, f);
            if (r.sqrMagnitude < 1E-10f)
            {
                r = Vector3.Cross(Math.Abs(f.y) < 0.9f ? Vector3.up : Vector3.forward, f);
            }
            r = r.normalized;
            Vector3 u = Vector3.Cross(f, r);
            return FromBasis(r, u, f);
        }

        // The rotation whose local x, y, z axes are r, u, f.
        private static Quaternion FromBasis(Vector3 r, Vector3 u, Vector3 f)
        {
            float trace = r.x + u.y + f.z;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = (float)Math.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = (float)Math.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            float t = (float)Math.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / t, (f.y + u.z) / t, 0.25f * t, (r.y - u.x) / t);
        }

        public static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return n > 0f ? new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n) : identity;
        }

        public Quaternion normalized
        {
            get
            {
                float n = (float)Math.Sqrt(x * x + y * y + z * z + w * w);
                return n < Mathf.Epsilon ? identity : new Quaternion(x / n, y / n, z / n, w / n);
            }
        }

        // Degrees in [0, 360), read back in Unity's z-x-y order.
        public Vector3 eulerAngles
        {
            get
            {
                Quaternion q = normalized;
                float sinX = Mathf.Clamp(2f * (q.w * q.x - q.y * q.z), -1f, 1f);
                float ex;
                float ey;
                float ez;
                if (Math.Abs(sinX) > 0.99999f)
                {
                    ex = Math.Sign(sinX) * 90f;
                    ey = (float)Math.Atan2(-2f * (q.x * q.z - q.w * q.y), 1f - 2f * (q.y * q.y + q.z * q.z)) * Mathf.Rad2Deg;
                    ez = 0f;
                }
                else
                {
                    ex = (float)Math.Asin(sinX) * Mathf.Rad2Deg;
                    ey = (float)Math.Atan2(2f * (q.w * q.y + q.x * q.z), 1f - 2f * (q.x * q.x + q.y * q.y)) * Mathf.Rad2Deg;
                    ez = (float)Math.Atan2(2f * (q.w * q.z + q.x * q.y), 1f - 2f * (q.x * q.x + q.z * q.z)) * Mathf.Rad2Deg;
                }
                return new Vector3(Mathf.Repeat(ex, 360f), Mathf.Repeat(ey, 360f), Mathf.Repeat(ez, 360f));
            }
            set { this = Euler(value); }
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }
    }

    [Serializable]
    public struct Color
    {
        public float r;
        public float g;
        public float b;

        /// <summary>
        /// The alpha argument is dropped, because this Color has no a field. Unity's Color stores
        /// it, so any transparency set through this constructor is lost only here.
        /// </summary>
        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
    }

    [Serializable]
    public struct Rect
    {
        private float m_XMin;
        private float m_YMin;
        private float m_Width;
        private float m_Height;

        public Rect(float x, float y, float width, float height)
        {
            m_XMin = x;
            m_YMin = y;
            m_Width = width;
            m_Height = height;
        }

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
        public float x { get { return m_XMin; } set { m_XMin = value; } }
        public float y { get { return m_YMin; } set { m_YMin = value; } }
        public float width { get { return m_Width; } set { m_Width = value; } }
        public float height { get { return m_Height; } set { m_Height = value; } }

        // Setting a min edge keeps the opposite edge where it was, as in Unity.
        public float xMin
        {
            get { return m_XMin; }
            set
            {
                float xmax = xMax;
                m_XMin = value;
                m_Width = xmax - m_XMin;
            }
        }

        public float yMin
        {
            get { return m_YMin; }
            set
            {
                float ymax = yMax;
                m_YMin = value;
                m_Height = ymax - m_YMin;
            }
        }

        public float xMax { get { return m_Width + m_XMin; } set { m_Width = value - m_XMin; } }
        public float yMax { get { return m_Height + m_YMin; } set { m_Height = value - m_YMin; } }

        public Vector2 position
        {
            get { return new Vector2(m_XMin, m_YMin); }
            set
            {
                m_XMin = value.x;
                m_YMin = value.y;
            }
        }

        public Vector2 center
        {
            get { return new Vector2(m_XMin + m_Width / 2f, m_YMin + m_Height / 2f); }
            set
            {
                m_XMin = value.x - m_Width / 2f;
                m_YMin = value.y - m_Height / 2f;
            }
        }

        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
        public bool Overlaps(Rect other) => other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;
    }

    [Serializable]
    public struct Bounds
    {
        private Vector3 m_Center;
        private Vector3 m_Extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            m_Center = center;
            m_Extents = size * 0.5f;
        }

        public Vector3 center { get { return m_Center; } set { m_Center = value; } }
        public Vector3 size { get { return m_Extents * 2f; } set { m_Extents = value * 0.5f; } }
        public Vector3 extents { get { return m_Extents; } set { m_Extents = value; } }
        public Vector3 min { get { return m_Center - m_Extents; } set { SetMinMax(value, max); } }
        public Vector3 max { get { return m_Center + m_Extents; } set { SetMinMax(min, value); } }

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            m_Extents = (max - min) * 0.5f;
            m_Center = min + m_Extents;
        }

        public void Encapsulate(Vector3 point)
        {
            SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
        }

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.center - bounds.extents);
            Encapsulate(bounds.center + bounds.extents);
        }
    }

    // ------------------------------------------------------------------------------------------
    // Time, input, screen, log
    // ------------------------------------------------------------------------------------------

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2
    }

    // The keys come from the game stand-in: it fills Held before a frame, and EndFrame (after the
    // frame) makes them the previous frame's keys and empties Held.
    public static class Input
    {
        internal static HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_previous = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Held.Contains(key) && !s_previous.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !Held.Contains(key) && s_previous.Contains(key);

        internal static void EndFrame()
        {
            s_previous = new HashSet<KeyCode>(Held);
            Held.Clear();
        }
    }

    public enum CursorLockMode
    {
        None = 0
    }

    public static class Cursor
    {
        /// <summary>
        /// Here both values are only stored. In Unity, setting them shows, hides or locks the
        /// system cursor.
        /// </summary>
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is fixed at 1920 by 1080 here. Unity reports the game window's real size, so
        /// layouts centred on the screen land elsewhere at other resolutions.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Debug
    {
        /// <summary>
        /// Both methods print straight to the console here. Unity passes messages and exceptions to
        /// its log handlers and the player log.
        /// </summary>
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    // ------------------------------------------------------------------------------------------
    // IMGUI: nothing is drawn; every label, button and text field of a pass is recorded in screen
    // coordinates (GUI.Recorded), and a queued click or typed text is handled in the next pass.
    // ------------------------------------------------------------------------------------------

    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseDrag = 3,
        Repaint = 7,
        Used = 12
    }

    public sealed class Event
    {
        internal Vector2 m_screen;
        public static Event current { get; set; }
        public EventType type { get; set; }

        // In the coordinates of the current group or scroll view, as in Unity.
        public Vector2 mousePosition { get { return m_screen - GUI.Offset; } set { m_screen = value + GUI.Offset; } }

        public void Use()
        {
            type = EventType.Used;
        }
    }

    public sealed class ExitGUIException : Exception
    {
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5
    }

    public enum TextClipping
    {
        Clip = 1
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");

        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; } = "";
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        private static GUIStyle s_none;

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            name = other.name;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            clipping = other.clipping;
            wordWrap = other.wordWrap;
            normal = Copy(other.normal);
            hover = Copy(other.hover);
            active = Copy(other.active);
            focused = Copy(other.focused);
        }

        private static GUIStyleState Copy(GUIStyleState state) => new GUIStyleState { textColor = state.textColor };
        public static GUIStyle none => s_none ?? (s_none = new GUIStyle { name = "none" });
        public string name { get; set; } = "";
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label { get; set; } = Style("label", TextAnchor.UpperLeft, true);
        public GUIStyle textField { get; set; } = Style("textfield", TextAnchor.UpperLeft, false);

        private static GUIStyle Style(string name, TextAnchor anchor, bool wrap)
        {
            var style = new GUIStyle { name = name, alignment = anchor, wordWrap = wrap, clipping = TextClipping.Clip };
            style.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            style.hover.textColor = Color.white;
            return style;
        }
    }

    public class GUI
    {

        /// <summary>One recorded control: Kind is "label", "button" or "textfield".</summary>
        public class Control
        {
            public string Kind;
            public string Text;
            public Rect Rect;
        }

        private struct Clip
        {
            public Vector2 Offset;
            public Rect Area;
        }

        // The controls of the last finished pass.
        public static List<Control> Recorded = new List<Control>();
        private static readonly List<Clip> s_clips = new List<Clip>();
        private static readonly Queue<Vector2> s_clicks = new Queue<Vector2>();
        private static List<Control> s_pass = new List<Control>();
        private static string s_typed = "";
        private static Vector2 s_mouse;
        private static bool s_clickPass;
        private static bool s_focusTaken;
        private static int s_fieldIndex;
        private static string s_nextName;
        private static string s_focusKey;
        private static string s_focusName = "";
        private static GUISkin s_skin;
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get { return s_skin ?? (s_skin = new GUISkin()); } set { s_skin = value; } }
        internal static Vector2 Offset => s_clips.Count > 0 ? s_clips[s_clips.Count - 1].Offset : Vector2.zero;
        private static Rect Area => s_clips.Count > 0 ? s_clips[s_clips.Count - 1].Area : new Rect(0f, 0f, Screen.width, Screen.height);

        // ----- stand-in hooks -----

        internal static void QueueClick(Vector2 screenPoint)
        {
            s_clicks.Enqueue(screenPoint);
        }

        // '\b' in the text deletes the character before it.
        internal static void QueueTyping(string text)
        {
            s_typed += text ?? "";
        }

        internal static void BeginPass()
        {
            s_pass = new List<Control>();
            s_fieldIndex = 0;
            s_focusTaken = false;
            s_clickPass = s_clicks.Count > 0;
            var e = new Event { type = s_clickPass ? EventType.MouseDown : EventType.Repaint };
            if (s_clickPass)
            {
                s_mouse = s_clicks.Dequeue();
            }
            e.m_screen = s_mouse;
            Event.current = e;
        }

        // Unity starts each OnGUI call with a fresh clip stack and colour.
        internal static void BeginCall()
        {
            s_clips.Clear();
            s_nextName = null;
            color = Color.white;
            enabled = true;
        }

        // A click that no text field took clears the keyboard focus; typing nobody took is dropped.
        internal static void EndPass()
        {
            if (s_clickPass && !s_focusTaken)
            {
                s_focusKey = null;
                s_focusName = "";
            }
            s_typed = "";
            s_clips.Clear();
            Recorded = s_pass;
            s_pass = new List<Control>();
            Event.current = null;
        }

        // ----- controls -----

        private static Rect ToScreen(Rect local) => new Rect(local.x + Offset.x, local.y + Offset.y, local.width, local.height);

        private static void Record(string kind, string text, Rect local)
        {
            Rect screen = ToScreen(local);
            if (screen.Overlaps(Area))
            {
                s_pass.Add(new Control { Kind = kind, Text = text ?? "", Rect = screen });
            }
        }

        // A mouse-down not yet used, inside the rect and inside every enclosing view.
        private static bool Hit(Rect local)
        {
            Event e = Event.current;
            return e != null && e.type == EventType.MouseDown && enabled && local.Contains(e.mousePosition) && Area.Contains(e.m_screen);
        }

        public static void Label(Rect position, string text) => Record("label", text, position);
        /// <summary>
        /// The style is ignored here, and only the text and rect are recorded. In Unity the style
        /// sets font, alignment, wrapping and clipping, so text can wrap or be cut off there.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record("label", text, position);

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static bool Button(Rect position, string text) => DoButton(position, text);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => DoButton(position, content?.text);

        /// <summary>
        /// A button fires here on the mouse-down of a queued click. Unity's GUI.Button fires on the
        /// mouse-up that follows a mouse-down inside it, so in Unity a press dragged off the button
        /// does nothing.
        /// </summary>
        private static bool DoButton(Rect position, string text)
        {
            s_nextName = null;
            Record("button", text, position);
            if (!Hit(position))
            {
                return false;
            }
            Event.current.Use();
            return true;
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => DoTextField(position, text, maxLength);

        // A field is known across passes by its control name, else by its order in the pass.
        private static string DoTextField(Rect position, string text, int maxLength)
        {
            string name = s_nextName;
            s_nextName = null;
            string key = name != null ? "name:" + name : "field:" + s_fieldIndex;
            s_fieldIndex++;
            text = text ?? "";
            if (Hit(position))
            {
                s_focusKey = key;
                s_focusName = name ?? "";
                s_focusTaken = true;
                Event.current.Use();
            }
            if (s_focusKey == key && s_typed.Length > 0)
            {
                foreach (char c in s_typed)
                {
                    if (c == '\b')
                    {
                        text = text.Length > 0 ? text.Substring(0, text.Length - 1) : text;
                    }
                    else
                    {
                        text += c;
                    }
                }
                s_typed = "";
                if (maxLength >= 0 && text.Length > maxLength)
                {
                    text = text.Substring(0, maxLength);
                }
            }
            Record("textfield", text, position);
            return text;
        }

        public static void SetNextControlName(string name)
        {
            s_nextName = name;
        }

        public static string GetNameOfFocusedControl() => s_focusKey != null ? s_focusName : "";

        // Inside, local = screen - position + scroll (the content rect's origin included).
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            // No scrollbars are recorded or take room here. In Unity, content larger than position
            // shows a scrollbar inside position, and that scrollbar narrows the visible area.
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height));
            Push(position, position.position - scrollPosition - viewRect.position);
            return scrollPosition;
        }

        public static void EndScrollView() => Pop();

        private static void Push(Rect localArea, Vector2 localOffset)
        {
            Rect area = ToScreen(localArea);
            Rect outer = Area;
            Rect clipped = Rect.MinMaxRect(Mathf.Max(area.xMin, outer.xMin), Mathf.Max(area.yMin, outer.yMin),
                Mathf.Min(area.xMax, outer.xMax), Mathf.Min(area.yMax, outer.yMax));
            s_clips.Add(new Clip { Offset = Offset + localOffset, Area = clipped });
        }

        private static void Pop()
        {
            if (s_clips.Count > 0)
            {
                s_clips.RemoveAt(s_clips.Count - 1);
            }
        }
    }
}
