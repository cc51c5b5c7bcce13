// Stand-in for the game's vanilla content: the prefabs, items and recipes, built in code (shared helpers).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class VanillaContent
{
    private static ObjectDB s_db;
    private static ZNetScene s_scene;
    private static Transform s_root;
    private static Mesh s_cube;
    private static PieceTable s_hammer, s_cultivator;
    private static readonly Dictionary<string, GameObject> s_made = new Dictionary<string, GameObject>();
    private static readonly Dictionary<string, Material> s_mats = new Dictionary<string, Material>();

    // Builds every vanilla prefab under one inactive root, so the prefabs never wake; only their copies do.
    public static void Build(ObjectDB db, ZNetScene scene)
    {
        s_db = db;
        s_scene = scene;
        s_made.Clear();
        var root = new GameObject("_VanillaPrefabs");
        root.SetActive(false);
        Object.DontDestroyOnLoad(root);
        s_root = root.transform;
        BuildEffects();
        BuildItems();
        BuildStations();
        BuildCart();
        BuildCultivation();
        BuildWild();
        BuildMaterialSources();
        BuildRecipes();
    }

    // A prefab directly under the root; networked ones get a ZNetView and go into the scene's prefab list.
    private static GameObject Prefab(string name, string layer, bool networked = true)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_root, false);
        if (layer != null) go.layer = LayerMask.NameToLayer(layer);
        if (networked) go.AddComponent<ZNetView>();
        s_scene.m_prefabs.Add(go);
        s_made[name] = go;
        return go;
    }

    private static GameObject Node(GameObject parent, string name, Vector3 pos)
    {
        var go = new GameObject(name) { layer = parent.layer };
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = pos;
        return go;
    }

    // A box-shaped model part: a unit cube scaled to the size.
    private static GameObject Part(GameObject parent, string name, Vector3 pos, Vector3 size, params Material[] mats)
    {
        var go = Node(parent, name, pos);
        go.transform.localScale = size;
        go.AddComponent<MeshFilter>().sharedMesh = Cube;
        go.AddComponent<MeshRenderer>().sharedMaterials = mats;
        return go;
    }

    private static BoxCollider Box(GameObject go, Vector3 center, Vector3 size, bool trigger = false)
    {
        var c = go.AddComponent<BoxCollider>();
        c.center = center;
        c.size = size;
        c.isTrigger = trigger;
        return c;
    }

    private static Material Mat(string name, float r, float g, float b)
    {
        if (!s_mats.TryGetValue(name, out var m))
            s_mats[name] = m = new Material(Shader.Find("Standard")) { name = name, color = new Color(r, g, b) };
        return m;
    }

    private static Mesh Cube
    {
        get
        {
            if (s_cube != null) return s_cube;
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f));
            var t = new List<int> { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            s_cube = new Mesh { name = "cube" };
            s_cube.SetVertices(v);
            s_cube.SetTriangles(t, 0, true);
            return s_cube;
        }
    }

    private static ItemDrop ItemOf(string name) => s_made.TryGetValue(name, out var go) ? go.GetComponent<ItemDrop>() : null;

    private static Piece.Requirement[] Cost(params (string Item, int Amount)[] cost)
        => cost.Select(c => new Piece.Requirement { m_resItem = ItemOf(c.Item), m_amount = c.Amount, m_amountPerLevel = 0, m_recover = true }).ToArray();

    private static EffectList Fx(params string[] names)
        => new EffectList { m_effectPrefabs = names.Select(n => new EffectList.EffectData { m_prefab = s_made[n], m_enabled = true, m_variant = -1 }).ToArray() };

    private static Piece NewPiece(GameObject go, string token, string station, params (string, int)[] cost)
    {
        var p = go.AddComponent<Piece>();
        p.m_name = token;
        p.m_resources = Cost(cost);
        p.m_craftingStation = station != null ? s_made[station].GetComponent<CraftingStation>() : null;
        p.m_placeEffect = new EffectList();
        return p;
    }

    private static void Recipe(string item, int amount, string station, int level, params (string, int)[] cost)
    {
        var r = ScriptableObject.CreateInstance<Recipe>();
        r.name = "Recipe_" + item;
        r.m_item = ItemOf(item);
        r.m_amount = amount;
        r.m_craftingStation = station != null ? s_made[station].GetComponent<CraftingStation>() : null;
        r.m_minStationLevel = level;
        r.m_enabled = true;
        r.m_resources = Cost(cost);
        s_db.m_recipes.Add(r);
    }

    private static void BuildRecipes()
    {
        Recipe("Hammer", 1, null, 1, ("Wood", 3), ("Stone", 2));
        Recipe("Cultivator", 1, "forge", 1, ("Copper", 5), ("Wood", 5));
        Recipe("IronNails", 10, "forge", 2, ("Iron", 1));
        // The belt can be crafted here at a workbench, unlike the game, where Megingjord is bought
        // from the trader and has no crafting recipe.
        Recipe("BeltStrength", 1, "piece_workbench", 3, ("DeerHide", 4), ("Iron", 2));
        Recipe("YggdrasilPorridge", 1, "piece_cauldron", 4, ("YggdrasilWood", 1), ("MushroomCommon", 2), ("Blueberries", 4));
        Recipe("StaffGreenRoots", 1, "piece_magetable", 2, ("YggdrasilWood", 10), ("GemstoneGreen", 1), ("Resin", 10));
    }
}
