// Plain stand-in for the Unity engine's scene management (UnityEngine.SceneManagement), written from the plug-in's
// calls; not the engine's code. Scenes here are named sets of root GameObjects; the host's part loads them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene : IEquatable<Scene>
    {
        internal int handleValue;

        public int handle => handleValue;
        internal SceneManager.SceneData Data => SceneManager.Get(handleValue);
        public string name => Data?.Name;
        /// <summary>
        /// The path is built from a fixed folder and the scene name, unlike Unity, where it is the
        /// path of the scene asset.
        /// </summary>
        public string path => Data == null ? null : "Assets/Scenes/" + Data.Name + ".unity";
        public int buildIndex => Data?.BuildIndex ?? -1;
        public bool isLoaded => Data != null && Data.Loaded;
        public int rootCount => GetRootGameObjects().Length;
        public bool IsValid() => Data != null;

        public GameObject[] GetRootGameObjects()
        {
            int h = handleValue;
            return GameObject.All.Where(g => g.transform.parent == null && g.scene.handleValue == h).ToArray();
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            rootGameObjects.AddRange(GetRootGameObjects());
        }

        public static bool operator ==(Scene a, Scene b) => a.handleValue == b.handleValue;
        public static bool operator !=(Scene a, Scene b) => a.handleValue != b.handleValue;
        public bool Equals(Scene other) => handleValue == other.handleValue;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => handleValue;
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            public int Handle;
            public string Name;
            public int BuildIndex;
            public bool Loaded;
        }

        static readonly List<SceneData> scenes = new List<SceneData>();
        static int nextHandle;
        static Scene active;
        static Scene dontDestroy;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        internal static SceneData Get(int handle) => handle == 0 ? null : scenes.FirstOrDefault(s => s.Handle == handle);

        static Scene Create(string name, int buildIndex)
        {
            var d = new SceneData { Handle = ++nextHandle, Name = name, BuildIndex = buildIndex, Loaded = true };
            scenes.Add(d);
            return new Scene { handleValue = d.Handle };
        }

        // The first scene exists from the start (build index 0), like a player's first scene.
        static void EnsureStarted()
        {
            if (nextHandle == 0)
            {
                active = Create("Main", 0);
            }
        }

        internal static Scene DontDestroyOnLoadScene
        {
            get
            {
                EnsureStarted();
                if (dontDestroy.handleValue == 0)
                {
                    dontDestroy = Create("DontDestroyOnLoad", -1);
                }
                return dontDestroy;
            }
        }

        public static int sceneCount => scenes.Count(s => s.Loaded && s.BuildIndex >= 0);
        public static int sceneCountInBuildSettings { get; set; } = 1;

        public static Scene GetActiveScene()
        {
            EnsureStarted();
            return active;
        }

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded)
            {
                return false;
            }
            var old = active;
            active = scene;
            activeSceneChanged?.Invoke(old, scene);
            return true;
        }

        public static Scene GetSceneAt(int index) =>
            new Scene { handleValue = scenes.Where(s => s.Loaded && s.BuildIndex >= 0).ElementAt(index).Handle };

        public static Scene GetSceneByName(string name)
        {
            EnsureStarted();
            var d = scenes.FirstOrDefault(s => s.Loaded && s.Name == name);
            return new Scene { handleValue = d?.Handle ?? 0 };
        }

        public static Scene GetSceneByBuildIndex(int buildIndex)
        {
            EnsureStarted();
            var d = scenes.FirstOrDefault(s => s.Loaded && s.BuildIndex == buildIndex);
            return new Scene { handleValue = d?.Handle ?? 0 };
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// Scenes loaded by index are named Scene plus the index in this stub, unlike Unity, which
        /// takes the name from the scene in the build settings.
        /// </summary>
        public static void LoadScene(int sceneBuildIndex) => LoadScene("Scene" + sceneBuildIndex, sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadScene(sceneName, -2, mode);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => LoadScene("Scene" + sceneBuildIndex, sceneBuildIndex, mode);

        // Stand-in: a scene is an empty set of roots named as asked; Single mode destroys every object not
        // marked DontDestroyOnLoad and unloads the other scenes first.
        public static void LoadScene(string sceneName, int buildIndex, LoadSceneMode mode)
        {
            // The load finishes before this method returns: other scenes are unloaded, the scene
            // is created and sceneLoaded is raised. Unity instead completes a LoadScene call in
            // the next frame.
            EnsureStarted();
            if (buildIndex == -2)
            {
                buildIndex = scenes.Count(s => s.BuildIndex >= 0);
            }
            if (mode == LoadSceneMode.Single)
            {
                foreach (var d in scenes.Where(s => s.Loaded && s.BuildIndex >= 0).ToArray())
                {
                    Unload(new Scene { handleValue = d.Handle });
                }
            }
            var scene = Create(sceneName, buildIndex);
            Time.levelLoadTime = Time.time;
            if (mode == LoadSceneMode.Single)
            {
                SetActiveScene(scene);
            }
            sceneLoaded?.Invoke(scene, mode);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            // The scene is loaded synchronously before the AsyncOperation is returned, unlike
            // Unity, which loads it in the background.
            LoadScene(sceneName, mode);
            return new AsyncOperation();
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.isLoaded)
            {
                return null;
            }
            Unload(scene);
            return new AsyncOperation();
        }

        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex));
        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));

        static void Unload(Scene scene)
        {
            foreach (var root in scene.GetRootGameObjects())
            {
                Object.DestroyNow(root);
            }
            scene.Data.Loaded = false;
            sceneUnloaded?.Invoke(scene);
        }
    }
}
