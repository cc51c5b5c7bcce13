// Stand-in for the game's vanilla content: the items (materials, seeds, food, tools, the belt and the staff).
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public static partial class VanillaContent
{
    // name, token, weight, stack, colour
    private static readonly (string, string, float, int, float, float, float)[] Materials =
    {
        ("Wood", "$item_wood", 2f, 50, 0.55f, 0.4f, 0.26f), ("FineWood", "$item_finewood", 2f, 50, 0.7f, 0.55f, 0.35f),
        ("YggdrasilWood", "$item_yggdrasilwood", 2f, 50, 0.45f, 0.5f, 0.6f), ("Blackwood", "$item_blackwood", 2f, 50, 0.2f, 0.16f, 0.15f),
        ("Frostwood", "$item_frostwood", 2f, 50, 0.7f, 0.8f, 0.9f), ("Stone", "$item_stone", 2f, 50, 0.5f, 0.5f, 0.5f),
        ("Flint", "$item_flint", 1f, 50, 0.35f, 0.35f, 0.4f), ("Resin", "$item_resin", 0.3f, 100, 0.8f, 0.5f, 0.1f),
        ("Iron", "$item_iron", 1f, 30, 0.32f, 0.32f, 0.33f), ("IronNails", "$item_ironnails", 0.5f, 100, 0.3f, 0.3f, 0.32f),
        ("BronzeNails", "$item_bronzenails", 0.5f, 100, 0.65f, 0.45f, 0.25f), ("Copper", "$item_copper", 1f, 30, 0.72f, 0.42f, 0.25f),
        ("BlackMetal", "$item_blackmetal", 1f, 30, 0.16f, 0.17f, 0.18f), ("FlametalNew", "$item_flametal", 1f, 30, 0.8f, 0.35f, 0.2f),
        ("Gold", "$item_gold", 1f, 30, 0.9f, 0.75f, 0.3f), ("MechanicalSpring", "$item_mechanicalspring", 1f, 50, 0.4f, 0.42f, 0.45f),
        ("CharredCogwheel", "$item_charredcogwheel", 1f, 50, 0.25f, 0.2f, 0.18f), ("LinenThread", "$item_linenthread", 0.1f, 50, 0.85f, 0.8f, 0.7f),
        ("NornThread", "$item_nornthread", 0.1f, 50, 0.6f, 0.75f, 0.85f), ("DeerHide", "$item_deerhide", 1f, 50, 0.6f, 0.45f, 0.3f),
        ("GemstoneGreen", "$item_gemstone_green", 1f, 50, 0.2f, 0.7f, 0.4f), ("Turnip", "$item_turnip", 0.5f, 50, 0.85f, 0.8f, 0.6f),
        ("Dandelion", "$item_dandelion", 0.1f, 50, 0.95f, 0.85f, 0.2f), ("CarrotSeeds", "$item_carrotseeds", 0.1f, 100, 0.6f, 0.45f, 0.25f),
        ("TurnipSeeds", "$item_turnipseeds", 0.1f, 100, 0.5f, 0.4f, 0.3f), ("OnionSeeds", "$item_onionseeds", 0.1f, 100, 0.4f, 0.3f, 0.25f),
        ("Barley", "$item_barley", 0.2f, 50, 0.85f, 0.75f, 0.4f), ("Flax", "$item_flax", 0.2f, 50, 0.6f, 0.65f, 0.35f)
    };

    // name, token, weight, stack, health, stamina, eitr, colour
    private static readonly (string, string, float, int, float, float, float, float, float, float)[] Foods =
    {
        ("Carrot", "$item_carrot", 0.3f, 50, 10f, 32f, 0f, 0.95f, 0.5f, 0.1f), ("Onion", "$item_onion", 0.3f, 50, 13f, 40f, 0f, 0.8f, 0.6f, 0.7f),
        ("Raspberry", "$item_raspberries", 0.1f, 50, 7f, 20f, 0f, 0.85f, 0.15f, 0.25f),
        ("Blueberries", "$item_blueberries", 0.1f, 50, 8f, 25f, 0f, 0.2f, 0.25f, 0.7f),
        ("Cloudberry", "$item_cloudberries", 0.1f, 50, 13f, 40f, 0f, 0.95f, 0.65f, 0.2f),
        ("MushroomCommon", "$item_mushroomcommon", 0.1f, 50, 15f, 15f, 0f, 0.8f, 0.2f, 0.15f),
        ("RoyalJelly", "$item_royaljelly", 0.1f, 50, 18f, 18f, 0f, 0.9f, 0.85f, 0.5f),
        ("YggdrasilPorridge", "$item_yggdrasilporridge", 1f, 10, 27f, 13f, 80f, 0.5f, 0.55f, 0.75f),
        ("SeekerAspic", "$item_seekeraspic", 1f, 10, 28f, 14f, 85f, 0.4f, 0.6f, 0.5f),
        ("MagicallyStuffedShroom", "$item_magicallystuffedmushroom", 1f, 10, 25f, 12f, 60f, 0.7f, 0.4f, 0.6f)
    };

    private static void BuildItems()
    {
        foreach (var (name, token, weight, stack, r, g, b) in Materials)
            Item(name, token, ItemType.Material, weight, stack, Mat(name.ToLowerInvariant(), r, g, b));
        foreach (var (name, token, weight, stack, hp, stamina, eitr, r, g, b) in Foods)
        {
            var s = Item(name, token, ItemType.Consumable, weight, stack, Mat(name.ToLowerInvariant(), r, g, b));
            s.m_food = hp;
            s.m_foodStamina = stamina;
            s.m_foodEitr = eitr;
        }

        // Leather scraps wear a textured cut-out material the mod takes its leather from.
        var leather = Mat("leatherscraps", 0.5f, 0.35f, 0.22f);
        leather.mainTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "leatherscraps_d" };
        Item("LeatherScraps", "$item_leatherscraps", ItemType.Material, 0.5f, 50, leather);

        s_hammer = Table("_HammerPieceTable");
        s_cultivator = Table("_CultivatorPieceTable");
        Tool("Hammer", "$item_hammer", s_hammer, "swing_hammer", Mat("hammer", 0.5f, 0.4f, 0.3f));
        Tool("Cultivator", "$item_cultivator", s_cultivator, "swing_hoe", Mat("cultivator", 0.6f, 0.45f, 0.3f));

        var belt = Item("BeltStrength", "$item_beltstrength", ItemType.Utility, 1f, 1, Mat("beltstrength", 0.45f, 0.3f, 0.2f));
        // These status effects carry only a name and a token in this stub, so wearing the belt
        // changes nothing, unlike the game, where Megingjord raises the carry weight.
        belt.m_equipStatusEffect = Effect("SE_Megingjord", "$se_megingjord");
        belt.m_setName = "megingjord";
        belt.m_setStatusEffect = Effect("SE_Megingjord_Set", "$se_megingjord_set");
        belt.m_maxDurability = 200f;

        var staff = Item("StaffGreenRoots", "$item_staffgreenroots", ItemType.TwoHandedWeapon, 3f, 1, Mat("staff_greenroots", 0.35f, 0.55f, 0.3f));
        staff.m_skillType = Skills.SkillType.ElementalMagic;
        staff.m_maxDurability = 200f;
        staff.m_hitEffect = Fx("fx_greenroots_projectile_hit");
        staff.m_attack = new Attack
        {
            m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "staff_summon", m_attackEitr = 50f,
            m_attackProjectile = s_made["staff_greenroots_projectile"], m_attackRange = 20f,
            m_startEffect = Fx("sfx_staff_elder_cast"), m_triggerEffect = Fx("sfx_staff_elder_grow")
        };
        staff.m_secondaryAttack = new Attack
        {
            m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "staff_summon", m_attackEitr = 80f,
            m_attackProjectile = s_made["staff_greenroots_projectile"], m_attackRange = 10f,
            m_startEffect = Fx("sfx_staff_elder_cast"), m_triggerEffect = Fx("fx_greenroots_projectile_hit")
        };
    }

    // An item prefab: ItemDrop, ZNetView, body and collider on the "item" layer, and a model child.
    // Hand-held items carry their model as the child "attach", the part shown in the hand.
    private static ItemDrop.ItemData.SharedData Item(string name, string token, ItemType type, float weight, int stack, Material mat)
    {
        var go = Prefab(name, "item");
        s_db.m_items.Add(go);
        go.AddComponent<Rigidbody>();
        // Every item can go through portals in this stub, unlike the game, where metals such as
        // Iron and Copper are not teleportable.
        var shared = new ItemDrop.ItemData.SharedData
        {
            m_name = token, m_itemType = type, m_weight = weight, m_maxStackSize = stack, m_teleportable = true
        };
        go.AddComponent<ItemDrop>().m_itemData = new ItemDrop.ItemData { m_shared = shared, m_stack = 1, m_dropPrefab = go };
        bool held = type == ItemType.Tool || type == ItemType.TwoHandedWeapon;
        Box(go, new Vector3(0f, 0.1f, 0f), held ? new Vector3(0.15f, 0.2f, 1.2f) : new Vector3(0.3f, 0.2f, 0.3f));
        Part(go, held ? "attach" : "model", new Vector3(0f, 0.1f, 0f), held ? new Vector3(0.06f, 0.06f, 1.2f) : new Vector3(0.25f, 0.15f, 0.25f), mat);
        return shared;
    }

    private static void Tool(string name, string token, PieceTable table, string anim, Material mat)
    {
        var s = Item(name, token, ItemType.Tool, 2f, 1, mat);
        s.m_buildPieces = table;
        s.m_maxDurability = 100f;
        s.m_useDurability = true;
        s.m_useDurabilityDrain = 1f;
        s.m_attack = new Attack { m_attackType = Attack.AttackType.None, m_attackAnimation = anim, m_attackStamina = 0f };
    }

    private static PieceTable Table(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_root, false);
        return go.AddComponent<PieceTable>();
    }

    private static StatusEffect Effect(string name, string token)
    {
        var se = ScriptableObject.CreateInstance<StatusEffect>();
        se.name = name;
        se.m_name = token;
        return se;
    }
}
