// Stand-in for the host game's player: avatar, health, tumble, vision target, controller and
// the camera-side singletons.
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView;
    public PlayerVisionTarget PlayerVisionTarget;
    public PlayerHealth playerHealth;
    private bool isDisabled;
    private PlayerTumble tumble;
    private bool isTumbling;
    private bool deadSet;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        playerHealth = GetComponent<PlayerHealth>();
        PlayerVisionTarget = GetComponentInChildren<PlayerVisionTarget>(true);
        tumble = GetComponentInChildren<PlayerTumble>(true);
    }

    private void Start()
    {
        GameDirector.instance?.PlayerList.Add(this);
        // The local player's avatar is the one this process controls.
        bool local = !SemiFunc.IsMultiplayer() || (photonView != null && photonView.IsMine);
        if (local && PlayerController.instance != null) PlayerController.instance.playerAvatarScript = this;
    }

    private void Update() => isTumbling = tumble != null && tumble.isTumbling;

    private void OnDestroy()
    {
        if (GameDirector.instance != null) GameDirector.instance.PlayerList.Remove(this);
    }

    internal void PlayerDeath()
    {
        deadSet = true;
        isDisabled = true;
    }
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    private PlayerAvatar playerAvatar;
    private PhotonView photonView;

    private void Awake()
    {
        playerAvatar = GetComponent<PlayerAvatar>();
        photonView = GetComponent<PhotonView>();
    }

    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        if (health <= 0 || damage <= 0) return;
        health = Mathf.Max(0, health - damage);
        Debug.Log("PlayerHealth: " + name + " hurt " + damage + ", health " + health);
        if (health == 0) playerAvatar.PlayerDeath();
    }

    /// <summary>Hurts an avatar that another player owns: its owner applies the damage.</summary>
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1)
    {
        if (!SemiFunc.IsMultiplayer() || photonView == null) Hurt(damage, savingGrace, enemyIndex);
        else photonView.RPC("HurtOtherRPC", RpcTarget.All, damage, hurtPosition, savingGrace, enemyIndex);
    }

    [PunRPC]
    private void HurtOtherRPC(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex)
    {
        if (photonView.IsMine) Hurt(damage, savingGrace, enemyIndex);
    }
}

/// <summary>A tumbling player is a loose physics body for a while, then stands up again.</summary>
public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public HurtCollider hurtCollider;
    public bool isTumbling;
    private float stunUntil;
    private Rigidbody body;

    private void Awake()
    {
        if (playerAvatar == null) playerAvatar = GetComponentInParent<PlayerAvatar>();
        body = playerAvatar != null ? playerAvatar.GetComponent<Rigidbody>() : null;
    }

    public void TumbleRequest(bool _isTumbling, bool _playerInput)
    {
        isTumbling = _isTumbling;
        if (body != null)
        {
            body.isKinematic = !_isTumbling;
            body.useGravity = _isTumbling;
        }
        if (hurtCollider != null) hurtCollider.gameObject.SetActive(_isTumbling);
    }

    public void TumbleStunTime(float time) => stunUntil = Mathf.Max(stunUntil, Time.time + time);

    public void TumbleForce(Vector3 force)
    {
        if (body != null && !body.isKinematic) body.AddForce(force, ForceMode.Impulse);
    }

    private void FixedUpdate()
    {
        if (!isTumbling || Time.time < stunUntil) return;
        if (body != null && body.linearVelocity.sqrMagnitude > 0.25f) return;
        TumbleRequest(false, false);
        // Stand up facing the same way.
        Transform avatar = playerAvatar.transform;
        avatar.rotation = Quaternion.Euler(0f, avatar.eulerAngles.y, 0f);
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;

    private void Awake() => instance = this;
}

public class CameraUtils : MonoBehaviour
{
    public static CameraUtils Instance;
    public Camera MainCamera;

    private void Awake() => Instance = this;
}

public class PostProcessing : MonoBehaviour
{
    public static PostProcessing Instance;
    /// <summary>True while a light glares into the local camera.</summary>
    public bool bloomBlinding;
    internal bool glareAsked;

    private void Awake() => Instance = this;

    // Glare lasts for the frame in which a light asked for it.
    private void LateUpdate()
    {
        bloomBlinding = glareAsked;
        glareAsked = false;
    }
}

public class RenderTextureMain : MonoBehaviour
{
    public static RenderTextureMain instance;

    private void Awake() => instance = this;
}
