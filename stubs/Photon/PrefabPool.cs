// Stand-in for PUN's prefab pool: the interface the network uses to create and remove instantiated
// objects; the game hands in its own pool.
using UnityEngine;

namespace Photon.Pun
{
    public interface IPunPrefabPool
    {
        /// <summary>Returns an inactive copy; the network numbers its views, then activates it.</summary>
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }
}
