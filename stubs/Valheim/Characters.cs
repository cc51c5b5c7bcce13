// Stand-in for the game's characters: the player's movement, stamina, eitr, skills, inventory, equipment, attacks,
// building and messages.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Splatform;
using UnityEngine;

// Nothing takes damage in this stand-in: no one dies, staggers or gets tamed.
public class Character : MonoBehaviour
{
    public Rigidbody m_body;
    public string m_name = "";
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
    }

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsDead() => false;
    public bool IsStaggering() => false;
    public bool IsTamed() => false;
    public virtual void Message(MessageHud.MessageType type, string msg) { }
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public virtual bool HaveEitr(float amount = 0f) => true;
    public virtual void UseEitr(float eitr) { }
}

public class Humanoid : Character
{
    public const float AttackTriggerTime = 0.4f, AttackDuration = 1f, EquipTime = 0.2f;
    [System.NonSerialized] public ItemDrop.ItemData m_rightItem, m_leftItem, m_utilityItem;
    public bool m_currentAttackIsSecondary;
    protected readonly Inventory m_inventory = new Inventory("Inventory", 8, 4);
    private Attack m_currentAttack;
    private float m_attackStart, m_minorActionUntil;
    private bool m_attackTriggered;
    private readonly Dictionary<ItemDrop.ItemData, List<GameObject>> m_attached = new Dictionary<ItemDrop.ItemData, List<GameObject>>();

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;

    // The belt goes to the utility slot, shields to the left hand, weapons and tools to the right (taking a
    // moment); the item's attach_<Bone> children hang under that bone while it is worn.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.GetAllItems().Contains(item)) return false;
        // Helmets, chest and leg armour, capes and ammo fall to the default case and give false in
        // this stub, while the game equips each of them into a slot of its own.
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, false);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, false);
                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) UnequipItem(m_leftItem, false);
                m_rightItem = item;
                m_minorActionUntil = Time.time + EquipTime;
                break;
            default:
                return false;
        }
        AttachVisuals(item);
        return true;
    }

    public virtual void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (!m_attached.TryGetValue(item, out List<GameObject> parts)) return;
        foreach (GameObject part in parts) UnityEngine.Object.Destroy(part);
        m_attached.Remove(item);
    }

    private void AttachVisuals(ItemDrop.ItemData item)
    {
        var parts = new List<GameObject>();
        if (item.m_dropPrefab != null)
            foreach (Transform child in item.m_dropPrefab.transform)
            {
                if (!child.name.StartsWith("attach_")) continue;
                Transform bone = Utils.FindChild(transform, child.name.Substring("attach_".Length));
                if (bone == null) continue;
                GameObject part = UnityEngine.Object.Instantiate(child.gameObject, bone);
                part.name = child.name;
                part.SetActive(true);
                parts.Add(part);
            }
        m_attached[item] = parts;
    }

    // Takes a world drop into the inventory when it fits.
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        drop.Load();
        if (!m_inventory.AddItem(drop.m_itemData)) return false;
        ZNetScene.instance.Destroy(go);
        return true;
    }

    // Costs at the start, the trigger part way (AttackTriggerTime), the end after AttackDuration.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || InMinorAction()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || (secondaryAttack && !weapon.HaveSecondaryAttack())) return false;
        Attack attack = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null) return false;
        if (!HaveStamina(attack.m_attackStamina) || !HaveEitr(attack.m_attackEitr))
        {
            Message(MessageHud.MessageType.Center, HaveStamina(attack.m_attackStamina) ? "$hud_eitrrequired" : "$hud_staminarequired");
            return false;
        }
        UseStamina(attack.m_attackStamina);
        UseEitr(attack.m_attackEitr);
        m_currentAttack = attack.Clone();
        m_currentAttack.m_character = this;
        m_currentAttack.m_weapon = weapon;
        m_currentAttackIsSecondary = secondaryAttack;
        m_attackStart = Time.time;
        m_attackTriggered = false;
        if (attack.m_startEffect != null) attack.m_startEffect.Create(transform.position, transform.rotation);
        return true;
    }

    public bool InAttack() => m_currentAttack != null;
    public bool InMinorAction() => Time.time < m_minorActionUntil;

    protected virtual void Update()
    {
        if (m_currentAttack == null) return;
        float t = Time.time - m_attackStart;
        if (!m_attackTriggered && t >= AttackTriggerTime)
        {
            m_attackTriggered = true;
            m_currentAttack.OnAttackTrigger();
        }
        if (t >= AttackDuration) m_currentAttack = null;
    }
}

// The player walks by SetControls along its look direction, on the ground; stamina and eitr at most 100.
public class Player : Humanoid
{
    public const float WalkSpeed = 4f, RunSpeed = 7f, StaminaRegen = 6f, StaminaRegenDelay = 1f, EyeHeight = 1.6f;
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public GameObject m_placementGhost;
    private long m_playerID;
    private float m_stamina = 100f, m_maxStamina = 100f, m_eitr = 100f, m_maxEitr = 100f, m_staminaRegenTime;
    private readonly Skills m_skills = new Skills();
    private Vector3 m_moveDir, m_lookDir = Vector3.forward;
    private Quaternion m_eyeRotation = Quaternion.identity;
    private bool m_run, m_godMode, m_ghostMode;
    private Piece m_selectedPiece;
    private static int s_placeMask;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_lookDir = transform.forward;
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_name = name;
    }

    public long GetPlayerID() => m_playerID;

    public override void Message(MessageHud.MessageType type, string msg)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }

    // ---- movement

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        // Only the move direction, the run flag and the two attack presses are used in this stub;
        // block, jump, crouch, dodge, auto-run and the hold flags are ignored, unlike the game,
        // where they drive those actions.
        m_moveDir = movedir;
        m_run = run;
        if (attack || secondaryAttack) StartAttack(null, secondaryAttack && !attack);
    }

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude > 1e-8f) m_lookDir = dir.normalized;
    }

    public void UpdateEyeRotation() => m_eyeRotation = Quaternion.LookRotation(m_lookDir);

    public bool CanMove() => !IsDead() && !InMinorAction();

    /// <summary>
    /// Always false in this stub, while the game reports true while a teleport is under way.
    /// </summary>
    public bool IsTeleporting() => false;

    // Arrives at once; the zones around load on the next frame.
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.SetPositionAndRotation(pos, rot);
        SetLookDir(rot * Vector3.forward);
        return true;
    }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (Time.time >= m_staminaRegenTime) AddStamina(StaminaRegen * dt);
        Vector3 look = m_lookDir;
        look.y = 0f;
        if (look.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(look.normalized);
        Vector3 pos = transform.position;
        if (CanMove() && m_moveDir.sqrMagnitude > 1e-6f)
        {
            Vector3 move = transform.rotation * new Vector3(m_moveDir.x, 0f, m_moveDir.z);
            if (move.magnitude > 1f) move.Normalize();
            pos = pos + move * ((m_run ? RunSpeed : WalkSpeed) * dt);
        }
        if (ZoneSystem.instance != null) pos.y = ZoneSystem.instance.GetGroundHeight(pos);
        transform.position = pos;
    }

    // ---- stamina, eitr, food, skills

    public override bool HaveStamina(float amount = 0f) => m_stamina >= amount;

    public override void UseStamina(float stamina)
    {
        if (stamina <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
        m_staminaRegenTime = Time.time + StaminaRegenDelay;
    }

    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;

    public override bool HaveEitr(float amount = 0f) => m_eitr >= amount;
    public override void UseEitr(float eitr) => m_eitr = Mathf.Max(0f, m_eitr - eitr);
    public void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr);
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;

    // Food gives its stamina and eitr at once (there is no health here).
    public bool EatFood(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData s = item.m_shared;
        if (s.m_food <= 0f && s.m_foodStamina <= 0f && s.m_foodEitr <= 0f) return false;
        AddStamina(s.m_foodStamina);
        AddEitr(s.m_foodEitr);
        return true;
    }

    public Skills GetSkills() => m_skills;
    public float GetSkillLevel(Skills.SkillType skill) => m_skills.GetSkill(skill).m_level;
    public float GetSkillFactor(Skills.SkillType skill) => GetSkillLevel(skill) / 100f;

    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        Skills.Skill s = m_skills.GetSkill(skill);
        if (s.Raise(value)) Message(MessageHud.MessageType.TopLeft, $"$msg_skillup $skill_{skill.ToString().ToLowerInvariant()}: {s.m_level:0}");
    }

    // God mode and ghost mode have nothing to prevent here (no damage, no enemies); they are only kept.
    public void SetGodMode(bool godMode) => m_godMode = godMode;
    public void SetGhostMode(bool ghostmode) => m_ghostMode = ghostmode;

    // ---- building

    // Places a copy of the piece's prefab as the player's own; it takes no resources.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool effects)
    {
        if (piece == null) return false;
        TerrainModifier.SetTriggerOnPlaced(true);
        GameObject go = UnityEngine.Object.Instantiate(piece.gameObject, pos, rot);
        TerrainModifier.SetTriggerOnPlaced(false);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
        if (effects) piece.m_placeEffect.Create(pos, rot, go.transform);
        return true;
    }

    // Only a piece of the build table of the tool in hand can be selected.
    public bool SetSelectedPiece(Piece p)
    {
        PieceTable table = m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null;
        if (p == null || table == null || !table.m_pieces.Contains(p.gameObject)) return false;
        m_selectedPiece = p;
        SetupPlacementGhost();
        return true;
    }

    public override void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        bool tool = item != null && item == m_rightItem && item.m_shared.m_buildPieces != null;
        base.UnequipItem(item, triggerEquipEffects);
        if (!tool) return;
        m_selectedPiece = null;
        SetupPlacementGhost();
    }

    // The ghost: a copy of the selected piece made under an inactive holder, so none of its behaviours wake;
    // it keeps only its looks and its Piece, then shows where the player looks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPlacementGhost()
    {
        if (m_placementGhost != null) UnityEngine.Object.Destroy(m_placementGhost);
        m_placementGhost = null;
        if (m_selectedPiece == null) return;
        var holder = new GameObject("ghost holder");
        holder.SetActive(false);
        GameObject ghost = UnityEngine.Object.Instantiate(m_selectedPiece.gameObject, holder.transform);
        foreach (Component c in ghost.GetComponentsInChildren<Component>(true))
            if (!(c is Transform || c is Piece || c is Renderer || c is MeshFilter)) UnityEngine.Object.DestroyImmediate(c);
        ghost.name = m_selectedPiece.gameObject.name;
        ghost.transform.SetParent(null, false);
        UnityEngine.Object.DestroyImmediate(holder);
        m_placementGhost = ghost;
        UpdatePlacementGhost();
    }

    private void UpdatePlacementGhost()
    {
        if (s_placeMask == 0) s_placeMask = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
        Vector3 eye = transform.position + Vector3.up * EyeHeight, dir = m_eyeRotation * Vector3.forward;
        Vector3 at = Physics.Raycast(eye, dir, out RaycastHit hit, 8f, s_placeMask) ? hit.point : transform.position + transform.forward * 2f;
        m_placementGhost.transform.SetPositionAndRotation(at, transform.rotation);
    }

    protected override void Update()
    {
        base.Update();
        if (m_placementGhost != null) UpdatePlacementGhost();
    }
}

// Reads the keyboard and mouse in the game; there are none here, so the input is whatever SetControls last got.
public class PlayerController : MonoBehaviour { }

public class VisEquipment : MonoBehaviour { }

public class Skills
{
    public enum SkillType { None, Swords, Axes, Pickaxes, WoodCutting, Run, Jump, ElementalMagic, BloodMagic, Cooking, Farming, Crafting }

    public class Skill
    {
        public float m_level;
        public float m_accumulator;

        // Levels up when the accumulator reaches the next level's need; returns whether it did.
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += factor;
            float need = NextLevelRequirement();
            if (m_accumulator < need) return false;
            m_level += 1f;
            m_accumulator -= need;
            return true;
        }

        private float NextLevelRequirement() => (float)System.Math.Pow(m_level + 1f, 1.5) * 0.5f + 0.5f;
    }

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill s)) m_skillData[skillType] = s = new Skill();
        return s;
    }
}
