// Stand-in for the game's growing and gathered things: plants and pickables, and the drop-source types (destructibles,
// rocks, drops), which are types only: no content carries them.
using System;
using System.Collections.Generic;
using UnityEngine;

// A sapling: grows into one of its grown prefabs once its grow time has passed, while it stands healthy.
public class Plant : MonoBehaviour
{
    public enum Status { Healthy, NoSun, NotCultivated, WrongBiome, NoSpace }

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public float m_growRadius = 1f;
    public float m_growRadiusVines;
    public bool m_needCultivatedGround;
    public Heightmap.Biome m_biome;
    public bool m_tolerateCold;
    public bool m_tolerateHeat;
    public float m_attachDistance;
    private ZNetView m_nview;
    private float m_plantTime, m_growDuration, m_nextCheck;
    private static int s_spaceMask, s_roofMask;

    private static int SpaceMask => s_spaceMask != 0 ? s_spaceMask
        : s_spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");

    private static int RoofMask => s_roofMask != 0 ? s_roofMask : s_roofMask = LayerMask.GetMask("Default", "static_solid", "piece");

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_plantTime = Time.time;
        m_growDuration = UnityEngine.Random.Range(m_growTime, Mathf.Max(m_growTime, m_growTimeMax));
    }

    private void Update()
    {
        if (Time.time < m_nextCheck || (m_nview != null && !m_nview.IsValid())) return;
        m_nextCheck = Time.time + 1f;
        if (Time.time - m_plantTime >= m_growDuration && GetStatus() == Status.Healthy) Grow();
    }

    // From where it stands: biome, cultivated soil, open sky above, and no other collider within the grow radius.
    public Status GetStatus()
    {
        Vector3 p = transform.position;
        Heightmap hm = Heightmap.FindHeightmap(p);
        // m_tolerateCold and m_tolerateHeat are never read here, so in this stub no plant fails
        // for cold or heat. The game's Plant checks both flags and can report a plant as too cold
        // or too hot.
        if (hm == null || (hm.GetBiome(p) & m_biome) == 0) return Status.WrongBiome;
        if (m_needCultivatedGround && !hm.IsCultivated(p)) return Status.NotCultivated;
        if (HaveRoof(p)) return Status.NoSun;
        foreach (Collider c in Physics.OverlapSphere(p, m_growRadius, SpaceMask))
            if (!c.isTrigger && !c.transform.IsChildOf(transform)) return Status.NoSpace;
        return Status.Healthy;
    }

    private bool HaveRoof(Vector3 p)
    {
        Vector3 from = p + Vector3.up * 0.05f;
        for (int i = 0; i < 8; i++)
        {
            if (!Physics.Raycast(from, Vector3.up, out RaycastHit hit, 100f, RoofMask)) return false;
            if (!hit.collider.transform.IsChildOf(transform)) return true;
            from = hit.point + Vector3.up * 0.05f;
        }
        return false;
    }

    private void Grow()
    {
        if (m_grownPrefabs.Length == 0) return;
        GameObject prefab = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        if (prefab == null) return;
        GameObject grown = UnityEngine.Object.Instantiate(prefab, transform.position, transform.rotation);
        grown.transform.localScale = Vector3.one * UnityEngine.Random.Range(m_minScale, m_maxScale);
        if (m_nview != null) m_nview.Destroy();
        else UnityEngine.Object.Destroy(gameObject);
    }
}

// Something to pick: drops its items beside it, then hides until it respawns, or goes when it never does.
public class Pickable : MonoBehaviour
{
    public const float SecondsPerGameMinute = 60f;
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public DropTable m_extraDrops = new DropTable();
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    public bool m_harvestable;
    public EffectList m_pickEffector = new EffectList();
    [NonSerialized] public ZNetView m_nview;
    /// <summary>
    /// Picked state and picked time live only in these local fields, so this stub neither saves nor
    /// shares them. The game's Pickable keeps them in the object's ZDO, where they are saved with
    /// the world and synced across the network.
    /// </summary>
    private bool m_picked;
    private float m_pickedTime;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update()
    {
        if (m_picked && m_respawnTimeMinutes > 0f && Time.time >= m_pickedTime + m_respawnTimeMinutes * SecondsPerGameMinute)
            SetPicked(false);
    }

    public bool CanBePicked() => !m_picked && m_nview != null && m_nview.IsValid();

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (!CanBePicked()) return false;
        m_pickEffector.Create(transform.position, Quaternion.identity);
        if (m_itemPrefab != null) Drop(m_itemPrefab, m_amount);
        foreach (GameObject extra in m_extraDrops.GetDropList()) Drop(extra, 1);
        if (m_respawnTimeMinutes > 0f) SetPicked(true);
        else m_nview.Destroy();
        return true;
    }

    // In stacks of at most the item's stack size, each announced through ItemDrop.OnCreateNew.
    private void Drop(GameObject prefab, int amount)
    {
        ItemDrop template = prefab.GetComponent<ItemDrop>();
        int max = template != null ? Math.Max(1, template.m_itemData.m_shared.m_maxStackSize) : 1;
        while (amount > 0)
        {
            int stack = Math.Min(amount, max);
            amount -= stack;
            Vector3 at = transform.position + new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), 0.3f, UnityEngine.Random.Range(-0.3f, 0.3f));
            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop == null) continue;
            drop.m_itemData.m_stack = stack;
            ItemDrop.OnCreateNew(drop, true);
        }
    }

    // Picked, it hides its renderers until it respawns.
    private void SetPicked(bool picked)
    {
        m_picked = picked;
        m_pickedTime = Time.time;
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = !picked;
    }
}

public class PickableItem : MonoBehaviour
{
    [Serializable]
    public struct RandomItem
    {
        public ItemDrop m_itemPrefab;
    }

    public ItemDrop m_itemPrefab;
    public int m_stack = 1;
    public RandomItem[] m_randomItemPrefabs = new RandomItem[0];
}

public class Destructible : MonoBehaviour
{
    public GameObject m_spawnWhenDestroyed;
}

public class MineRock : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
}

public class MineRock5 : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();
}

public class TreeBase : MonoBehaviour { }

public class TreeLog : MonoBehaviour { }
