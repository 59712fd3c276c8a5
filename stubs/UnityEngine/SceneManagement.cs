// Stand-in for the Unity engine: scenes. New GameObjects go to the active scene; loading a scene
// alone unloads the others (destroying their root objects, except those kept by DontDestroyOnLoad or
// marked DontSave) and raises sceneUnloaded and sceneLoaded.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public partial struct Scene : IEquatable<Scene>
    {
        private readonly int handleValue;

        internal Scene(int handle)
        {
            handleValue = handle;
        }

        public int handle => handleValue;
        public string name => SceneManager.names.TryGetValue(handleValue, out string sceneName) ? sceneName : null;
        public bool isLoaded => SceneManager.loaded.Contains(handleValue);

        public bool IsValid() { return SceneManager.names.ContainsKey(handleValue); }

        public GameObject[] GetRootGameObjects()
        {
            int sceneHandle = handleValue;
            return Transform.roots.FindAll(root => root.gameObject.sceneHandle == sceneHandle).ConvertAll(root => root.gameObject).ToArray();
        }

        public bool Equals(Scene other) { return handleValue == other.handleValue; }
        public override bool Equals(object other) { return other is Scene scene && Equals(scene); }
        public override int GetHashCode() { return handleValue; }
        public static bool operator ==(Scene a, Scene b) { return a.handleValue == b.handleValue; }
        public static bool operator !=(Scene a, Scene b) { return a.handleValue != b.handleValue; }
    }

    public static class SceneManager
    {
        internal const int DontDestroyOnLoadHandle = -1;
        internal static readonly Dictionary<int, string> names = new Dictionary<int, string> { { DontDestroyOnLoadHandle, "DontDestroyOnLoad" }, { 1, "" } };
        internal static readonly List<int> loaded = new List<int> { DontDestroyOnLoadHandle, 1 };
        internal static int ActiveHandle = 1;
        private static int lastHandle = 1;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        public static Scene GetActiveScene() { return new Scene(ActiveHandle); }

        // Loads a scene: populate builds its objects (into the new scene), then sceneLoaded fires.
        // Alone (Single), it first unloads every other scene and becomes the active scene.
        internal static Scene LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single, Action populate = null)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (int handle in loaded.ToArray())
                {
                    if (handle != DontDestroyOnLoadHandle) UnloadScene(new Scene(handle));
                }
            }
            Scene scene = new Scene(++lastHandle);
            names[scene.handle] = sceneName;
            loaded.Add(scene.handle);
            int previous = ActiveHandle;
            ActiveHandle = scene.handle;
            populate?.Invoke();
            if (mode == LoadSceneMode.Additive && loaded.Contains(previous)) ActiveHandle = previous;
            sceneLoaded?.Invoke(scene, mode);
            return scene;
        }

        // Destroys the scene's root objects (but those marked DontSave) and raises sceneUnloaded.
        internal static void UnloadScene(Scene scene)
        {
            if (!scene.isLoaded || scene.handle == DontDestroyOnLoadHandle) return;
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                if ((root.hideFlags & HideFlags.DontSave) != HideFlags.DontSave) Object.DestroyImmediate(root);
            }
            loaded.Remove(scene.handle);
            if (ActiveHandle == scene.handle) ActiveHandle = loaded.Find(handle => handle != DontDestroyOnLoadHandle);
            sceneUnloaded?.Invoke(scene);
        }
    }
}
