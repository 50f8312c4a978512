// Stand-in for the engine's scene management: loading a scene by name (the host fills it),
// the active scene, the kept-objects scene and the sceneLoaded event.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        private readonly int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        public int handle => m_Handle;
        public string name => SceneManager.s_Loaded.TryGetValue(m_Handle, out string n) ? n : null;
        public int buildIndex => SceneManager.s_BuildScenes.IndexOf(name ?? "");
        public bool IsValid() => SceneManager.s_Loaded.ContainsKey(m_Handle);

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public override bool Equals(object obj) => obj is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal const int DontDestroyOnLoadHandle = 1;
        internal static readonly Dictionary<int, string> s_Loaded = new Dictionary<int, string>();
        internal static readonly List<string> s_BuildScenes = new List<string>();
        private static int s_Active;
        private static int s_NextHandle;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        static SceneManager() => Reset();

        internal static int ActiveHandle => s_Active;

        /// <summary>Loaded scenes, not counting the kept-objects scene.</summary>
        public static int sceneCount => s_Loaded.Count - 1;

        public static Scene GetActiveScene() => new Scene(s_Active);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        /// <summary>
        /// Unlike Unity, which finishes a load on the next frame and refuses a scene that is not in
        /// the build settings, this stub loads any name at once and raises sceneLoaded before
        /// returning.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject go in EngineCore.SceneObjects())
                    if (!go.m_Destroyed && go.transform.parent == null && go.m_SceneHandle != DontDestroyOnLoadHandle)
                        EngineCore.DestroyNow(go);
                s_Loaded.Clear();
                s_Loaded[DontDestroyOnLoadHandle] = "DontDestroyOnLoad";
            }
            int handle = s_NextHandle++;
            s_Loaded[handle] = sceneName;
            if (mode == LoadSceneMode.Single) s_Active = handle;
            sceneLoaded?.Invoke(new Scene(handle), mode);
        }

        internal static void Reset()
        {
            s_Loaded.Clear();
            s_Loaded[DontDestroyOnLoadHandle] = "DontDestroyOnLoad";
            s_NextHandle = 2;
            s_Active = s_NextHandle++;
            s_Loaded[s_Active] = "Untitled";
            sceneLoaded = null;
        }
    }
}
