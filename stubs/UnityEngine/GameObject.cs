// Stand-in for UnityEngine.GameObject: components, Unity 3 "active" (per object), tag, layer, Find, messages.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeFlag = true;
        string tagName = "Untagged";
        Transform cachedTransform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            cachedTransform = (Transform)Attach(typeof(Transform));
            EngineHost.Register(this);
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform { get { return cachedTransform; } }
        public GameObject gameObject { get { return this; } }
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which rejects a tag that is
        /// not defined in the tag manager.
        /// </summary>
        public string tag { get { return tagName; } set { tagName = value ?? "Untagged"; } }
        public bool CompareTag(string tag) { return tagName == tag; }

        public Rigidbody rigidbody { get { return GetComponent<Rigidbody>(); } }
        public Collider collider { get { return GetComponent<Collider>(); } }
        public Renderer renderer { get { return GetComponent<Renderer>(); } }
        public AudioSource audio { get { return GetComponent<AudioSource>(); } }
        public Animation animation { get { return GetComponent<Animation>(); } }
        public Light light { get { return GetComponent<Light>(); } }
        public Camera camera { get { return GetComponent<Camera>(); } }
        public NetworkView networkView { get { return GetComponent<NetworkView>(); } }
        public ParticleEmitter particleEmitter { get { return GetComponent<ParticleEmitter>(); } }

        /// Unity 3: the object's own flag; children keep theirs (see SetActiveRecursively).
        public bool active
        {
            get { return activeFlag; }
            set
            {
                if (activeFlag == value || destroyed) return;
                activeFlag = value;
                if (value) EngineHost.Activated(this); else EngineHost.Deactivated(this);
            }
        }

        public void SetActiveRecursively(bool state)
        {
            active = state;
            foreach (Transform child in transform.ChildList()) child.gameObject.SetActiveRecursively(state);
        }

        /// Nothing is animated: the pose stays as it is.
        public void SampleAnimation(AnimationClip animation, float time) { }

        // Components

        internal Component Attach(Type type)
        {
            Component c = (Component)System.Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            if (c is MonoBehaviour mb) EngineHost.Register(mb);
            return c;
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return transform;
            // attached before its required components, so that two that require each other end
            Component c = Attach(componentType);
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && GetComponent(t) == null) AddComponent(t);
            if (c is MonoBehaviour mb && activeFlag) EngineHost.Awaken(mb);
            return c;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(string className) { return AddComponent(EngineHost.FindType(className)); }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }
        public T GetComponent<T>() where T : Component { return (T)GetComponent(typeof(T)); }
        public Component GetComponent(string type)
        {
            foreach (Component c in components) if (c.GetType().Name == type && !c.destroyed) return c;
            return null;
        }

        public Component[] GetComponents(Type type) { return Collect(type, false, false).ToArray(); }
        public T[] GetComponents<T>() where T : Component { return Cast<T>(Collect(typeof(T), false, false)); }

        /// Unity 3: self first, then children depth first; only active objects unless includeInactive.
        public Component GetComponentInChildren(Type type)
        {
            List<Component> found = Collect(type, true, false);
            return found.Count > 0 ? found[0] : null;
        }
        public T GetComponentInChildren<T>() where T : Component { return (T)GetComponentInChildren(typeof(T)); }
        public Component[] GetComponentsInChildren(Type type) { return GetComponentsInChildren(type, false); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) { return Collect(type, true, includeInactive).ToArray(); }
        public T[] GetComponentsInChildren<T>() where T : Component { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component { return Cast<T>(Collect(typeof(T), true, includeInactive)); }

        internal List<Component> Collect(Type type, bool children, bool includeInactive)
        {
            var list = new List<Component>();
            CollectInto(list, type, children, includeInactive, true);
            return list;
        }

        void CollectInto(List<Component> list, Type type, bool children, bool includeInactive, bool self)
        {
            if (!children || includeInactive || activeFlag)
                foreach (Component c in components) if (type.IsInstanceOfType(c) && !c.destroyed) list.Add(c);
            if (children)
                foreach (Transform child in transform.ChildList()) child.gameObject.CollectInto(list, type, true, includeInactive, false);
        }

        static T[] Cast<T>(List<Component> list)
        {
            var result = new T[list.Count];
            for (int i = 0; i < result.Length; i++) result[i] = (T)(object)list[i];
            return result;
        }

        // Messages (by reflection, on every MonoBehaviour of the object, enabled or not)

        public void SendMessage(string methodName) { SendMessage(methodName, null, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, object value) { SendMessage(methodName, value, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options); }
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            if (!Messages.Send(this, methodName, value) && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        public void SendMessageUpwards(string methodName) { SendMessageUpwards(methodName, null, SendMessageOptions.RequireReceiver); }
        public void SendMessageUpwards(string methodName, object value) { SendMessageUpwards(methodName, value, SendMessageOptions.RequireReceiver); }
        public void SendMessageUpwards(string methodName, SendMessageOptions options) { SendMessageUpwards(methodName, null, options); }
        public void SendMessageUpwards(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            for (Transform t = transform; t != null; t = t.parent) received |= Messages.Send(t.gameObject, methodName, value);
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        public void BroadcastMessage(string methodName) { BroadcastMessage(methodName, null, SendMessageOptions.RequireReceiver); }
        public void BroadcastMessage(string methodName, object value) { BroadcastMessage(methodName, value, SendMessageOptions.RequireReceiver); }
        public void BroadcastMessage(string methodName, SendMessageOptions options) { BroadcastMessage(methodName, null, options); }
        public void BroadcastMessage(string methodName, object value, SendMessageOptions options)
        {
            if (!Broadcast(methodName, value) && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("BroadcastMessage " + methodName + " has no receiver!");
        }

        bool Broadcast(string methodName, object value)
        {
            bool received = activeFlag && Messages.Send(this, methodName, value);
            foreach (Transform child in transform.ChildList()) received |= child.gameObject.Broadcast(methodName, value);
            return received;
        }

        // Finding

        public static GameObject Find(string name)
        {
            if (name.IndexOf('/') >= 0)
            {
                bool rooted = name.StartsWith("/");
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string first = path.Substring(0, slash);
                foreach (GameObject go in EngineHost.GameObjects())
                    if (go.activeFlag && go.name == first && go.transform.parent == null)
                    {
                        Transform t = go.transform.Find(path.Substring(slash + 1));
                        if (t != null && t.gameObject.activeFlag) return t.gameObject;
                    }
                if (rooted) return null;
            }
            foreach (GameObject go in EngineHost.GameObjects())
                if (go.activeFlag && go.name == name) return go;
            return null;
        }

        public static GameObject FindWithTag(string tag)
        {
            GameObject[] all = FindGameObjectsWithTag(tag);
            return all.Length > 0 ? all[0] : null;
        }

        /// <summary>
        /// A tag that no object carries gives an empty array here, unlike Unity, which throws a
        /// UnityException when the tag is not defined.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            var list = new List<GameObject>();
            foreach (GameObject go in EngineHost.GameObjects()) if (go.activeFlag && go.tagName == tag) list.Add(go);
            return list.ToArray();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Only the components are added in this stub; Unity's CreatePrimitive also gives the
            // object its built-in mesh and a default material, which are not assigned here.
            var go = new GameObject(type.ToString());
            go.AddComponent(typeof(MeshFilter));
            go.AddComponent(typeof(MeshRenderer));
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent(typeof(SphereCollider)); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent(typeof(CapsuleCollider)); break;
                case PrimitiveType.Cube: go.AddComponent(typeof(BoxCollider)); break;
                case PrimitiveType.Plane: go.AddComponent(typeof(MeshCollider)); break;
            }
            return go;
        }
    }
}
