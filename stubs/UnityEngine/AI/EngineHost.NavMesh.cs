// Stand-in only: the host's way to declare the walkable surface for the navigation stand-in. No
// real engine has this; it replaces baked navigation data.
namespace UnityEngine
{
    public static partial class EngineHost
    {
        /// <summary>Adds an axis-aligned walkable rectangle at height center.y (a room's floor or
        /// a doorway strip joining two). NavMesh.RemoveAllNavMeshData clears them.</summary>
        public static void AddNavMeshSurface(Vector3 center, float sizeX, float sizeZ) =>
            AI.NavMesh.AddSurface(center, sizeX, sizeZ);
    }
}
