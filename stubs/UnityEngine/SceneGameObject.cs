// Stand-in for the Unity engine: GameObject and Component, with the component list, activation
// (Awake/OnEnable/OnDisable as objects are activated and deactivated), layers, tags, scenes and the
// GetComponent family of searches.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform transformRef;
        internal int sceneHandle;
        private bool activeSelfFlag = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, null) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = Array.Find(components ?? Type.EmptyTypes, type => typeof(Transform).IsAssignableFrom(type)) ?? typeof(Transform);
            Attach(transformType);
            sceneHandle = SceneManagement.SceneManager.ActiveHandle;
            Transform.roots.Add(transformRef);
            if (components == null) return;
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
            }
        }

        public Transform transform => transformRef;
        public GameObject gameObject => this;
        /// <summary>
        /// This stub stores any value, unlike Unity, which logs an error and keeps the old layer
        /// when the value is outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// This stub accepts any tag, unlike Unity, which throws when the tag is not defined in the
        /// tag manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => activeSelfFlag && !destroyed && (transformRef.parentRef == null || transformRef.parentRef.owner.activeInHierarchy);

        public SceneManagement.Scene scene => new SceneManagement.Scene(transformRef.root.owner.sceneHandle);

        /// <summary>
        /// In this stub a tag that is not defined just compares unequal, unlike Unity, which logs
        /// an error for it.
        /// </summary>
        public bool CompareTag(string tag) { return this.tag == tag; }

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            bool wasActive = activeInHierarchy;
            activeSelfFlag = value;
            if (wasActive != activeInHierarchy) transformRef.PropagateActivation(!wasActive);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(transformRef)) return null;
                Transform old = transformRef;
                Transform replacement = (Transform)Attach(componentType);
                replacement.TakeOver(old);
                return replacement;
            }
            // This stub does not honour the RequireComponent and DisallowMultipleComponent
            // attributes, unlike Unity, which adds required components first and refuses a second
            // copy of a disallowed one.
            Component component = Attach(componentType);
            if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.Activate();
            return component;
        }

        internal Component Attach(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.owner = this;
            if (component is Transform transform)
            {
                if ((object)transformRef != null)
                {
                    components[0] = transform;
                    transformRef.owner = null;
                    transformRef.MarkDestroyed();
                }
                else
                {
                    components.Add(transform);
                }
                transformRef = transform;
            }
            else
            {
                components.Add(component);
            }
            return component;
        }

        internal static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name, source.transformRef.GetType());
            copy.layer = source.layer;
            copy.tag = source.tag;
            copy.hideFlags = source.hideFlags;
            copy.activeSelfFlag = source.activeSelfFlag;
            map[source] = copy;
            map[source.transformRef] = copy.transformRef;
            Transform from = source.transformRef, to = copy.transformRef;
            to.SetParent(parent, false);
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            for (int index = 1; index < source.components.Count; index++)
            {
                map[source.components[index]] = copy.Attach(source.components[index].GetType());
            }
            foreach (Transform child in from.children.ToArray()) CloneTree(child.owner, to, map);
            return copy;
        }

        internal override void DestroyNow()
        {
            if (activeInHierarchy) transformRef.PropagateActivation(false);
            List<GameObject> all = new List<GameObject>();
            transformRef.CollectTree(all);
            foreach (GameObject item in all)
            {
                foreach (Component component in item.components.ToArray())
                {
                    if (!(component is MonoBehaviour behaviour)) continue;
                    behaviour.StopAllCoroutines();
                    if (behaviour.awoken) behaviour.SendLifeCycle("OnDestroy");
                }
            }
            transformRef.Detach();
            foreach (GameObject item in all)
            {
                foreach (Component component in item.components) component.MarkDestroyed();
                item.MarkDestroyed();
            }
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (Component component in components)
            {
                if (type.IsInstanceOfType(component) && !component.destroyed) return component;
            }
            return null;
        }

        public T[] GetComponents<T>() { return Collect<T>(this, false, false, true, null).ToArray(); }

        public Component[] GetComponents(Type type) { return Collect<Component>(this, false, false, true, type).ToArray(); }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }

        public Component GetComponentInChildren(Type type) { return GetComponentInChildren(type, false); }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            List<Component> found = Collect<Component>(this, true, includeInactive, false, type);
            return found.Count > 0 ? found[0] : null;
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive) { return Collect<T>(this, true, includeInactive, false, null).ToArray(); }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(Collect<T>(this, true, includeInactive, false, null));
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            return Collect<Component>(this, true, includeInactive, false, type).ToArray();
        }

        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }

        public T GetComponentInParent<T>(bool includeInactive) { return (T)(object)GetComponentInParent(typeof(T), includeInactive); }

        public Component GetComponentInParent(Type type) { return GetComponentInParent(type, false); }

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform current = transformRef; current != null; current = current.parentRef)
            {
                if (!includeInactive && !current.owner.activeInHierarchy) continue;
                Component found = current.owner.GetComponent(type);
                if (found != null) return found;
            }
            return null;
        }

        public T[] GetComponentsInParent<T>() { return GetComponentsInParent<T>(false); }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            for (Transform current = transformRef; current != null; current = current.parentRef)
            {
                if (includeInactive || current.owner.activeInHierarchy) found.AddRange(Collect<T>(current.owner, false, true, true, null));
            }
            return found.ToArray();
        }

        private static List<T> Collect<T>(GameObject root, bool children, bool includeInactive, bool selfOnly, Type type)
        {
            List<T> found = new List<T>();
            List<GameObject> objects = new List<GameObject>();
            if (children) root.transformRef.CollectTree(objects);
            else objects.Add(root);
            type = type ?? typeof(T);
            foreach (GameObject item in objects)
            {
                if (!selfOnly && !includeInactive && !item.activeInHierarchy) continue;
                foreach (Component component in item.components)
                {
                    if (!component.destroyed && type.IsInstanceOfType(component)) found.Add((T)(object)component);
                }
            }
            return found;
        }
    }

    public partial class Component
    {
        internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner?.transformRef;

        public string tag
        {
            get { return owner.tag; }
            set { owner.tag = value; }
        }

        public bool CompareTag(string tag) { return owner.tag == tag; }

        internal override void DestroyNow()
        {
            if (this is Transform)
            {
                Debug.LogError("Can't destroy Transform component of '" + name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
                return;
            }
            if (this is MonoBehaviour behaviour && behaviour.awoken)
            {
                if (behaviour.isActiveAndEnabled) behaviour.SendLifeCycle("OnDisable");
                behaviour.StopAllCoroutines();
                behaviour.SendLifeCycle("OnDestroy");
            }
            owner?.components.Remove(this);
            MarkDestroyed();
        }

        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public Component GetComponent(Type type) { return owner.GetComponent(type); }
        public T[] GetComponents<T>() { return owner.GetComponents<T>(); }
        public Component[] GetComponents(Type type) { return owner.GetComponents(type); }
        public T GetComponentInChildren<T>() { return owner.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return owner.GetComponentInChildren<T>(includeInactive); }
        public Component GetComponentInChildren(Type type) { return owner.GetComponentInChildren(type, false); }
        public Component GetComponentInChildren(Type type, bool includeInactive) { return owner.GetComponentInChildren(type, includeInactive); }
        public T[] GetComponentsInChildren<T>() { return owner.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return owner.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { owner.GetComponentsInChildren(includeInactive, result); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { return owner.GetComponentsInChildren(type, includeInactive); }
        public T GetComponentInParent<T>() { return owner.GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive) { return owner.GetComponentInParent<T>(includeInactive); }
        public Component GetComponentInParent(Type type) { return owner.GetComponentInParent(type, false); }
        public Component GetComponentInParent(Type type, bool includeInactive) { return owner.GetComponentInParent(type, includeInactive); }
        public T[] GetComponentsInParent<T>() { return owner.GetComponentsInParent<T>(false); }
        public T[] GetComponentsInParent<T>(bool includeInactive) { return owner.GetComponentsInParent<T>(includeInactive); }
    }
}
