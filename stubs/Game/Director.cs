// Stand-in for the host game's managers and level objects: game mode, run and level change,
// level generation, level points and rooms, the enemy director and the asset manager.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public class GameManager : MonoBehaviour
{
    public static GameManager instance;

    /// <summary>0 is single player, 1 is multiplayer.</summary>
    public int gameMode;

    private void Awake()
    {
        instance = this;
        if (!(PhotonNetwork.PrefabPool is MultiplayerPool)) PhotonNetwork.PrefabPool = new MultiplayerPool();
    }
}

public enum gameState { Load, Main }

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public gameState currentState = gameState.Load;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    /// <summary>The player's photosensitivity setting.</summary>
    public bool photosensitivity;

    private void Awake() => instance = this;
}

public class Level : Object { }

public class EnemySetup : Object { }

/// <summary>Kept across scene loads; a level change loads the "Main" scene, which the host fills.</summary>
public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public List<Level> levels = new List<Level>();
    public Level levelCurrent;
    public int levelsCompleted;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed)
    {
        int next = levels.Count > 0 ? (levels.IndexOf(levelCurrent) + 1) % levels.Count : -1;
        if (SemiFunc.IsMultiplayer())
        {
            // Only the master changes the level; the others follow its call.
            if (!SemiFunc.IsMasterClient()) return;
            GetComponent<PhotonView>().RPC("ChangeLevelRPC", RpcTarget.Others, next, _completedLevel);
        }
        ChangeLevelRPC(next, _completedLevel);
    }

    [PunRPC]
    private void ChangeLevelRPC(int levelIndex, bool completed)
    {
        if (levelIndex >= 0) levelCurrent = levels[levelIndex];
        if (completed) levelsCompleted++;
        SceneManager.LoadScene("Main");
    }
}

public class LevelGenerator : MonoBehaviour
{
    public enum LevelState { Load, Generate, Done }

    public static LevelGenerator Instance;
    public Level Level;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    public bool Generated;
    public LevelState State;

    /// <summary>True once this player's side of the level is set up.</summary>
    public bool LocalSetupReady { get; private set; }

    private void Awake()
    {
        Instance = this;
        if (RunManager.instance != null) Level = RunManager.instance.levelCurrent;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        State = LevelState.Load;
        StartCoroutine(Generate());
    }

    /// <summary>The host builds the rooms; generation collects the path points, lets the enemy
    /// director pick the level's enemies, then marks the level generated.</summary>
    private IEnumerator Generate()
    {
        yield return null;
        State = LevelState.Generate;
        LevelPathPoints.Clear();
        LevelPathPoints.AddRange(FindObjectsByType<LevelPoint>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID));
        if (EnemyDirector.instance != null) EnemyDirector.instance.AmountSetup();
        yield return null;
        Generated = true;
        State = LevelState.Done;
        LocalSetupReady = true;
        if (GameDirector.instance != null) GameDirector.instance.currentState = gameState.Main;
    }
}

public class LevelPoint : MonoBehaviour
{
    public RoomVolume Room;
    public bool Truck;
    public bool inStartRoom;
}

public class Module : MonoBehaviour { }

public class RoomVolume : MonoBehaviour
{
    public bool Truck;
    public bool Extraction;
    public Module Module;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    public int amountDifficulty1 = 2;
    public int amountDifficulty2 = 1;
    public int amountDifficulty3 = 1;
    /// <summary>The enemies picked for this level.</summary>
    public List<EnemySetup> enemyList = new List<EnemySetup>();
    public Vector3 investigatePosition;
    public float investigateRadius;

    private void Awake() => instance = this;

    /// <summary>Fills the level's enemy slots, one pick per slot from each difficulty's list.</summary>
    public void AmountSetup()
    {
        enemyList.Clear();
        for (int i = 0; i < amountDifficulty1; i++) PickEnemies(enemiesDifficulty1);
        for (int i = 0; i < amountDifficulty2; i++) PickEnemies(enemiesDifficulty2);
        for (int i = 0; i < amountDifficulty3; i++) PickEnemies(enemiesDifficulty3);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickEnemies(List<EnemySetup> _enemiesList)
    {
        if (_enemiesList == null || _enemiesList.Count == 0) return;
        enemyList.Add(_enemiesList[Random.Range(0, _enemiesList.Count)]);
    }

    /// <summary>The game's loud-noise call: enemies that hear it go to look.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInvestigate(Vector3 position, float radius)
    {
        investigatePosition = position;
        investigateRadius = radius;
    }
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    public GameObject enemyValuableMedium;

    private void Awake() => instance = this;
}

public class SpringQuaternion
{
    public float speed;
    public float damping;
    internal Quaternion lastRotation;
    internal Vector3 velocity;
    internal bool setup;
}

public static class SemiFunc
{
    /// <summary>A damped spring toward the target rotation; the spring keeps its own state.</summary>
    public static Quaternion SpringQuaternionGet(SpringQuaternion spring, Quaternion target, float deltaTime)
    {
        if (!spring.setup)
        {
            spring.setup = true;
            spring.lastRotation = target;
            spring.velocity = Vector3.zero;
            return target;
        }
        (target * Quaternion.Inverse(spring.lastRotation)).ToAngleAxis(out float angle, out Vector3 axis);
        if (angle > 180f) angle -= 360f;
        Vector3 error = axis * (angle * Mathf.Deg2Rad);
        // Semi-implicit damped oscillator: speed is the natural frequency, damping its ratio.
        spring.velocity += (error * (spring.speed * spring.speed) - spring.velocity * (2f * spring.damping * spring.speed)) * deltaTime;
        float step = spring.velocity.magnitude * deltaTime * Mathf.Rad2Deg;
        if (step > 0f) spring.lastRotation = Quaternion.AngleAxis(step, spring.velocity.normalized) * spring.lastRotation;
        return spring.lastRotation;
    }

    public static bool Photosensitivity() => GameDirector.instance != null && GameDirector.instance.photosensitivity;

    /// <summary>Glare on the local camera from a light aimed at it; returns the new blinding state.</summary>
    public static bool BlindingLightBloomEffect(bool current, Transform lightTransform, GameObject source, float range, bool lineOfSight)
    {
        Camera camera = CameraUtils.Instance != null ? CameraUtils.Instance.MainCamera : null;
        bool blinding = false;
        if (camera != null && lineOfSight)
        {
            Vector3 toCamera = camera.transform.position - lightTransform.position;
            // Once blinded, the cone is a little wider, so the glare does not flicker at its edge.
            float cone = current ? 0.7f : 0.8f;
            blinding = toCamera.sqrMagnitude <= range * range && Vector3.Dot(lightTransform.forward, toCamera.normalized) >= cone;
        }
        if (blinding && PostProcessing.Instance != null) PostProcessing.Instance.bloomBlinding = PostProcessing.Instance.glareAsked = true;
        return blinding;
    }

    public static bool IsMultiplayer() => GameManager.instance != null && GameManager.instance.gameMode == 1;

    public static bool IsMasterClient() => IsMultiplayer() && PhotonNetwork.IsMasterClient;

    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance != null ? GameDirector.instance.PlayerList : null;

    public static LayerMask LayerMaskGetVisionObstruct() =>
        LayerMask.GetMask("Default", "StaticGrabObject", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "Player");

    public static List<LevelPoint> LevelPointsGetInStartRoom()
    {
        var points = new List<LevelPoint>();
        if (LevelGenerator.Instance == null) return points;
        foreach (LevelPoint point in LevelGenerator.Instance.LevelPathPoints)
            if (point != null && point.inStartRoom) points.Add(point);
        return points;
    }

    /// <summary>Level points whose distance from the position lies within [min, max].</summary>
    public static List<LevelPoint> LevelPointsGetPlayerDistance(Vector3 position, float minDistance, float maxDistance, bool startRoomOnly)
    {
        var points = new List<LevelPoint>();
        if (LevelGenerator.Instance == null) return points;
        foreach (LevelPoint point in LevelGenerator.Instance.LevelPathPoints)
        {
            if (point == null || (startRoomOnly && !point.inStartRoom)) continue;
            float distance = Vector3.Distance(point.transform.position, position);
            if (distance >= minDistance && distance <= maxDistance) points.Add(point);
        }
        return points;
    }

    /// <summary>True for the run's playable levels (not menus, lobbies or shops).</summary>
    public static bool RunIsLevel(Level level) => level != null && RunManager.instance != null && RunManager.instance.levels.Contains(level);
}
