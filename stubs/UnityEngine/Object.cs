// Stand-in for the Unity engine: objects with Unity's null semantics, game objects, transforms and components.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public class Object
    {
        private static int s_nextInstanceId;
        internal static readonly SortedDictionary<int, Object> s_live = new SortedDictionary<int, Object>();

        private readonly int m_InstanceID;
        private string m_Name = "";
        internal bool m_Destroyed;

        public Object()
        {
            m_InstanceID = ++s_nextInstanceId;
            if (!(this is Component)) Register();
        }

        internal void Register() => s_live[m_InstanceID] = this;

        internal void ThrowIfDestroyed()
        {
            if (m_Destroyed)
            {
                throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.");
            }
        }

        public string name
        {
            get
            {
                ThrowIfDestroyed();
                return this is Component c && (object)c.m_GameObject != null ? c.m_GameObject.m_Name : m_Name;
            }
            set
            {
                if (this is Component c && (object)c.m_GameObject != null) c.m_GameObject.m_Name = value ?? "";
                else m_Name = value ?? "";
            }
        }

        public int GetInstanceID() => m_InstanceID;

        private static bool IsNull(Object o) => (object)o == null || o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x), yNull = IsNull(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other) => other is Object o ? this == o : (other == null && m_Destroyed);

        public override int GetHashCode() => m_InstanceID;

        public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";

        /// <summary>
        /// Destruction happens at once here, with callbacks run and the object reading as null
        /// before Destroy returns, whereas Unity delays it until after the current update loop; a
        /// Transform is skipped silently, where Unity logs an error that it cannot be destroyed.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyHierarchy();
            else if (obj is Transform) { }
            else if (obj is Component component) component.DestroyComponent();
            else obj.MarkDestroyed();
        }

        /// <summary>
        /// Does nothing in this stub; Unity moves the object into its DontDestroyOnLoad scene so
        /// that scene loads keep it.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// sortMode is ignored: results always come out in ascending instance ID order because
        /// s_live is a SortedDictionary, while Unity with None leaves the order unspecified.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            s_live.Values.OfType<T>().Where(o => !o.m_Destroyed && (!(o is Component c) || c.m_GameObject.activeInHierarchy)).ToArray();

        internal void MarkDestroyed()
        {
            m_Destroyed = true;
            s_live.Remove(m_InstanceID);
        }

        internal static void DestroyAll()
        {
            foreach (GameObject root in s_live.Values.OfType<GameObject>().Where(g => (object)g.m_Transform.m_Parent == null).ToList())
            {
                if (!root.m_Destroyed) root.DestroyHierarchy();
            }
            foreach (Object o in s_live.Values.ToList()) o.MarkDestroyed();
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Object.s_live.Values.OfType<T>().Where(o => !o.m_Destroyed).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            Transform t = new Transform();
            t.m_GameObject = this;
            t.Register();
            m_Components.Add(t);
            m_Transform = t;
        }

        internal readonly Transform m_Transform;

        public Transform transform
        {
            get
            {
                ThrowIfDestroyed();
                return m_Transform;
            }
        }
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted, while Unity throws for a tag that is not defined in its tag
        /// manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        /// <summary>
        /// True for every game object that is not destroyed; in Unity it also depends on the
        /// object's own active flag and those of its parents.
        /// </summary>
        public bool activeInHierarchy => !m_Destroyed;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return transform;
            if (componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType))
            {
                throw new ArgumentException("Cannot add component of type " + componentType.FullName);
            }
            ThrowIfDestroyed();
            Component component;
            try
            {
                component = (Component)Activator.CreateInstance(componentType, true);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            component.m_GameObject = this;
            component.Register();
            m_Components.Add(component);
            if (component is MonoBehaviour behaviour) EngineHost.Register(behaviour);
            if (activeInHierarchy && component is Behaviour b) EngineHost.Activate(b);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
            {
                if (c is T t) return t;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            result.AddRange(go.m_Components.OfType<T>());
            foreach (Transform child in go.m_Transform.m_Children) Collect(child.m_GameObject, includeInactive, result);
        }

        internal void DestroyHierarchy()
        {
            List<GameObject> all = new List<GameObject>();
            Gather(this, all);
            foreach (GameObject go in all)
            {
                foreach (Behaviour b in go.m_Components.OfType<Behaviour>().ToList()) EngineHost.Deactivate(b);
            }
            foreach (GameObject go in all)
            {
                foreach (MonoBehaviour mb in go.m_Components.OfType<MonoBehaviour>().ToList()) EngineHost.Destroyed(mb);
            }
            m_Transform.DetachFromParent();
            foreach (GameObject go in all)
            {
                foreach (Component c in go.m_Components) c.MarkDestroyed();
                go.MarkDestroyed();
            }
        }

        private static void Gather(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (Transform child in go.m_Transform.m_Children) Gather(child.m_GameObject, all);
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject
        {
            get
            {
                ThrowIfDestroyed();
                return m_GameObject;
            }
        }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);

        internal void DestroyComponent()
        {
            if (this is Behaviour b) EngineHost.Deactivate(b);
            if (this is MonoBehaviour mb) EngineHost.Destroyed(mb);
            m_GameObject.m_Components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Transform : Component
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        private Vector3 m_LocalPosition;
        private Quaternion m_LocalRotation = Quaternion.identity;

        internal Transform() { }

        public Vector3 position
        {
            // No scale is kept, so world position is parent position plus parent rotation times
            // local position; Unity's transform also applies the parents' scale.
            get => (object)m_Parent == null ? m_LocalPosition : m_Parent.position + m_Parent.rotation * m_LocalPosition;
            set => m_LocalPosition = (object)m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * (value - m_Parent.position);
        }

        public Quaternion rotation
        {
            get => (object)m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => m_LocalRotation = (object)m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public Transform parent { get => m_Parent; set => SetParent(value, true); }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            for (Transform t = parent; (object)t != null; t = t.m_Parent)
            {
                if (ReferenceEquals(t, this)) throw new InvalidOperationException("Cannot parent a transform to its own child.");
            }
            DetachFromParent();
            if (parent != null)
            {
                m_Parent = parent;
                parent.m_Children.Add(this);
            }
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        internal void DetachFromParent()
        {
            if ((object)m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = null;
        }
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;
        internal bool m_Awoken;
        internal bool m_EnabledCalled;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_Destroyed || !m_GameObject.activeInHierarchy) return;
                if (value) EngineHost.Activate(this);
                else EngineHost.Deactivate(this);
            }
        }

        public bool isActiveAndEnabled => !m_Destroyed && m_Enabled && m_GameObject.activeInHierarchy;
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal Coroutine m_WaitFor;
        internal bool m_Done;
        internal int m_LastStepFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Stack.Push(routine);
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || !m_GameObject.activeInHierarchy)
            {
                throw new InvalidOperationException("Coroutine couldn't be started because the game object is inactive or destroyed.");
            }
            Coroutine coroutine = new Coroutine(this, routine);
            EngineHost.StartCoroutine(coroutine);
            return coroutine;
        }
    }

    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> s_cameras = new List<Camera>();

        private Camera() => s_cameras.Add(this);

        public float farClipPlane { get; set; } = 1000f;
        public CameraType cameraType { get; set; } = CameraType.Game;

        public static Camera main
        {
            get
            {
                Camera[] cameras = allCameras;
                // With no camera tagged MainCamera this falls back to the first active camera,
                // unlike Unity, which returns null.
                return cameras.FirstOrDefault(c => c.gameObject.tag == "MainCamera") ?? cameras.FirstOrDefault();
            }
        }

        public static Camera[] allCameras
        {
            get
            {
                s_cameras.RemoveAll(c => c.m_Destroyed || (object)c.m_GameObject == null);
                return s_cameras.Where(c => c.isActiveAndEnabled).ToArray();
            }
        }
    }

    public sealed class Light : Behaviour
    {
    }
}
