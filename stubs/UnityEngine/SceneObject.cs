// Stand-in for the Unity engine: the base Object with its "fake null" (a destroyed object compares
// equal to null and tests false), instance ids, Destroy (deferred to the end of a running frame),
// Instantiate (copies a GameObject hierarchy with its components' fields), the scene-wide searches
// and the built-in resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    public partial class Object
    {
        private static readonly List<Object> registry = new List<Object>();
        private static readonly List<Object> pendingDestroys = new List<Object>();
        private static int lastInstanceId;
        private int instanceId;
        private string objectName = "";
        internal bool destroyed;

        public Object()
        {
            Register();
        }

        public HideFlags hideFlags { get; set; }

        public string name
        {
            get { return this is Component component && (object)component.owner != null ? component.owner.objectName : objectName; }
            set
            {
                if (this is Component component && (object)component.owner != null) component.owner.objectName = value ?? "";
                else objectName = value ?? "";
            }
        }

        public int GetInstanceID() { return instanceId; }

        public override int GetHashCode() { return instanceId; }

        public override bool Equals(object other)
        {
            if (other == null) return !this;
            return other is Object unityObject && this == unityObject;
        }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        public static implicit operator bool(Object exists) { return (object)exists != null && !exists.destroyed; }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = !x, yNull = !y;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }

        private void Register()
        {
            instanceId = --lastInstanceId;
            destroyed = false;
            registry.Add(this);
        }

        internal static List<T> Live<T>() where T : Object
        {
            List<T> result = new List<T>();
            foreach (Object item in registry)
            {
                if (!item.destroyed && item is T typed) result.Add(typed);
            }
            return result;
        }

        internal static void SendMessageToAll(string method)
        {
            foreach (MonoBehaviour behaviour in Live<MonoBehaviour>())
            {
                if (behaviour.awoken && behaviour.isActiveAndEnabled) behaviour.SendLifeCycle(method);
            }
        }

        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (Time.inFrame) pendingDestroys.Add(obj);
            else obj.DestroyNow();
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj) obj.DestroyNow();
        }

        internal static void FlushDestroys()
        {
            while (pendingDestroys.Count > 0)
            {
                Object pending = pendingDestroys[0];
                pendingDestroys.RemoveAt(0);
                if (pending) pending.DestroyNow();
            }
        }

        internal virtual void DestroyNow()
        {
            MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            registry.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject gameObject = target as GameObject ?? (target as Component)?.gameObject;
            if (!gameObject) return;
            if (gameObject.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            gameObject.sceneHandle = SceneManagement.SceneManager.DontDestroyOnLoadHandle;
        }

        public static Object FindAnyObjectByType(Type type)
        {
            Object[] found = FindObjectsByType(type, FindObjectsSortMode.None);
            return found.Length > 0 ? found[0] : null;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return Array.ConvertAll(FindObjectsByType(typeof(T), sortMode), item => (T)item);
        }

        // As in the engine: objects on inactive GameObjects and objects marked DontSave are skipped.
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode)
        {
            List<Object> found = new List<Object>();
            foreach (Object item in Live<Object>())
            {
                if (!type.IsInstanceOfType(item)) continue;
                GameObject owner = item as GameObject ?? (item as Component)?.owner;
                bool unsaved = ((item.hideFlags | (owner?.hideFlags ?? HideFlags.None)) & HideFlags.DontSave) == HideFlags.DontSave;
                if (!unsaved && ((object)owner == null || owner.activeInHierarchy)) found.Add(item);
            }
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.instanceId.CompareTo(b.instanceId));
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Instantiate((Object)original);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)InstantiateInto(original, parent, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)InstantiateInto(original, null, position, rotation);
        }

        public static Object Instantiate(Object original)
        {
            return InstantiateInto(original, null, null, null);
        }

        private static Object InstantiateInto(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.owner;
            if ((object)source == null)
            {
                Object copy = original.CloneObject();
                copy.objectName = original.objectName + "(Clone)";
                return copy;
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject clone = GameObject.CloneTree(source, parent, map);
            clone.name = source.name + "(Clone)";
            if (position.HasValue) clone.transform.SetPositionAndRotation(position.Value, rotation.Value);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
            }
            if (clone.activeInHierarchy) clone.transform.PropagateActivation(true);
            return map[original];
        }

        // A member-wise copy registered as a new object, with its own copies of arrays and lists.
        private Object CloneObject()
        {
            Object copy = (Object)MemberwiseClone();
            copy.Register();
            for (Type type = GetType(); type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(copy, CopyValue(field.GetValue(this), null));
                }
            }
            return copy;
        }

        private static void CopyFields(Object source, Object target, Dictionary<Object, Object> map)
        {
            // Every instance field is copied here, private and non-serialized ones included, and
            // objects of plain classes are shared by reference. Unity instead copies only
            // serialized fields and gives serializable class fields new instances.
            for (Type type = source.GetType(); type != typeof(Object) && type != typeof(Component) && type != typeof(Transform); type = type.BaseType)
            {
                if (type == typeof(MonoBehaviour)) continue;
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(target, CopyValue(field.GetValue(source), map));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value is Object unityObject) return map != null && map.TryGetValue(unityObject, out Object mapped) ? mapped : value;
            if (value is Array array)
            {
                Array copy = (Array)array.Clone();
                for (int index = 0; index < copy.Length; index++) copy.SetValue(CopyValue(copy.GetValue(index), map), index);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(CopyValue(item, map));
                return copy;
            }
            return value;
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (path == "Arial.ttf")
                throw new ArgumentException("Arial.ttf is no longer a valid built in font. Please use LegacyRuntime.ttf");
            if (typeof(T) != typeof(Font) || path != "LegacyRuntime.ttf")
            {
                Debug.LogError("The resource " + path + " could not be loaded from the resource file!");
                return null;
            }
            if (!builtin.TryGetValue(path, out Object resource) || !resource)
            {
                resource = new Font { name = "LegacyRuntime" };
                builtin[path] = resource;
            }
            return (T)resource;
        }
    }
}
