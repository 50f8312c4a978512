// Stand-in for PUN's prefab pool: the interface the network uses to create and remove instantiated
// objects, and the default pool that loads prefabs from Resources.
using UnityEngine;

namespace Photon.Pun
{
    public interface IPunPrefabPool
    {
        /// <summary>Returns an inactive copy; the network numbers its views, then activates it.</summary>
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }

    public class DefaultPool : IPunPrefabPool
    {
        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            GameObject prefab = Resources.Load<GameObject>(prefabId);
            if (prefab == null)
            {
                Debug.LogError("DefaultPool found no prefab in Resources at '" + prefabId + "'.");
                return null;
            }
            // The prefab is switched off while copied, so the copy wakes only when the network activates it.
            bool wasActive = prefab.activeSelf;
            if (wasActive) prefab.SetActive(false);
            GameObject copy = Object.Instantiate(prefab, position, rotation);
            if (wasActive) prefab.SetActive(true);
            return copy;
        }

        public void Destroy(GameObject gameObject) => Object.Destroy(gameObject);
    }
}
