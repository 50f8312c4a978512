// Stand-in for PUN's MonoBehaviourPun (a cached photonView) and MonoBehaviourPunCallbacks (room
// callbacks for behaviours that are enabled).
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView _photonView;

        public PhotonView photonView
        {
            get
            {
                if (_photonView == null) _photonView = GetComponent<PhotonView>();
                return _photonView;
            }
        }
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);

        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
    }
}
