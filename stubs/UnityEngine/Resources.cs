// Stand-in for the engine's Resources and LayerMask: assets the host registered by path, and a
// layer table the host fills.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        /// <summary>
        /// Looks the path up exactly in a table the host fills, not in Resources folders; a missing
        /// or destroyed asset gives null, as in the engine.
        /// </summary>
        public static T Load<T>(string path) where T : Object =>
            EngineCore.s_Resources.TryGetValue(path, out Object asset) && Object.IsAlive(asset) ? asset as T : null;

        /// <summary>Scene objects, inactive ones and assets alike.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in EngineCore.AllObjects())
            {
                if (go is T g) { found.Add(g); continue; }
                foreach (Component c in go.m_Components)
                    if (c is T t && !c.m_Destroyed) found.Add(t);
            }
            foreach (Object asset in EngineCore.s_Resources.Values)
                if (asset is T t && !(asset is GameObject) && Object.IsAlive(asset) && !found.Contains(t)) found.Add(t);
            return found.ToArray();
        }
    }

    public struct LayerMask
    {
        private int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int mask) => new LayerMask { m_Mask = mask };

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < EngineCore.s_Layers.Length; i++)
                if (EngineCore.s_Layers[i] == layerName) return i;
            return -1;
        }

        /// <summary>Unknown names add nothing to the mask.</summary>
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
