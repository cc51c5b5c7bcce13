// Stand-in for the game's items: world drops and their data, inventories, recipes, attacks, effects and drop tables.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Shield, TwoHandedWeapon, Torch, Utility, Tool }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType;
            public ItemType m_attachOverride;
            public Sprite[] m_icons = new Sprite[0];
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
            public bool m_teleportable = true;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public Skills.SkillType m_skillType;
            public PieceTable m_buildPieces;
            public float m_maxDurability = 100f;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public StatusEffect m_equipStatusEffect;
            public string m_setName = "";
            public StatusEffect m_setStatusEffect;
        }

        public int m_stack = 1;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        // A new stack of the same item; the shared data stays shared.
        public ItemData Clone() => (ItemData)MemberwiseClone();

        // A copy never has a null attack, so an attack without an animation counts as none.
        public bool HaveSecondaryAttack() => m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);
    }

    public static List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    public float m_spawnTime;

    private void Awake()
    {
        m_spawnTime = Time.time;
        s_instances.Add(this);
        Load();
    }

    private void OnDestroy() => s_instances.Remove(this);

    // The data lives in this component (single player, nothing to read back from a ZDO); it only makes sure the
    // data names the item prefab, as a copy's reference to its own root points at the copy.
    public void Load()
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
    }

    // Every object here is owned by this machine already.
    public void RequestOwn() { }

    // Announces a drop the game has just made (a pick); it gets its spawn time here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnCreateNew(ItemDrop item, bool fromPickable) => item.m_spawnTime = Time.time;
}

// A grid of item stacks.
public class Inventory
{
    private readonly string m_name;
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int CountItems(string name)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) n += item.m_stack;
        return n;
    }

    // Room in the stacks of the same name plus the free slots.
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = (m_width * m_height - m_inventory.Count) * max;
        foreach (ItemDrop.ItemData i in m_inventory)
            if (i.m_shared.m_name == item.m_shared.m_name) room += Math.Max(0, max - i.m_stack);
        return room >= (stack > 0 ? stack : item.m_stack);
    }

    // All or nothing: fills the stacks of the same name first, then free slots (the item itself takes the first).
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int max = Math.Max(1, item.m_shared.m_maxStackSize), left = item.m_stack;
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            if (left == 0) break;
            if (i.m_shared.m_name != item.m_shared.m_name || i.m_stack >= max) continue;
            int n = Math.Min(left, max - i.m_stack);
            i.m_stack += n;
            left -= n;
        }
        for (bool first = true; left > 0; first = false)
        {
            ItemDrop.ItemData stack = first ? item : item.Clone();
            stack.m_stack = Math.Min(left, max);
            left -= stack.m_stack;
            stack.m_gridPos = FreeSlot();
            m_inventory.Add(stack);
        }
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    public void RemoveItem(string name, int amount)
    {
        for (int i = 0; i < m_inventory.Count && amount > 0; i++)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name != name) continue;
            int n = Math.Min(amount, item.m_stack);
            item.m_stack -= n;
            amount -= n;
        }
        m_inventory.RemoveAll(i => i.m_stack <= 0);
    }

    // From that one stack, which goes once it is empty.
    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
    }

    // Top row first, left to right.
    private Vector2i FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Exists(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
        return new Vector2i(0, m_height);
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
}

public class HitData
{
    [Serializable]
    public struct DamageTypes { }
}

// One attack of a weapon. The character's attack runs it: costs at the start, the trigger part way, the end.
[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public float m_attackStamina;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackRange = 1.5f;
    public GameObject m_attackProjectile;
    public GameObject m_spawnOnTrigger;
    public bool m_harvest;
    public float m_harvestRadius;
    public float m_harvestRadiusMaxLevel;
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_startEffect = new EffectList();
    [NonSerialized] public Character m_character;
    [NonSerialized] public ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();

    // The moment the attack takes effect; here it plays the trigger effect (no damage or projectiles).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        if (m_triggerEffect != null && m_character != null)
            m_triggerEffect.Create(m_character.transform.position, m_character.transform.rotation);
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Instantiates each enabled effect (of the variant, when one is asked for) at the position.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1,
        ZDOID ownerZDOID = default(ZDOID))
    {
        var made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null || (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant)) continue;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            go.transform.localScale = go.transform.localScale * scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    // With the chance: between min and max picks, each by weight, each a stack between its min and max;
    // one prefab entry per item.
    public List<GameObject> GetDropList()
    {
        var list = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return list;
        float total = 0f;
        foreach (DropData d in m_drops) total += d.m_weight;
        int picks = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < picks; i++)
        {
            float roll = UnityEngine.Random.Range(0f, total);
            DropData pick = m_drops[m_drops.Count - 1];
            foreach (DropData d in m_drops)
            {
                if (roll <= d.m_weight) { pick = d; break; }
                roll -= d.m_weight;
            }
            int stack = UnityEngine.Random.Range(pick.m_stackMin, Math.Max(pick.m_stackMin, pick.m_stackMax) + 1);
            for (int n = 0; n < stack; n++)
                if (pick.m_item != null) list.Add(pick.m_item);
        }
        return list;
    }
}
