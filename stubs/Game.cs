// Stand-in for the game that the plug-in is loaded into: its types and members under the names
// the plug-in calls, patches or finds by reflection, each with a plain body that does what its
// name says, and Map, which builds what a match needs (used by stubs/Host and the tests).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

#pragma warning disable CS0169, CS0414 // fields that the plug-in reads and writes by reflection

public class SpawnPoint : MonoBehaviour { }
public class Grip : MonoBehaviour { }
public class AimStrafePivot : MonoBehaviour { }

public class DamageZone : MonoBehaviour
{
    void OnEnable() { }
}

public class Teleporter : MonoBehaviour
{
    public Transform teleportPoint;
    public float anglesDifference;
    public float propulsionPower;
    public float propulsionDecel;
    public bool dontTranslateRotation;
}

public class CosmeticsManager : MonoBehaviour
{
    public static CosmeticsManager Instance;
    public int currentsuitIndex;
    public int currentcigIndex;
    void Awake() => Instance = this;
}

public class Crosshair : MonoBehaviour
{
    public static Crosshair Instance;
    public FirstPersonController player;
    void Awake() => Instance = this;
}

public class Settings : MonoBehaviour
{
    public static Settings Instance;
    public FirstPersonController localPlayer;
    public int suicides;
    void Awake() => Instance = this;
    public void IncreaseSuicidesAmount() => suicides++;
}

public class MatchLogs : MonoBehaviour
{
    public static MatchLogs Instance;
    void Awake() => Instance = this;

    /// <summary>Shows a chat line to everyone; rich-text tags are rendered away.</summary>
    public void RpcSendChatLineToAllObservers(string text) =>
        Console.WriteLine("[chat] " + Regex.Replace(text, "<[^>]*>", ""));
}

public class ScoreManager : MonoBehaviour
{
    public static ScoreManager Instance;
    public readonly Dictionary<int, int> roundScores = new Dictionary<int, int>();
    void Awake() => Instance = this;

    /// <summary>Every player is a team of their own, numbered by the player's id.</summary>
    public int GetTeamId(int playerId) => playerId;

    public void AddRoundScore(int teamId, int score)
    {
        roundScores[teamId] = (roundScores.TryGetValue(teamId, out int s) ? s : 0) + score;
        Console.WriteLine($"[game] Team {teamId} has {roundScores[teamId]} round(s)");
    }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;
    public bool roundOver;
    void Awake() => Instance = this;

    public void CmdEndRound(int winningTeamId)
    {
        roundOver = true;
        Console.WriteLine(winningTeamId >= 0 ? $"[game] Round ended, won by team {winningTeamId}" : "[game] Round ended in a draw");
    }
}

public class SceneMotor : MonoBehaviour
{
    public static SceneMotor Instance;
    public string[] maps = { "Map1", "Map2" };
    int current;
    void Awake() => Instance = this;

    /// <summary>Loads the next map over the network; the load completes on the next frame.</summary>
    public void ChangeNetworkScene() => StartCoroutine(LoadNext());

    IEnumerator LoadNext()
    {
        yield return null;
        current = (current + 1) % maps.Length;
        SceneManager.LoadScene(maps[current]);
    }
}

public class PauseManager : MonoBehaviour
{
    public static PauseManager Instance;
    public static bool BetweenRounds;
    public bool inMainMenu;
    public bool inVictoryMenu;
    public bool pause;
    public bool otherPauseBools;
    public bool startRound;
    void Awake() => Instance = this;

    /// <summary>The pause between rounds before the next one's players are let in.</summary>
    public void StartRoundDelay()
    {
        BetweenRounds = true;
        StartCoroutine(RoundDelay());
    }

    IEnumerator RoundDelay()
    {
        yield return new WaitForSeconds(3f);
        InvokeBeforeSpawn();
    }

    public void InvokeBeforeSpawn() => BetweenRounds = false;
}

public class GameManager : MonoBehaviour
{
    public static GameManager Instance;
    public List<int> alivePlayers = new List<int>();
    float roundStartTime;

    void Awake()
    {
        Instance = this;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    void OnDestroy() => SceneManager.sceneLoaded -= OnSceneLoaded;

    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        Console.WriteLine($"[game] Scene loaded: {scene.name}");
        StartGame();
    }

    /// <summary>A new round on this map: the countdown, the pause before it, then every player spawns.</summary>
    public void StartGame()
    {
        ResetGame();
        SetStartTime(3f);
        PauseManager.Instance.StartRoundDelay();
        StartCoroutine(SpawnAllPlayers());
    }

    public void ResetGame()
    {
        alivePlayers.Clear();
        RoundManager.Instance.roundOver = false;
    }

    IEnumerator SpawnAllPlayers()
    {
        yield return null;
        foreach (ClientInstance ci in ClientInstance.playerInstances.Values.ToList())
            ci.GetComponent<PlayerManager>().SpawnPlayer(CosmeticsManager.Instance.currentsuitIndex, CosmeticsManager.Instance.currentcigIndex);
    }

    public void SetStartTime(float serverTimeTillStart)
    {
        roundStartTime = Time.time + serverTimeTillStart;
        PauseManager.Instance.startRound = serverTimeTillStart > 0f;
    }

    void Update()
    {
        if (PauseManager.Instance.startRound && Time.time >= roundStartTime) PauseManager.Instance.startRound = false;
    }

    /// <summary>A death of the player's current character; the last one standing wins the round.</summary>
    public void RecordPlayerDeath(int playerId, uint spawnGeneration)
    {
        PlayerManager pm = ClientInstance.playerInstances.TryGetValue(playerId, out ClientInstance ci) ? ci.GetComponent<PlayerManager>() : null;
        if (pm == null || spawnGeneration != pm.spawnGeneration || !alivePlayers.Remove(playerId)) return;
        if (ClientInstance.playerInstances.Count < 2 || alivePlayers.Count > 1 || RoundManager.Instance.roundOver) return;
        if (alivePlayers.Count == 1)
        {
            int team = ScoreManager.Instance.GetTeamId(alivePlayers[0]);
            ScoreManager.Instance.AddRoundScore(team, 1);
            RoundWon(team);
            RoundManager.Instance.CmdEndRound(team);
        }
        else StartCoroutine(WaitForDraw());
    }

    public void RoundWon(int winnerTeamId) => Console.WriteLine($"[game] Round won by team {winnerTeamId}");

    public IEnumerator WaitForDraw()
    {
        yield return new WaitForSeconds(3f);
        RoundManager.Instance.CmdEndRound(-1);
    }
}

public class ClientInstance : NetworkBehaviour
{
    public static ClientInstance Instance;
    public static Dictionary<int, ClientInstance> playerInstances = new Dictionary<int, ClientInstance>();
    public int PlayerId;
    public string PlayerNameTag;

    public override void OnStartClient()
    {
        playerInstances[PlayerId] = this;
        if (IsOwner) Instance = this;
    }

    void OnDestroy()
    {
        if (playerInstances.TryGetValue(PlayerId, out ClientInstance ci) && ReferenceEquals(ci, this)) playerInstances.Remove(PlayerId);
    }
}

public class PlayerValues : MonoBehaviour
{
    public int suit;
    public int cig;
    ClientInstance playerClient;
    public ClientInstance sync___get_value_playerClient() => playerClient;
    public void sync___set_value_playerClient(ClientInstance value, bool asServer) => playerClient = value;
}

public class PlayerManager : NetworkBehaviour
{
    public FirstPersonController player;
    public uint spawnGeneration;
    GameObject SpawnedObject;
    public SpawnPoint[] CurrentSpawnPoints;
    SpawnPoint[] SpawnPoint4v4 = new SpawnPoint[0];
    SpawnPoint[] SpawnPoint1v1 = new SpawnPoint[0];

    ClientInstance Client => GetComponent<ClientInstance>();

    void PopulateSpawnPoints()
    {
        SpawnPoint4v4 = GameObject.FindGameObjectWithTag("Spawnpoints4Player")?.GetComponentsInChildren<SpawnPoint>(true) ?? new SpawnPoint[0];
        SpawnPoint1v1 = GameObject.FindGameObjectWithTag("Spawnpoints")?.GetComponentsInChildren<SpawnPoint>(true) ?? new SpawnPoint[0];
    }

    void SetActiveSpawnPoints() =>
        CurrentSpawnPoints = ClientInstance.playerInstances.Count > 2 && SpawnPoint4v4.Length > 0 ? SpawnPoint4v4 : SpawnPoint1v1;

    Transform ReturnSpawnPoint() =>
        CurrentSpawnPoints.Length > 0 ? CurrentSpawnPoints[UnityEngine.Random.Rng.Next(CurrentSpawnPoints.Length)].transform : transform;

    public void SpawnPlayer(int suitIndex, int cigIndex)
    {
        PopulateSpawnPoints();
        SetActiveSpawnPoints();
        Transform point = ReturnSpawnPoint();
        SpawnPlayer(suitIndex, cigIndex, point.position, point.rotation);
    }

    /// <summary>Replaces the player's character with a new one at the given place, frozen until the round starts.</summary>
    public void SpawnPlayer(int suitIndex, int cigIndex, Vector3 position, Quaternion rotation)
    {
        NetworkObject old = SpawnedObject ? SpawnedObject.GetComponent<NetworkObject>() : null;
        if (old != null) InstanceFinder.ServerManager.Despawn(old);
        spawnGeneration++;
        GameObject go = BuildCharacter(suitIndex, cigIndex, position, rotation);
        player = go.GetComponent<FirstPersonController>();
        SpawnedObject = go;
        InstanceFinder.ServerManager.Spawn(go, Owner);
        if (!GameManager.Instance.alivePlayers.Contains(Client.PlayerId)) GameManager.Instance.alivePlayers.Add(Client.PlayerId);
        WaitForRoundStartCoroutineStart();
    }

    GameObject BuildCharacter(int suitIndex, int cigIndex, Vector3 position, Quaternion rotation)
    {
        var go = new GameObject("Player " + Client.PlayerNameTag) { layer = 7 };
        go.transform.position = position;
        go.transform.rotation = rotation;
        GameObject Child(string name, Vector3 local)
        {
            var c = new GameObject(name);
            c.transform.SetParent(go.transform);
            c.transform.localPosition = local;
            return c;
        }
        var cam = Child("PlayerCamera", new Vector3(0, 1.6f, 0));
        cam.AddComponent<Camera>().enabled = false;
        cam.AddComponent<AudioListener>().enabled = false;
        Child("HUD", Vector3.zero).AddComponent<HUDTween>();
        var right = Child("RightHand", new Vector3(0.3f, 1.2f, 0.4f)).transform;
        var left = Child("LeftHand", new Vector3(-0.3f, 1.2f, 0.4f)).transform;
        var idle = Child("RightIdle", new Vector3(0.3f, 1f, 0.2f)).transform;
        go.AddComponent<NetworkObject>();
        go.AddComponent<Collider>();
        var values = go.AddComponent<PlayerValues>();
        values.suit = suitIndex;
        values.cig = cigIndex;
        values.sync___set_value_playerClient(Client, true);
        go.AddComponent<PlayerHealth>().spawnGeneration = spawnGeneration;
        go.AddComponent<RigBuilder>();
        var pickup = go.AddComponent<PlayerPickup>();
        pickup.SetHands(right, left, idle);
        var setup = go.AddComponent<PlayerSetup>();
        var fpc = go.AddComponent<FirstPersonController>();
        fpc.playerCamera = cam.GetComponent<Camera>();
        fpc.setupScript = setup;
        return go;
    }

    public void SetPlayerMove(bool state)
    {
        if (player) player.sync___set_value_canMove(state, true);
    }

    public void WaitForRoundStartCoroutineStart() => StartCoroutine(WaitForRoundStart());

    public IEnumerator WaitForRoundStart()
    {
        SetPlayerMove(false);
        if (player) player.startOfRound = true;
        while (PauseManager.Instance.startRound) yield return null;
        SetPlayerMove(true);
        if (player)
        {
            player.startOfRound = false;
            if (player.IsOwner) player.ShowPlayerView();
        }
    }

    /// <summary>A client asks the server for a new character when it has none alive.</summary>
    public void TryRespawn()
    {
        PlayerHealth health = player ? player.GetComponent<PlayerHealth>() : null;
        if (health == null || health.sync___get_value_isKilled()) CmdRespawn();
    }

    public void CmdRespawn() =>
        SpawnPlayer(CosmeticsManager.Instance.currentsuitIndex, CosmeticsManager.Instance.currentcigIndex);
}

public class FirstPersonController : NetworkBehaviour
{
    public Camera playerCamera;
    public PlayerSetup setupScript;
    public bool startOfRound;
    bool roundHasStarted;
    bool canMove;

    public bool sync___get_value_canMove() => canMove;
    public void sync___set_value_canMove(bool value, bool asServer) => canMove = value;

    /// <summary>Whether the player can move now: allowed, and no pause between rounds.</summary>
    public bool CanMoveNow => canMove && !PauseManager.BetweenRounds;

    void Update() => roundHasStarted = !PauseManager.Instance.startRound;

    void OnTriggerEnter(Collider col)
    {
        if (col.CompareTag("Teleport"))
        {
            Teleporter tp = col.GetComponent<Teleporter>();
            Teleport(tp.teleportPoint.position, tp.anglesDifference, true, tp.teleportPoint, tp.propulsionPower, tp.propulsionDecel, tp.dontTranslateRotation);
        }
        else if (col.CompareTag("Killz"))
        {
            Settings.Instance.IncreaseSuicidesAmount();
            PlayerHealth ph = GetComponent<PlayerHealth>();
            ph.fellVoid = true;
            ph.RemoveHealth(ph.sync___get_value_health());
        }
    }

    public void Teleport(Vector3 position, float anglesDifference, bool resetVelocity, Transform teleportPoint, float propulsionPower, float propulsionDecel, bool dontTranslateRotation)
    {
        transform.position = position;
        if (!dontTranslateRotation) transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y + anglesDifference, 0f);
    }

    public void DespawnObject(GameObject obj)
    {
        NetworkObject nob = obj.GetComponent<NetworkObject>();
        if (nob != null) InstanceFinder.ServerManager.Despawn(nob);
        else Object.Destroy(obj);
    }

    /// <summary>This machine shows its player's own camera and HUD, and the scene camera goes off.</summary>
    public void ShowPlayerView()
    {
        GameObject main = GameObject.Find("Main Camera");
        if (main != null)
        {
            main.GetComponent<Camera>().enabled = false;
            main.GetComponent<AudioListener>().enabled = false;
            main.GetComponent<KillCam>().isDead = false;
        }
        playerCamera.enabled = true;
        playerCamera.GetComponent<AudioListener>().enabled = true;
        setupScript.HideHUD(false);
    }
}

public class PlayerSetup : NetworkBehaviour
{
    bool wasMoving;
    public bool taserEffectEnabled;

    public override void OnStartClient()
    {
        if (!IsOwner) return;
        var fpc = GetComponent<FirstPersonController>();
        Settings.Instance.localPlayer = fpc;
        Crosshair.Instance.player = fpc;
        HideHUD(true);
    }

    public void EnableTaserEffectServer() => taserEffectEnabled = true;

    public void HideHUD(bool state)
    {
        GameObject hud = GetComponentInChildren<HUDTween>(true)?.gameObject;
        hud?.SetActive(!state);
    }
}

public class HUDTween : MonoBehaviour
{
    public float offset = -100f;
    bool up;
    public void MoveUp() => up = true;
    void Update() => offset += ((up ? 0f : -100f) - offset) * 0.25f;
}

public class KillCam : MonoBehaviour
{
    public Transform enemy;
    public bool isDead;
    public GameObject ragdoll;
    public bool ragdollCam;

    /// <summary>While this machine's player is dead, the scene camera shows the killer.</summary>
    void Update()
    {
        if (!isDead) return;
        GetComponent<Camera>().enabled = true;
        if (enemy) transform.rotation = Quaternion.LookRotation(enemy.position - transform.position, Vector3.up);
    }
}

public class PlayerHealth : NetworkBehaviour
{
    public bool fellVoid;
    public Transform killer;
    public uint spawnGeneration;
    float health = 100f;
    bool isKilled;

    public float sync___get_value_health() => health;
    public bool sync___get_value_isKilled() => isKilled;

    int PlayerId => GetComponent<PlayerValues>().sync___get_value_playerClient().PlayerId;

    public void SetKiller(Transform tempKiller) => killer = tempKiller;

    public void RemoveHealth(float damage)
    {
        if (isKilled) return;
        health = Math.Max(0f, health - damage);
        if (health <= 0f) Die();
    }

    /// <summary>Caught in an explosion: killed at once.</summary>
    public void ExplodeServer()
    {
        if (isKilled) return;
        health = 0f;
        Die();
    }

    void Die()
    {
        isKilled = true;
        GetComponent<FirstPersonController>().sync___set_value_canMove(false, true);
        if (IsOwner)
        {
            GetComponent<FirstPersonController>().playerCamera.enabled = false;
            KillCam kc = GameObject.Find("Main Camera")?.GetComponent<KillCam>();
            if (kc != null)
            {
                kc.isDead = true;
                kc.ragdollCam = true;
                kc.enemy = killer;
                kc.ragdoll = gameObject;
            }
        }
        GameManager.Instance.RecordPlayerDeath(PlayerId, spawnGeneration);
    }

    public void TaserEnemy(PlayerHealth enemyHealth, float stunTime) => enemyHealth.UnfreezePlayer(stunTime);

    /// <summary>Freezes the player now and lets them move again after the given time.</summary>
    public void UnfreezePlayer(float time)
    {
        GetComponent<FirstPersonController>().sync___set_value_canMove(false, true);
        StartCoroutine(UnfreezeAfter(time));
    }

    IEnumerator UnfreezeAfter(float time)
    {
        yield return new WaitForSeconds(time);
        UnfreezePlayerServer();
    }

    public void UnfreezePlayerServer()
    {
        if (!isKilled) GetComponent<FirstPersonController>().sync___set_value_canMove(true, true);
    }
}

public class Weapon : MonoBehaviour
{
    public bool needsAmmo = true;
    public int currentAmmo;

    public void sync___set_value_currentAmmo(int value, bool asServer) => currentAmmo = value;

    /// <summary>A shot at a player: spends a round where one is needed, then hurts the target.</summary>
    public bool Shoot(PlayerHealth target, float damage)
    {
        if (needsAmmo)
        {
            if (currentAmmo <= 0) return false;
            currentAmmo--;
        }
        target.SetKiller(transform.root);
        target.RemoveHealth(damage);
        return true;
    }
}

public class Taser : MonoBehaviour
{
    public float stunTime = 2.5f;

    public void TaserEnemy(PlayerHealth enemyHealth) =>
        GetComponentInParent<PlayerHealth>().TaserEnemy(enemyHealth, stunTime);
}

/// <summary>A placed trap; its root object is the character of the player who placed it.</summary>
public abstract class Trap : MonoBehaviour
{
    GameObject _rootObject;
    public GameObject sync___get_value__rootObject() => _rootObject;
    public void sync___set_value__rootObject(GameObject value, bool asServer) => _rootObject = value;
}

public class ProximityMine : Trap { }
public class Claymore : Trap { }

public class ItemBehaviour : MonoBehaviour
{
    public Camera cam;
    public bool dispenserStart;
    public Transform gripLeft;
    public Transform gripRight;
    public Weapon weaponScript;
    AudioSource audio;
    Vector3 initialLocalPosition;
    MeshRenderer[] hoveredObjectRenderer;
    List<Material> hoveredObjectMat = new List<Material>();
    Collider col;
    Transform aimStrafePivot;
    float maxPivot = 15f;

    void Start()
    {
        weaponScript = GetComponent<Weapon>();
        audio = GetComponent<AudioSource>();
        col = GetComponent<Collider>();
        initialLocalPosition = transform.localPosition;
        cam = GameObject.Find("Main Camera")?.GetComponent<Camera>();
        Rigidbody rb = GetComponent<Rigidbody>();
        rb.isKinematic = false;
        rb.useGravity = true;
    }

    void Update()
    {
        if (!dispenserStart && transform.parent == null) StickOnGround();
    }

    /// <summary>An item lying loose settles onto the floor.</summary>
    void StickOnGround()
    {
        if (Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 100f))
            transform.position = hit.point;
    }
}

public class PlayerPickup : NetworkBehaviour
{
    GameObject objInHand;
    GameObject objInLeftHand;
    bool hasObjectInHand;
    bool hasObjectInLeftHand;
    Transform rightHand;
    Transform leftHand;
    Transform RightIdlePosition;
    RigBuilder RigBuilder;
    public Transform rightIKTarget;
    public Transform leftIKTarget;

    public GameObject sync___get_value_objInHand() => objInHand;
    public void sync___set_value_objInHand(GameObject value, bool asServer) => objInHand = value;
    public GameObject sync___get_value_objInLeftHand() => objInLeftHand;
    public void sync___set_value_objInLeftHand(GameObject value, bool asServer) => objInLeftHand = value;
    public bool sync___get_value_hasObjectInHand() => hasObjectInHand;
    public void sync___set_value_hasObjectInHand(bool value, bool asServer) => hasObjectInHand = value;
    public bool sync___get_value_hasObjectInLeftHand() => hasObjectInLeftHand;
    public void sync___set_value_hasObjectInLeftHand(bool value, bool asServer) => hasObjectInLeftHand = value;

    internal void SetHands(Transform right, Transform left, Transform idle)
    {
        rightHand = right;
        leftHand = left;
        RightIdlePosition = idle;
        RigBuilder = GetComponent<RigBuilder>();
    }

    void Update()
    {
        RightHandFix();
        LeftHandFix();
    }

    /// <summary>Keeps the held item in the right hand.</summary>
    void RightHandFix()
    {
        if (!hasObjectInHand) return;
        objInHand.transform.localPosition = Vector3.zero;
    }

    void LeftHandFix()
    {
        if (!hasObjectInLeftHand) return;
        objInLeftHand.transform.localPosition = Vector3.zero;
    }

    public void SetRightIKTarget(Transform target) => rightIKTarget = target;
    public void SetLeftIKTarget(Transform target) => leftIKTarget = target;

    /// <summary>Points the arms at what the hands hold and rebuilds the rig.</summary>
    void HandsReconstruct()
    {
        SetRightIKTarget(objInHand ? objInHand.GetComponent<ItemBehaviour>().gripRight : RightIdlePosition);
        SetLeftIKTarget(objInLeftHand ? objInLeftHand.GetComponent<ItemBehaviour>().gripLeft : null);
        RigBuilder.Build();
    }

    public void RpcLogic___SetObjectInHandServer_46969756(GameObject obj, Vector3 position, Quaternion rotation, GameObject player, bool rightHand)
    {
        if (rightHand) { objInHand = obj; hasObjectInHand = true; }
        else { objInLeftHand = obj; hasObjectInLeftHand = true; }
        SetObjectInHandObserver(obj, position, rotation, player, rightHand);
    }

    public void SetObjectInHandObserver(GameObject obj, Vector3 position, Quaternion rotation, GameObject player, bool rightHand) =>
        RpcLogic___SetObjectInHandObserver_46969756(obj, position, rotation, player, rightHand);

    /// <summary>On every client: the item goes into the hand and stops being a physics object.</summary>
    public void RpcLogic___SetObjectInHandObserver_46969756(GameObject obj, Vector3 position, Quaternion rotation, GameObject player, bool rightHand)
    {
        obj.transform.SetParent(rightHand ? this.rightHand : leftHand);
        obj.transform.localPosition = Vector3.zero;
        Rigidbody rb = obj.GetComponent<Rigidbody>();
        if (rb != null) rb.isKinematic = true;
        HandsReconstruct();
    }

    public void RightHandDrop()
    {
        if (hasObjectInHand) RpcLogic___DropObjectServer_2396591(objInHand, true);
    }

    public void RpcLogic___DropObjectServer_2396591(GameObject obj, bool rightHand)
    {
        if (rightHand) { objInHand = null; hasObjectInHand = false; }
        else { objInLeftHand = null; hasObjectInLeftHand = false; }
        RpcLogic___DropObjectObserver_2396591(obj, rightHand);
    }

    /// <summary>On every client: the item leaves the hand and lies in the map; a trap is armed for its placer.</summary>
    public void RpcLogic___DropObjectObserver_2396591(GameObject obj, bool rightHand)
    {
        obj.transform.SetParent(null);
        obj.transform.position = transform.position + transform.rotation * new Vector3(0, 0.5f, 1.5f);
        Rigidbody rb = obj.GetComponent<Rigidbody>();
        if (rb != null) { rb.isKinematic = false; rb.useGravity = true; }
        obj.GetComponent<Trap>()?.sync___set_value__rootObject(transform.root.gameObject, true);
        HandsReconstruct();
    }

    public void RightHandPickup()
    {
        GameObject item = NearestLooseItem();
        if (!hasObjectInHand && item != null) RpcLogic___SetObjectInHandServer_46969756(item, item.transform.position, item.transform.rotation, gameObject, true);
    }

    public void LeftHandPickup()
    {
        GameObject item = NearestLooseItem();
        if (!hasObjectInLeftHand && item != null) RpcLogic___SetObjectInHandServer_46969756(item, item.transform.position, item.transform.rotation, gameObject, false);
    }

    GameObject NearestLooseItem() => Object.FindObjectsOfType<ItemBehaviour>()
        .Where(i => i.transform.parent == null && i.GetComponent<Trap>() == null)
        .OrderBy(i => Vector3.Distance(i.transform.position, transform.position)).FirstOrDefault()?.gameObject;

    /// <summary>The items of the two hands change places.</summary>
    public void SwitchWeapons()
    {
        GameObject right = objInHand, left = objInLeftHand;
        if (right == null && left == null) return;
        objInHand = left; hasObjectInHand = left != null;
        objInLeftHand = right; hasObjectInLeftHand = right != null;
        if (left != null) RpcLogic___SetObjectInHandObserver_46969756(left, left.transform.position, left.transform.rotation, gameObject, true);
        if (right != null) RpcLogic___SetObjectInHandObserver_46969756(right, right.transform.position, right.transform.rotation, gameObject, false);
    }
}

public class Spawner : MonoBehaviour
{
    public GameObject[] weapons = new GameObject[0];
    public float interval = 10f;
    float nextSpawn;
    GameObject spawned;

    /// <summary>Now and then puts a weapon in the map, once the last one has been taken.</summary>
    void Update()
    {
        if (Time.time < nextSpawn || weapons.Length == 0) return;
        nextSpawn = Time.time + interval;
        if (spawned != null && spawned.transform.parent == null) return;
        spawned = Object.Instantiate(weapons[UnityEngine.Random.Rng.Next(weapons.Length)], transform.position, Quaternion.identity);
        InstanceFinder.ServerManager.Spawn(spawned);
    }
}

/// <summary>Builds the map a match needs, and lets players join it.</summary>
public static class Map
{
    /// <summary>The game's weapons and the rounds each holds when spawned; 0 is a melee weapon.</summary>
    public static readonly (string name, int rounds)[] Weapons =
    {
        ("Pistol", 12), ("Revolver", 6), ("MachinePistol", 20), ("Taser", 1),
        ("SMG", 30), ("CompactSMG", 25), ("Shotgun", 6), ("DoubleBarrel", 2),
        ("AssaultRifle", 30), ("BurstRifle", 24), ("BattleRifle", 20), ("SniperRifle", 5), ("HuntingRifle", 4),
        ("LMG", 100), ("Minigun", 200), ("RocketLauncher", 1), ("GrenadeLauncher", 6),
        ("Grenade", 1), ("Flashbang", 1), ("ProximityMine", 1), ("Claymore", 1), ("Knife", 0),
    };

    /// <summary>Clears the world, then builds the managers, cameras, spawn points, triggers and weapon prefabs.</summary>
    public static void Build()
    {
        Runtime.Clear();
        ClientInstance.playerInstances.Clear();
        ClientInstance.Instance = null;
        PauseManager.BetweenRounds = false;

        var managers = new GameObject("Managers");
        managers.AddComponent<NetworkManager>();
        managers.AddComponent<GameManager>();
        managers.AddComponent<PauseManager>();
        managers.AddComponent<RoundManager>();
        managers.AddComponent<ScoreManager>();
        managers.AddComponent<MatchLogs>();
        managers.AddComponent<SceneMotor>();
        managers.AddComponent<CosmeticsManager>();
        managers.AddComponent<Settings>();
        managers.AddComponent<Crosshair>();

        var mainCamera = new GameObject("Main Camera");
        mainCamera.transform.position = new Vector3(0, 20, 0);
        mainCamera.AddComponent<Camera>();
        mainCamera.AddComponent<AudioListener>();
        mainCamera.AddComponent<KillCam>();

        var spawnRoot = new GameObject("Spawnpoints") { tag = "Spawnpoints" };
        foreach (var (x, z) in new[] { (20f, 20f), (-20f, 20f), (20f, -20f), (-20f, -20f) })
        {
            var point = new GameObject("SpawnPoint");
            point.transform.SetParent(spawnRoot.transform);
            point.transform.position = new Vector3(x, 0, z);
            point.transform.rotation = Quaternion.LookRotation(new Vector3(-x, 0, -z), Vector3.up);
            point.AddComponent<SpawnPoint>();
        }

        var target = new GameObject("TeleportTarget");
        target.transform.position = new Vector3(0, 0, 40);
        var teleporter = new GameObject("Teleporter") { tag = "Teleport" };
        teleporter.transform.position = new Vector3(0, 0, 10);
        teleporter.AddComponent<Collider>().isTrigger = true;
        teleporter.AddComponent<Teleporter>().teleportPoint = target.transform;
        var killZone = new GameObject("KillZone") { tag = "Killz" };
        killZone.transform.position = new Vector3(0, -30, 0);
        killZone.AddComponent<Collider>().isTrigger = true;

        var spawner = new GameObject("Spawner");
        spawner.transform.position = new Vector3(0, 0, -10);
        spawner.AddComponent<Spawner>().weapons = Weapons.Select(w => BuildPrefab(w.name, w.rounds)).ToArray();
    }

    static GameObject BuildPrefab(string name, int rounds)
    {
        var prefab = new GameObject(name, false);
        GameObject Part(string part)
        {
            var g = new GameObject(part);
            g.transform.SetParent(prefab.transform);
            return g;
        }
        Part("Mesh").AddComponent<MeshRenderer>();
        Part("GripRight").AddComponent<Grip>();
        Part("GripLeft").AddComponent<Grip>();
        Part("AimStrafePivot").AddComponent<AimStrafePivot>();
        var weapon = prefab.AddComponent<Weapon>();
        weapon.needsAmmo = rounds > 0;
        weapon.currentAmmo = rounds;
        prefab.AddComponent<ItemBehaviour>();
        prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<Collider>();
        prefab.AddComponent<NetworkObject>();
        if (name == "ProximityMine") prefab.AddComponent<ProximityMine>();
        if (name == "Claymore") prefab.AddComponent<Claymore>();
        if (name == "Taser") prefab.AddComponent<Taser>();
        return prefab;
    }

    /// <summary>A player connects and is spawned; the first is this machine's own player.</summary>
    public static ClientInstance Join(string name)
    {
        NetworkManager nm = InstanceFinder.NetworkManager;
        NetworkConnection conn = ClientInstance.Instance == null ? nm.LocalConnection : nm.AddClient();
        var go = new GameObject("ClientInstance " + name);
        go.AddComponent<NetworkObject>();
        var ci = go.AddComponent<ClientInstance>();
        ci.PlayerId = ClientInstance.playerInstances.Count == 0 ? 0 : ClientInstance.playerInstances.Keys.Max() + 1;
        ci.PlayerNameTag = name;
        var pm = go.AddComponent<PlayerManager>();
        InstanceFinder.ServerManager.Spawn(go, conn);
        pm.SpawnPlayer(CosmeticsManager.Instance.currentsuitIndex, CosmeticsManager.Instance.currentcigIndex);
        return ci;
    }
}
