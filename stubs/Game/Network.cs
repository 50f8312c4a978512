// Stand-in for the host game's network side: the Photon prefab pool and the network manager's
// room callbacks.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public class MultiplayerPool : IPunPrefabPool
{
    /// <summary>Prefabs by id; ids not cached here are loaded from Resources on first use.</summary>
    public Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

    public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
    {
        if (!ResourceCache.TryGetValue(prefabId, out GameObject prefab) || prefab == null)
        {
            prefab = Resources.Load<GameObject>(prefabId);
            if (prefab == null)
            {
                Debug.LogError("MultiplayerPool: no prefab " + prefabId);
                return null;
            }
            ResourceCache[prefabId] = prefab;
        }
        // Photon wants the copy inactive; it activates it once the views are set up.
        bool wasActive = prefab.activeSelf;
        if (wasActive) prefab.SetActive(false);
        GameObject copy = Object.Instantiate(prefab, position, rotation);
        if (wasActive) prefab.SetActive(true);
        return copy;
    }

    public void Destroy(GameObject gameObject) => Object.Destroy(gameObject);
}

public class NetworkManager : MonoBehaviourPunCallbacks
{
    public static NetworkManager instance;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnPlayerLeftRoom(Player otherPlayer)
    {
        Debug.Log("NetworkManager: player left actor=" + otherPlayer.ActorNumber);
    }
}
