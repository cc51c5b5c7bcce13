// Stand-in for the game's build pieces: pieces and build tables, stations, wear, containers and the cart.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Splatform;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_cultivatedGroundOnly;
    public Heightmap.Biome m_onlyInBiome;
    public EffectList m_placeEffect = new EffectList();
    public bool m_harvest;
    public float m_harvestRadius;
    public float m_harvestRadiusMaxLevel;
    public float m_spaceRequirement;
    private long m_creator;

    public void SetCreator(long creatorId, PlatformUserID platformUser) => m_creator = creatorId;

    public long GetCreator() => m_creator;

    // The world's global key that makes building free.
    public string FreeBuildKey() => "NoBuildCost";
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 10f;
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject[] m_fragmentRoots = new GameObject[0];
    public float m_health = 100f;
    public MaterialType m_materialType;
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public DropTable m_defaultItems = new DropTable();
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory ?? (m_inventory = new Inventory(m_name, m_width, m_height));

    // The inventory lives in this object (single player, no ZDO copy to read back): nothing to load.
    public void Load() { }
}

public class ZSFX : MonoBehaviour { }

// The cart: hitched to a user by a joint on use, then drawn behind its puller each fixed step.
public class Vagon : MonoBehaviour
{
    [Serializable]
    public class LoadData
    {
        public GameObject m_gameobject;
        public float m_minPercentage;
    }

    public const float AttachRange = 3f;
    public string m_name = "Cart";
    public Transform m_attachPoint;
    public Vector3 m_attachOffset;
    public Container m_container;
    public Transform m_lineAttachPoints0;
    public Transform m_lineAttachPoints1;
    public List<LoadData> m_loadVis = new List<LoadData>();
    public Collider m_slipperyCollider;
    public ZSFX[] m_wheelLoops = new ZSFX[0];
    public Rigidbody[] m_wheels = new Rigidbody[0];
    public float m_detachDistance = 2f;
    public float m_breakForce = 10000f;
    public float m_spring = 5000f;
    public float m_springDamping = 1000f;
    public float m_baseMass = 20f;
    public float m_itemWeightMassFactor = 1f;
    public float m_playerExtraPullMass;
    [NonSerialized] public Joint m_attachJoin;
    private float m_pullDistance;

    // Use: hitches to the user, or unhitches; holding the key does nothing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (IsAttached())
        {
            Detach();
            return true;
        }
        return AttachTo(character);
    }

    // The user is expected at the attach point less m_attachOffset, and must be within reach of it.
    private bool AttachTo(Humanoid character)
    {
        if (character == null || character.m_body == null || m_attachPoint == null) return false;
        if (Vector3.Distance(character.transform.position + m_attachOffset, m_attachPoint.position) > AttachRange)
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cart_toofar");
            return false;
        }
        m_attachJoin = gameObject.AddComponent<ConfigurableJoint>();
        m_attachJoin.connectedBody = character.m_body;
        m_attachJoin.anchor = m_attachPoint.localPosition;
        m_pullDistance = Utils.DistanceXZ(m_attachPoint.position, character.transform.position);
        return true;
    }

    public void Detach()
    {
        if (m_attachJoin != null) UnityEngine.Object.Destroy(m_attachJoin);
        m_attachJoin = null;
    }

    public bool IsAttached() => m_attachJoin != null && m_attachJoin.connectedBody != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
        => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (IsAttached() ? "$piece_cart_detach" : "$piece_cart_attach"));

    // Drawn behind the puller: it turns to face the puller (yaw only) and stands on the ground so that its attach
    // point keeps the hitching distance to the puller. Stretched further than m_detachDistance, it comes loose.
    private void FixedUpdate()
    {
        if (m_attachJoin == null) return;
        if (!IsAttached())
        {
            Detach();
            return;
        }
        Vector3 puller = m_attachJoin.connectedBody.transform.position;
        if (Utils.DistanceXZ(m_attachPoint.position, puller) - m_pullDistance > m_detachDistance)
        {
            Detach();
            return;
        }
        Vector3 dir = puller - transform.position;
        dir.y = 0f;
        if (dir.sqrMagnitude < 1e-6f) return;
        dir.Normalize();
        transform.rotation = Quaternion.LookRotation(dir);
        Vector3 reach = m_attachPoint.position - transform.position;
        reach.y = 0f;
        Vector3 pos = puller - dir * m_pullDistance - reach;
        pos.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : transform.position.y;
        transform.position = pos;
    }
}
