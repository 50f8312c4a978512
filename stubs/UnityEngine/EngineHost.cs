// Stand-in only: the entry points a host program uses to drive this engine stand-in. No real
// engine has these; they replace the player loop, the project settings and the asset database.
namespace UnityEngine
{
    public static partial class EngineHost
    {
        /// <summary>Advances one frame: fixed steps and physics, Start, Update, coroutines,
        /// agents, LateUpdate, then end-of-frame destruction.</summary>
        public static void RunFrame(float deltaTime) => EngineCore.RunFrame(deltaTime);

        /// <summary>Destroys every object (with messages) and resets clocks, scenes, layers and
        /// the world, so a host can start over in the same process.</summary>
        public static void Reset()
        {
            EngineCore.DestroyAll();
            SceneManagement.SceneManager.Reset();
            EngineCore.ResetLayers();
            SceneManagement.SceneManager.s_BuildScenes.Clear();
            Time.Reset();
            PhysicsWorld.Reset();
            AI.NavMesh.Reset();
        }

        public static void DefineLayer(int index, string layerName) => EngineCore.s_Layers[index] = layerName;

        public static void SetBuildScenes(params string[] sceneNames)
        {
            SceneManagement.SceneManager.s_BuildScenes.Clear();
            SceneManagement.SceneManager.s_BuildScenes.AddRange(sceneNames);
        }

        /// <summary>Creates a prefab-like object that belongs to no scene and never runs.</summary>
        public static GameObject CreateAsset(string name)
        {
            var go = new GameObject(name);
            go.m_SceneHandle = 0;
            return go;
        }

        public static void RegisterResource(string path, Object asset) => EngineCore.s_Resources[path] = asset;
    }
}

namespace UnityEngine
{
    /// <summary>Stand-in for the engine's log: writes to the console in the mod loader's format.</summary>
    public static class Debug
    {
        private static void Write(string level, object message)
        {
            lock (System.Console.Out) System.Console.Out.WriteLine("[" + level.PadRight(7) + ":" + "Unity".PadLeft(10) + "] " + message);
        }

        public static void Log(object message) => Write("Info", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
    }
}
