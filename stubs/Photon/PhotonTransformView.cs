// Stand-in for the game's PUN PhotonTransformView: the owner sends position and rotation, the other
// copies take the received pose; KinematicClientForce keeps the non-owning copies' Rigidbody
// kinematic for a while.
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonTransformView : MonoBehaviourPun, IPunObservable
    {
        private float _kinematicUntil;

        /// <summary>For that many seconds, copies that do not own the view keep their Rigidbody
        /// kinematic. Called on the owner, it reaches the others through the stream.</summary>
        public void KinematicClientForce(float seconds)
        {
            _kinematicUntil = Mathf.Max(_kinematicUntil, Time.time + seconds);
            KeepKinematic();
        }

        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            if (stream.IsWriting)
            {
                stream.SendNext(transform.position);
                stream.SendNext(transform.rotation);
                stream.SendNext(Mathf.Max(0f, _kinematicUntil - Time.time));
                return;
            }
            var position = (Vector3)stream.ReceiveNext();
            var rotation = (Quaternion)stream.ReceiveNext();
            float seconds = (float)stream.ReceiveNext();
            if (seconds > 0f) _kinematicUntil = Mathf.Max(_kinematicUntil, Time.time + seconds);
            // A disabled view still reads its values, so the stream stays aligned for the next component.
            if (!enabled) return;
            transform.SetPositionAndRotation(position, rotation);
            KeepKinematic();
        }

        private void FixedUpdate() => KeepKinematic();

        private void KeepKinematic()
        {
            if (Time.time >= _kinematicUntil || photonView == null || photonView.IsMine) return;
            Rigidbody body = GetComponent<Rigidbody>();
            if (body != null && !body.isKinematic) body.isKinematic = true;
        }
    }
}
