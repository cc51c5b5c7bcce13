// Stand-in for the game's vanilla content: effects, stations, the cart, crops, wild pickables and build pieces.
using System.Collections.Generic;
using UnityEngine;

public static partial class VanillaContent
{
    private const Heightmap.Biome Temperate = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;

    private static void BuildEffects()
    {
        foreach (var n in new[] { "fx_greenroots_projectile_hit", "sfx_staff_elder_grow", "sfx_staff_elder_cast", "vfx_Place_replant",
                     "vfx_Place_cultivate", "sfx_cultivate", "sfx_pickable_pick", "vfx_Place_workbench" })
            Prefab(n, null, false).AddComponent<TimedDestruction>();
        Prefab("staff_greenroots_projectile", null);
    }

    private static void BuildStations()
    {
        Station("piece_workbench", "$piece_workbench", null, 20f, 0.55f, 0.4f, 0.26f, ("Wood", 10));
        Station("forge", "$piece_forge", "piece_workbench", 20f, 0.4f, 0.35f, 0.3f, ("Stone", 4), ("Copper", 6), ("Wood", 10));
        Station("blackforge", "$piece_blackforge", "piece_workbench", 20f, 0.2f, 0.2f, 0.22f, ("Stone", 10), ("BlackMetal", 10));
        Station("piece_artisanstation", "$piece_artisanstation", "piece_workbench", 20f, 0.6f, 0.5f, 0.35f, ("Wood", 10), ("Iron", 4));
        Station("piece_stonecutter", "$piece_stonecutter", "piece_workbench", 20f, 0.5f, 0.5f, 0.5f, ("Wood", 10), ("Iron", 2), ("Stone", 4));
        Station("piece_cauldron", "$piece_cauldron", "piece_workbench", 10f, 0.25f, 0.25f, 0.25f, ("Iron", 10));
        Station("piece_magetable", "$piece_magetable", "piece_workbench", 20f, 0.35f, 0.4f, 0.55f, ("YggdrasilWood", 15), ("BlackMetal", 5));
    }

    private static void Station(string name, string token, string station, float range, float r, float g, float b, params (string, int)[] cost)
    {
        var go = Prefab(name, "piece");
        NewPiece(go, token, station, cost).m_placeEffect = Fx("vfx_Place_workbench");
        Box(go, new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 1f));
        Part(go, "model", new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 1f), Mat(name, r, g, b));
        var cs = go.AddComponent<CraftingStation>();
        cs.m_name = token;
        cs.m_rangeBuild = range;
        s_hammer.m_pieces.Add(go);
    }

    // The cart: a box on two wheels with a chest, drawn by the player at its attach point.
    private static void BuildCart()
    {
        var go = Prefab("Cart", "vehicle");
        NewPiece(go, "$piece_cart", "piece_workbench", ("Wood", 20), ("BronzeNails", 10)).m_placeEffect = Fx("vfx_Place_workbench");
        var body = go.AddComponent<Rigidbody>();
        body.mass = 20f;
        go.AddComponent<LODGroup>();
        Box(go, new Vector3(0f, 0.75f, 0f), new Vector3(1.5f, 0.3f, 2.6f));
        Box(go, new Vector3(0f, 0.6f, 1.5f), new Vector3(0.6f, 0.1f, 0.8f));

        Material wood = Mat("cart_wood", 0.5f, 0.36f, 0.22f), rope = Mat("cart_rope", 0.62f, 0.52f, 0.36f);
        var visual = Node(go, "Visual", Vector3.zero);
        Part(visual, "bed", new Vector3(0f, 0.75f, 0f), new Vector3(1.5f, 0.1f, 2.6f), wood);
        Part(visual, "shafts", new Vector3(0f, 0.65f, 1.6f), new Vector3(0.9f, 0.08f, 0.9f), wood, rope);
        var worn = Node(go, "Worn", Vector3.zero);
        var broken = Node(go, "Broken", Vector3.zero);
        worn.SetActive(false);
        broken.SetActive(false);

        var vagon = go.AddComponent<Vagon>();
        vagon.m_name = "$piece_cart";
        vagon.m_attachPoint = Node(go, "AttachPoint", new Vector3(0f, 0.6f, 1.9f)).transform;
        vagon.m_attachOffset = new Vector3(0f, 0.8f, 0f);
        vagon.m_detachDistance = 2f;
        vagon.m_breakForce = 10000f;
        vagon.m_spring = 5000f;
        vagon.m_springDamping = 1000f;
        vagon.m_baseMass = 20f;
        vagon.m_itemWeightMassFactor = 1f;
        vagon.m_playerExtraPullMass = 0f;
        vagon.m_lineAttachPoints0 = Node(go, "LineAttach0", new Vector3(-0.45f, 0.7f, 1.3f)).transform;
        vagon.m_lineAttachPoints1 = Node(go, "LineAttach1", new Vector3(0.45f, 0.7f, 1.3f)).transform;

        var wheels = new List<Rigidbody>();
        var loops = new List<ZSFX>();
        foreach (var (wheelName, x) in new[] { ("Wheel_L", -0.9f), ("Wheel_R", 0.9f) })
        {
            var w = Node(go, wheelName, new Vector3(x, 0.5f, 0f));
            wheels.Add(w.AddComponent<Rigidbody>());
            w.AddComponent<SphereCollider>().radius = 0.5f;
            loops.Add(w.AddComponent<ZSFX>());
            Part(w, "wheel", Vector3.zero, new Vector3(0.1f, 1f, 1f), wood);
        }
        vagon.m_wheels = wheels.ToArray();
        vagon.m_wheelLoops = loops.ToArray();

        var box = Node(go, "Container", new Vector3(0f, 1.1f, -0.2f));
        var container = box.AddComponent<Container>();
        container.m_name = "$piece_chest";
        container.m_width = 6;
        container.m_height = 3;
        Box(box, Vector3.zero, new Vector3(1.3f, 0.6f, 1.8f), true);
        Part(box, "chest", Vector3.zero, new Vector3(1.3f, 0.6f, 1.8f), wood);
        vagon.m_container = container;
        vagon.m_loadVis = new List<Vagon.LoadData>();
        for (int i = 1; i <= 3; i++)
        {
            var load = Part(box, "load" + i, new Vector3(0f, 0.1f * i, 0f), new Vector3(1.1f, 0.1f, 1.6f), wood);
            load.SetActive(false);
            vagon.m_loadVis.Add(new Vagon.LoadData { m_gameobject = load, m_minPercentage = 0.3f * i });
        }

        var wnt = go.AddComponent<WearNTear>();
        wnt.m_health = 1000f;
        wnt.m_materialType = WearNTear.MaterialType.Wood;
        wnt.m_new = visual;
        wnt.m_worn = worn;
        wnt.m_broken = broken;
        s_hammer.m_pieces.Add(go);
    }

    // The cultivator's table: the hoe's cultivate operation and the six crops.
    private static void BuildCultivation()
    {
        var cultivate = Prefab("cultivate", "piece", false);
        NewPiece(cultivate, "$piece_cultivate", null).m_placeEffect = Fx("vfx_Place_cultivate", "sfx_cultivate");
        // The operation sits on the piece's root: placed, it paints the ground and the whole object goes.
        var op = cultivate.AddComponent<TerrainOp>();
        op.m_settings = new TerrainOp.Settings
        {
            m_level = false, m_levelRadius = 2f, m_raise = false, m_raiseRadius = 2f, m_raiseDelta = 0f,
            m_smooth = true, m_smoothRadius = 3f,
            m_paintCleared = true, m_paintType = TerrainModifier.PaintType.Cultivate, m_paintRadius = 2f,
            m_paintHeightCheck = false, m_paintExp = 2f, m_paintStrength = 1f
        };
        s_cultivator.m_pieces.Add(cultivate);

        // Barley and flax are sown from their own item, have no seed-crop variant, and grow on the plains alone.
        foreach (var (crop, seed, yield) in new[] { ("carrot", "CarrotSeeds", "Carrot"), ("turnip", "TurnipSeeds", "Turnip"), ("onion", "OnionSeeds", "Onion"),
            ("barley", "Barley", "Barley"), ("flax", "Flax", "Flax") })
        {
            string pick = char.ToUpperInvariant(crop[0]) + crop.Substring(1);
            var grown = Pickable("Pickable_" + pick, yield, 1, 0f, true, "", "piece_nonsolid", 0.2f, 0.4f, 0.9f, 0.6f);
            Sapling("sapling_" + crop, "$item_" + crop, seed, grown, seed == yield ? Heightmap.Biome.Plains : Temperate);
            if (seed == yield) continue;
            var grownSeed = Pickable("Pickable_Seed" + pick, seed, 3, 0f, true, ItemOf(seed).m_itemData.m_shared.m_name, "piece_nonsolid", 0.2f, 0.4f, 0.6f, 0.5f);
            Sapling("sapling_seed" + crop, ItemOf(seed).m_itemData.m_shared.m_name, yield, grownSeed, Temperate);
        }
    }

    private static void Sapling(string name, string token, string seed, GameObject grown, Heightmap.Biome biome)
    {
        var go = Prefab(name, "piece_nonsolid");
        var piece = NewPiece(go, token, null, (seed, 1));
        piece.m_cultivatedGroundOnly = true;
        piece.m_placeEffect = Fx("vfx_Place_replant");
        var plant = go.AddComponent<Plant>();
        plant.m_name = token;
        plant.m_needCultivatedGround = true;
        plant.m_growRadius = 0.5f;
        plant.m_growRadiusVines = 0f;
        plant.m_growTime = 3000f;
        plant.m_growTimeMax = 5000f;
        plant.m_minScale = 0.9f;
        plant.m_maxScale = 1.1f;
        plant.m_biome = biome;
        plant.m_tolerateCold = false;
        plant.m_tolerateHeat = false;
        plant.m_attachDistance = 0f;
        plant.m_grownPrefabs = new[] { grown };
        var col = go.AddComponent<CapsuleCollider>();
        col.center = new Vector3(0f, 0.25f, 0f);
        col.radius = 0.1f;
        col.height = 0.5f;
        col.direction = 1;
        Part(go, "sprout", new Vector3(0f, 0.15f, 0f), new Vector3(0.1f, 0.3f, 0.1f), Mat("sapling", 0.3f, 0.6f, 0.2f));
        s_cultivator.m_pieces.Add(go);
    }

    // A pickable plant or find: what it gives, how many, when it grows again (0: never, it goes), whether a scythe cuts it.
    private static GameObject Pickable(string name, string item, int amount, float respawnMinutes, bool harvestable, string overrideName,
        string layer, float width, float height, float r, float g)
    {
        var go = Prefab(name, layer);
        var p = go.AddComponent<Pickable>();
        p.m_itemPrefab = s_made[item];
        p.m_amount = amount;
        p.m_respawnTimeMinutes = respawnMinutes;
        p.m_harvestable = harvestable;
        p.m_overrideName = overrideName;
        p.m_pickEffector = Fx("sfx_pickable_pick");
        p.m_extraDrops = new DropTable { m_drops = new List<DropTable.DropData>(), m_dropMin = 0, m_dropMax = 0, m_dropChance = 0f };
        Box(go, new Vector3(0f, height * 0.5f, 0f), new Vector3(width, height, width));
        Part(go, "model", new Vector3(0f, height * 0.5f, 0f), new Vector3(width, height, width), Mat(name.ToLowerInvariant(), r, g, 0.2f));
        return go;
    }

    private static void BuildWild()
    {
        Pickable("Pickable_Mushroom", "MushroomCommon", 1, 240f, true, "", "item", 0.15f, 0.15f, 0.8f, 0.2f);
        Pickable("Pickable_Dandelion", "Dandelion", 1, 240f, true, "", "item", 0.15f, 0.2f, 0.95f, 0.85f);
        Pickable("Pickable_Stone", "Stone", 1, 0f, false, "", "item", 0.3f, 0.2f, 0.5f, 0.5f);
        Pickable("Pickable_Flint", "Flint", 1, 0f, false, "", "item", 0.2f, 0.1f, 0.35f, 0.35f);
        Pickable("Pickable_RoyalJelly", "RoyalJelly", 2, 300f, false, "", "item", 0.3f, 0.2f, 0.9f, 0.85f);
        Pickable("RaspberryBush", "Raspberry", 1, 300f, false, "", "Default_small", 0.8f, 1f, 0.3f, 0.5f);
        Pickable("BlueberryBush", "Blueberries", 1, 300f, false, "", "Default_small", 0.8f, 0.8f, 0.25f, 0.45f);
        Pickable("CloudberryBush", "Cloudberry", 1, 300f, false, "", "Default_small", 0.6f, 0.4f, 0.4f, 0.5f);
    }

    // Build pieces the mod takes its materials from, and the ward.
    private static void BuildMaterialSources()
    {
        Source("wood_beam", "$piece_woodbeam", ("Wood", 2), new Vector3(0.2f, 0.2f, 2f), Mat("woodwall", 0.55f, 0.4f, 0.26f));
        Source("darkwood_beam", "$piece_darkwoodbeam", ("FineWood", 2), new Vector3(0.2f, 0.2f, 2f), Mat("DarkWood_mat", 0.3f, 0.22f, 0.16f));
        Source("iron_grate", "$piece_irongrate", ("Iron", 2), new Vector3(1f, 2f, 0.1f), Mat("metalwall", 0.32f, 0.32f, 0.33f));
        Source("piece_dvergr_metal_wall_2x2", "$piece_dvergr_metal_wall", ("BlackMetal", 4), new Vector3(2f, 2f, 0.2f),
            Mat("dvergr_metal_snow", 0.8f, 0.82f, 0.85f), Mat("dvergr_metal", 0.25f, 0.27f, 0.3f));

        var ward = Prefab("guard_stone", "piece");
        NewPiece(ward, "$piece_guardstone", "piece_workbench", ("FineWood", 5), ("Resin", 5));
        ward.AddComponent<PrivateArea>().m_radius = 32f;
        Box(ward, new Vector3(0f, 0.75f, 0f), new Vector3(0.5f, 1.5f, 0.5f));
        Part(ward, "model", new Vector3(0f, 0.75f, 0f), new Vector3(0.5f, 1.5f, 0.5f), Mat("guardstone", 0.45f, 0.45f, 0.5f));
        s_hammer.m_pieces.Add(ward);
    }

    private static void Source(string name, string token, (string, int) cost, Vector3 size, params Material[] mats)
    {
        var go = Prefab(name, "piece");
        NewPiece(go, token, "piece_workbench", cost);
        Box(go, new Vector3(0f, size.y * 0.5f, 0f), size);
        Part(go, "model", new Vector3(0f, size.y * 0.5f, 0f), size, mats);
        var wnt = go.AddComponent<WearNTear>();
        wnt.m_health = 400f;
        wnt.m_materialType = name.StartsWith("wood") || name.StartsWith("darkwood") ? WearNTear.MaterialType.Wood : WearNTear.MaterialType.Iron;
        s_hammer.m_pieces.Add(go);
    }
}

// Removes an effect object a while after it was spawned.
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 2f;
    private float _until = -1f;

    /// <summary>
    /// This stub always starts the countdown by itself, on the first frame. The game's
    /// TimedDestruction starts only when it is triggered, unless it is set to trigger on awake.
    /// </summary>
    private void Update()
    {
        if (_until < 0f) _until = Time.time + m_timeout;
        else if (Time.time >= _until) Destroy(gameObject);
    }
}
