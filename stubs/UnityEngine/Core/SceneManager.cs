// Stand-in for UnityEngine.SceneManagement (engine core). Scenes are not data here: the player
// registers a builder per scene (RegisterBuilder) that creates its root objects in code.
// LoadScene takes effect at the end of the frame: a Single load destroys every root object not
// kept by DontDestroyOnLoad, runs the builder with the new scene active, then raises sceneLoaded.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct Scene
    {
        readonly int m_handle;

        internal Scene(int handle)
        {
            m_handle = handle;
        }

        SceneManager.Info info => SceneManager.s_scenes.TryGetValue(m_handle, out var i) ? i : null;

        public string name => info?.name;
        public int buildIndex => info?.buildIndex ?? -1;

        public bool IsValid()
        {
            return info != null;
        }

        public GameObject[] GetRootGameObjects()
        {
            var list = new List<GameObject>();
            GetRootGameObjects(list);
            return list.ToArray();
        }

        /// <summary>
        /// A scene that is not loaded, or a handle with no entry, gives an empty list here, where
        /// Unity throws an ArgumentException instead.
        /// </summary>
        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            var handle = m_handle;
            rootGameObjects.Clear();
            rootGameObjects.AddRange(StandInLoop.s_roots.Where(g => g.m_sceneHandle == handle));
        }
    }

    public static partial class SceneManager
    {
        internal sealed class Info
        {
            public string name;
            public int buildIndex;
        }

        internal const int k_dontDestroyHandle = 1;
        internal static readonly Dictionary<int, Info> s_scenes = new Dictionary<int, Info>();
        static readonly Dictionary<int, (string name, Action build)> s_builders = new Dictionary<int, (string, Action)>();
        internal static int s_active;
        static int s_lastHandle;
        static (string name, int index, LoadSceneMode mode)? s_pending;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        static SceneManager()
        {
            Reset();
        }

        public static void RegisterBuilder(int buildIndex, string name, Action build)
        {
            s_builders[buildIndex] = (name, build);
        }

        public static Scene GetActiveScene()
        {
            return new Scene(s_active);
        }

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            s_pending = (sceneName, -1, mode);
        }

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single)
        {
            s_pending = (null, sceneBuildIndex, mode);
        }

        internal static void LoadPending()
        {
            if (s_pending == null) return;
            var (name, index, mode) = s_pending.Value;
            s_pending = null;
            // A name matches a builder only when it equals the registered name exactly, whereas
            // Unity's LoadScene also accepts a scene path.
            var found = s_builders.Where(b => name == null ? b.Key == index : b.Value.name == name).ToList();
            if (found.Count == 0)
            {
                Debug.LogError("Scene '" + (name ?? index.ToString()) + "' couldn't be loaded because it has not been added to the build settings");
                return;
            }
            if (mode == LoadSceneMode.Single)
            {
                foreach (var go in StandInLoop.s_roots.ToArray()) if (go.m_sceneHandle != k_dontDestroyHandle) StandInLoop.DestroyNow(go);
                foreach (var h in s_scenes.Keys.ToArray()) if (h != k_dontDestroyHandle) s_scenes.Remove(h);
            }
            var scene = Add(found[0].Value.name, found[0].Key);
            var previous = s_active;
            s_active = scene;
            try
            {
                found[0].Value.build();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            if (mode == LoadSceneMode.Additive) s_active = previous;
            sceneLoaded?.Invoke(new Scene(scene), mode);
        }

        static int Add(string name, int buildIndex)
        {
            s_scenes[++s_lastHandle] = new Info { name = name, buildIndex = buildIndex };
            return s_lastHandle;
        }

        internal static void Reset()
        {
            s_scenes.Clear();
            s_builders.Clear();
            s_pending = null;
            s_lastHandle = 0;
            Add("DontDestroyOnLoad", -1);
            s_active = Add("Untitled", -1);
        }
    }
}
