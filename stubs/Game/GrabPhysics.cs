// Stand-in for the host game's physics objects: grabbable objects and the players' grabbers,
// carts, doors and hurt colliders.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public bool grabbedLocal;
    public bool dead;
    /// <summary>Size of the box around the object's colliders when it was set up.</summary>
    public Vector3 boundingBox;
    public float massOriginal = 1f;
    private Vector3 grabDisplacementCurrent;
    private float grabDisabledUntil;
    private float enemyInteractUntil;
    private PhysicsMaterial[] savedMaterials;
    private float materialUntil;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        var box = new Bounds();
        bool first = true;
        foreach (Collider c in GetComponentsInChildren<Collider>(true))
        {
            if (c.isTrigger) continue;
            if (first) { box = c.bounds; first = false; }
            else box.Encapsulate(c.bounds);
        }
        boundingBox = box.size;
    }

    public bool GrabDisabled => Time.time < grabDisabledUntil;

    /// <summary>Marks the object as handled by an enemy for a moment.</summary>
    public void EnemyInteractTimeSet() => enemyInteractUntil = Time.time + 1f;

    /// <summary>Lets go of every grabber and refuses new grabs for a while.</summary>
    public void OverrideGrabDisable(float time)
    {
        grabDisabledUntil = Mathf.Max(grabDisabledUntil, Time.time + time);
        foreach (PhysGrabber grabber in playerGrabbing.ToArray())
            if (grabber != null) grabber.ReleaseObject();
    }

    /// <summary>Gives the object's colliders another surface for a while.</summary>
    public void OverrideMaterial(PhysicsMaterial material, float time)
    {
        Collider[] colliders = GetComponentsInChildren<Collider>();
        if (savedMaterials == null)
        {
            savedMaterials = new PhysicsMaterial[colliders.Length];
            for (int i = 0; i < colliders.Length; i++) savedMaterials[i] = colliders[i].sharedMaterial;
        }
        foreach (Collider c in colliders) c.sharedMaterial = material;
        materialUntil = Time.time + time;
    }

    private void FixedUpdate()
    {
        if (savedMaterials != null && Time.time >= materialUntil)
        {
            Collider[] colliders = GetComponentsInChildren<Collider>();
            for (int i = 0; i < colliders.Length && i < savedMaterials.Length; i++) colliders[i].sharedMaterial = savedMaterials[i];
            savedMaterials = null;
        }
        playerGrabbing.RemoveAll(g => g == null);
        grabbedLocal = playerGrabbing.Exists(g => g.IsLocal);
        // Each grabber pulls its grab point toward where the player holds it: the stretch times
        // 10, capped at the grabber's strength.
        Vector3 pull = Vector3.zero;
        foreach (PhysGrabber grabber in playerGrabbing)
            if (grabber.physGrabPoint != null)
                pull += Vector3.ClampMagnitude((grabber.physGrabPointPullerPosition - grabber.physGrabPoint.position) * 10f,
                    grabber.forceMax * grabber.grabStrength);
        grabDisplacementCurrent = pull;
        if (playerGrabbing.Count == 0 || rb == null || rb.isKinematic) return;
        // A held object floats: the grab carries its weight and damps its swing.
        rb.AddForce(pull - Physics.gravity - rb.linearVelocity * 4f, ForceMode.Acceleration);
    }
}

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhotonView photonView;
    /// <summary>Where the player holds the object; follows the object.</summary>
    public Transform physGrabPoint;
    /// <summary>Where the player pulls the grab point to.</summary>
    public Vector3 physGrabPointPullerPosition;
    public float forceMax = 20f;
    public float grabStrength = 1f;
    public float physGrabForcesDisabledTimer;
    /// <summary>A non-negative value replaces the grab strength; negative means no override.</summary>
    private float overrideGrabStrength = -1f;
    public PhysGrabObject grabbedPhysGrabObject;
    private int releasedViewID;
    private float releasedUntil;
    private Vector3 sentPuller;

    private void Awake()
    {
        if (playerAvatar == null) playerAvatar = GetComponentInParent<PlayerAvatar>();
        if (photonView == null) photonView = GetComponentInParent<PhotonView>();
    }

    public bool IsLocal => !SemiFunc.IsMultiplayer() || (photonView != null && photonView.IsMine);

    /// <summary>The player's grab: holds the object at a world point. In multiplayer the other
    /// copies of this player grab too.</summary>
    public bool StartGrab(PhysGrabObject target, Vector3 point)
    {
        if (target == null || target.GrabDisabled || target.dead) return false;
        PhotonView view = target.GetComponent<PhotonView>();
        if (view != null && view.ViewID == releasedViewID && Time.time < releasedUntil) return false;
        ReleaseObject();
        Grab(target, point);
        if (Networked && view != null && view.ViewID != 0) photonView.RPC("GrabRPC", RpcTarget.Others, view.ViewID, point);
        return true;
    }

    public void ReleaseObject()
    {
        bool held = grabbedPhysGrabObject != null;
        Drop();
        if (held && Networked) photonView.RPC("ReleaseRPC", RpcTarget.Others);
    }

    private void Drop()
    {
        if (grabbedPhysGrabObject != null) grabbedPhysGrabObject.playerGrabbing.Remove(this);
        if (physGrabPoint != null) Destroy(physGrabPoint.gameObject);
        grabbedPhysGrabObject = null;
        physGrabPoint = null;
    }

    private bool Networked => SemiFunc.IsMultiplayer() && photonView != null && photonView.IsMine;

    private void Grab(PhysGrabObject target, Vector3 point)
    {
        Drop();
        var grabPoint = new GameObject("Grab Point").transform;
        grabPoint.SetParent(target.transform, false);
        grabPoint.position = point;
        physGrabPoint = grabPoint;
        physGrabPointPullerPosition = point;
        sentPuller = point;
        grabbedPhysGrabObject = target;
        target.playerGrabbing.Add(this);
    }

    [PunRPC]
    private void GrabRPC(int viewID, Vector3 point)
    {
        PhotonView view = PhotonView.Find(viewID);
        PhysGrabObject target = view != null ? view.GetComponent<PhysGrabObject>() : null;
        if (target != null) Grab(target, point);
    }

    [PunRPC]
    private void PullRPC(Vector3 puller) => physGrabPointPullerPosition = puller;

    [PunRPC]
    private void ReleaseRPC() => Drop();

    /// <summary>Releases the object with that view and keeps it from being grabbed for a while.</summary>
    public void OverrideGrabRelease(int viewID, float time)
    {
        PhotonView view = grabbedPhysGrabObject != null ? grabbedPhysGrabObject.GetComponent<PhotonView>() : null;
        if (view == null || view.ViewID != viewID) return;
        ReleaseObject();
        releasedViewID = viewID;
        releasedUntil = Time.time + time;
    }

    private void Update()
    {
        physGrabForcesDisabledTimer = Mathf.Max(0f, physGrabForcesDisabledTimer - Time.deltaTime);
        if (grabbedPhysGrabObject != null && (grabbedPhysGrabObject.dead || !grabbedPhysGrabObject.playerGrabbing.Contains(this)))
            ReleaseObject();
        // The other copies follow where this player pulls.
        if (grabbedPhysGrabObject != null && Networked && Vector3.Distance(sentPuller, physGrabPointPullerPosition) > 0.05f)
        {
            sentPuller = physGrabPointPullerPosition;
            photonView.RPC("PullRPC", RpcTarget.Others, sentPuller);
        }
    }
}

public class PhysGrabCart : MonoBehaviour
{
    public bool isSmallCart;
    public Transform cartGrabPoint;
    public Transform handlePoint;
    public PhysicsMaterial physMaterialSlippery;
}

public class PhysGrabObjectCollider : MonoBehaviour { }

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool destroyDisable;
    public bool playerHurtDisable;
    public bool particleDisable;
    public bool canHurtLogic = true;
}

/// <summary>Marks a hinged door on the map.</summary>
public class DirtFinderMapDoor : MonoBehaviour { }

/// <summary>A damaging volume (a weapon's swing, a tumbling player, a pit): every fixed step it
/// strikes the grab objects it touches.</summary>
public class HurtCollider : MonoBehaviour
{
    public enum HitType { Player, PhysObject, Enemy }

    public bool enemyStun;
    public float enemyStunTime = 2f;
    public int enemyDamage;
    public bool enemyKill;
    public bool deathPit;
    public float enemyDamageCooldown = 0.5f;
    public bool enemyRayCast;
    public float physHitForce = 5f;
    private readonly Dictionary<(GameObject, HitType), float> hitTimes = new Dictionary<(GameObject, HitType), float>();
    private readonly Collider[] touching = new Collider[32];

    private void FixedUpdate()
    {
        BoxCollider area = GetComponent<BoxCollider>();
        if (area == null) return;
        Vector3 half = Vector3.Scale(area.size, transform.lossyScale) * 0.5f;
        int count = Physics.OverlapBoxNonAlloc(transform.TransformPoint(area.center), half, touching, transform.rotation,
            LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge"), QueryTriggerInteraction.Ignore);
        var struck = new HashSet<PhysGrabObject>();
        for (int i = 0; i < count; i++)
        {
            PhysGrabObject grab = touching[i].GetComponentInParent<PhysGrabObject>();
            if (grab != null && struck.Add(grab)) EnemyHurtRigidbody(touching[i], grab);
        }
    }

    private bool CanHit(GameObject hitObject, float cooldown, bool raycast, Vector3 hitPosition, HitType hitType)
    {
        if (hitTimes.TryGetValue((hitObject, hitType), out float last) && Time.time - last < cooldown) return false;
        // With the ray check, a wall between the collider and the target stops the hit.
        if (raycast && Physics.Linecast(transform.position, hitPosition, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
            return false;
        hitTimes[(hitObject, hitType)] = Time.time;
        return true;
    }

    /// <summary>Knocks a struck body away from the collider.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void EnemyHurtRigidbody(Collider _hit, PhysGrabObject _physGrabObject)
    {
        Rigidbody body = _physGrabObject.rb;
        if (body == null || body.isKinematic) return;
        if (!CanHit(_physGrabObject.gameObject, enemyDamageCooldown, enemyRayCast, body.worldCenterOfMass, HitType.PhysObject)) return;
        Vector3 away = body.worldCenterOfMass - transform.position;
        away.y = 0f;
        body.AddForce(away.normalized * physHitForce, ForceMode.Impulse);
    }
}
