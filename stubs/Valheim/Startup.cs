// Stand-in for the game's start: title screen, item database, profiles, worlds, the main scene and its singletons.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public World m_world;
    public bool m_startingWorld;
    private ServerJoinData m_joinServer;

    // Stand-in only: what the game's title scene does when it loads.
    public static FejdStartup ShowTitleScreen() => new GameObject("FejdStartup").AddComponent<FejdStartup>();

    private void Awake()
    {
        instance = this;
        SetupObjectDB();
    }

    // ObjectDB and the scene's prefab list, made once and kept into the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupObjectDB()
    {
        if (ObjectDB.instance != null) return;
        new GameObject("_ObjectDB").AddComponent<ObjectDB>();
        new GameObject("_NetScene").AddComponent<ZNetScene>();
        VanillaContent.Build(ObjectDB.instance, ZNetScene.instance);
        ObjectDB.instance.UpdateRegisters();
    }

    public void SetServerToJoin(ServerJoinData joinData) => m_joinServer = joinData;

    // The server is played inside this process and nothing is contacted: its world is named after the address, and
    // this game enters it as that server's client. With no server set to join it refuses.
    public void JoinServer()
    {
        string host = m_joinServer?.m_dedicated?.m_host;
        if (string.IsNullOrEmpty(host))
        {
            Debug.LogWarning("Cannot join: there is no server set to join.");
            return;
        }
        m_world = new World(host, host);
        m_startingWorld = true;
        ZNet.SetServer(false, false, false, host, "", m_world);
        ZNet.SetServerHost(host);
        TransitionToMainScene();
    }

    // The main scene: its singletons, and Game, which spawns the player once the start zone is loaded.
    public void TransitionToMainScene()
    {
        if (m_world == null || !m_startingWorld)
        {
            Debug.LogError("TransitionToMainScene: no world to start.");
            return;
        }
        WorldGenerator.Initialize();
        Make<ZNet>("_ZNet");
        Make<ZoneSystem>("_ZoneSystem");
        Make<EnvMan>("_EnvMan");
        Make<Hud>("_Hud");
        Make<MessageHud>("_MessageHud");
        Make<CameraEffects>("_CameraEffects");
        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        cam.AddComponent<Camera>();
        cam.AddComponent<GameCamera>();
        Make<Game>("_Game").m_world = m_world;
    }

    private static T Make<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public World m_world;
    private static PlayerProfile s_profile;

    public static void SetProfile(string filename, FileHelpers.FileSource fileSource)
    {
        s_profile = new PlayerProfile(filename, fileSource);
        s_profile.Load();
    }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (s_profile == null) s_profile = new PlayerProfile("player", FileHelpers.FileSource.Local);
        Debug.Log($"Game: world {m_world?.m_name}, player {s_profile.GetName()}");
        StartCoroutine(SpawnWhenLoaded());
    }

    // The player spawns at the world's start point (0, 0) once its zone is loaded.
    private IEnumerator SpawnWhenLoaded()
    {
        while (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(Vector3.zero)) yield return null;
        Vector3 at = Vector3.zero;
        at.y = ZoneSystem.instance.GetGroundHeight(at);
        SpawnPlayer(at);
    }

    // The player is built in code: a capsule on the "character" layer with a body, a network view, and a
    // Visual child holding the Hips bone that equipment hangs from.
    private static void SpawnPlayer(Vector3 at)
    {
        var go = new GameObject("Player");
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("character");
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f);
        capsule.radius = 0.4f;
        capsule.height = 1.8f;
        go.AddComponent<Rigidbody>().mass = 80f;
        go.AddComponent<ZNetView>();
        Player player = go.AddComponent<Player>();
        go.AddComponent<PlayerController>();
        go.AddComponent<VisEquipment>();
        var visual = new GameObject("Visual") { layer = go.layer };
        visual.transform.SetParent(go.transform, false);
        var hips = new GameObject("Hips") { layer = go.layer };
        hips.transform.SetParent(visual.transform, false);
        hips.transform.localPosition = new Vector3(0f, 1f, 0f);
        go.transform.position = at;
        go.SetActive(true);
        player.SetPlayerID(s_profile.GetPlayerID(), s_profile.GetName());
        Player.m_localPlayer = player;
        Debug.Log($"Game: {s_profile.GetName()} spawned at {at}");
    }
}

// A character file: its name under the save folder's characters/.
public class PlayerProfile
{
    public bool m_firstSpawn = true;
    private readonly string m_filename;
    private string m_playerName = "Stranger";

    public PlayerProfile(string filename, FileHelpers.FileSource fileSource) { m_filename = filename; }

    private string FilePath => Path.Combine(Utils.GetSaveDataPath(), "characters", m_filename + ".fch");

    public void SetName(string name) => m_playerName = name;
    public string GetName() => m_playerName;

    // Fixed for a character: from its file name.
    public long GetPlayerID() => 1L + (uint)m_filename.GetStableHashCode();

    public bool Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        File.WriteAllLines(FilePath, new[] { m_playerName, m_firstSpawn.ToString() });
        return true;
    }

    public bool Load()
    {
        if (!File.Exists(FilePath)) return false;
        string[] lines = File.ReadAllLines(FilePath);
        if (lines.Length > 0) m_playerName = lines[0];
        if (lines.Length > 1) bool.TryParse(lines[1], out m_firstSpawn);
        return true;
    }
}

public class World
{
    public string m_name;
    public string m_seedName;
    public FileHelpers.FileSource m_fileSource;

    public World(string name, string seed)
    {
        m_name = name;
        m_seedName = seed;
    }

    public bool SaveWorldFWLData(DateTime now)
    {
        string dir = Path.Combine(Utils.GetSaveDataPath(), "worlds_local");
        Directory.CreateDirectory(dir);
        File.WriteAllLines(Path.Combine(dir, m_name + ".fwl"), new[] { m_name, m_seedName, now.ToString("o") });
        return true;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public Dictionary<int, TerrainOp> m_terrainOpsByHash = new Dictionary<int, TerrainOp>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject go in m_items)
            if (go != null && go.name == name) return go;
        return null;
    }

    // The terrain operations of the pieces in the build tables of the tools it knows, by piece name.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        m_terrainOpsByHash.Clear();
        foreach (GameObject item in m_items)
        {
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            PieceTable table = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
            if (table == null) continue;
            foreach (GameObject piece in table.m_pieces)
            {
                TerrainOp op = piece != null ? piece.GetComponentInChildren<TerrainOp>(true) : null;
                if (op != null) m_terrainOpsByHash[piece.name.GetStableHashCode()] = op;
            }
        }
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_debugEnv = "";

    private void Awake() => instance = this;
}

// Keeps the main camera behind the local player while enabled.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;

    private void Awake() => instance = this;

    private void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        Vector3 target = p.transform.position + Vector3.up * 1.5f;
        transform.position = target - p.transform.forward * m_distance + Vector3.up * (m_distance * 0.3f);
        transform.rotation = Quaternion.LookRotation(target - transform.position);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_userHidden;

    private void Awake() => instance = this;
}

public class CameraEffects : MonoBehaviour
{
    public static CameraEffects instance;

    private void Awake() => instance = this;
}

// Messages to the player go to the log, localized: "[Message] <text>".
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text) => Debug.Log("[Message] " + Localization.instance.Localize(text));
}
