using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FarmingTools.Core;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FarmingTools.Gameplay
{
    /// <summary>
    /// The harvesting staff. The primary attack reaps every ripe pickable around the wielder.
    /// The secondary attack sows seeds around the wielder's feet, from a stack that grows in
    /// this biome.
    /// </summary>
    static class StaffOfPlenty
    {
        public const string Prefab = "ft_staffofplenty";
        public const string CastAnim = "staff_fireball";

        /// <summary>Layers that catch ground pickables and their colliders.</summary>
        private static int _pickMask;
        /// <summary>
        /// Cached on first use. 0 means not computed yet, which holds because the mask of these
        /// layers is non-zero.
        /// </summary>
        private static int PickMask => _pickMask != 0 ? _pickMask
            : (_pickMask = LayerMask.GetMask("piece_nonsolid", "item", "Default_small", "Default", "piece"));

        private static HashSet<string> _exclude;
        private static HashSet<string> _include;
        private static string _excludeSrc;
        private static string _includeSrc;

        /// <summary>Reap range. It grows with the Farming skill, from the base radius up to the master radius.</summary>
        public static float Radius(Player p)
        {
            return Mathf.Lerp(Cfg.StaffRadius.Value, Cfg.StaffRadiusMaster.Value,
                p.GetSkillFactor(Skills.SkillType.Farming));
        }

        /// <summary>Whether the staff reaps this pickable. The exclude list wins, then come the include list and berry bushes, then wild food that respawns.</summary>
        public static bool Takes(Pickable p)
        {
            if (p == null || p.m_nview == null || !p.m_nview.IsValid() || !p.CanBePicked() || p.m_itemPrefab == null)
                return false;
            // The lists are parsed again only when the config string changes, so an edit made
            // while playing takes effect on the next check.
            if (_excludeSrc != Cfg.StaffExclude.Value)
            {
                _excludeSrc = Cfg.StaffExclude.Value;
                _exclude = Names(_excludeSrc);
            }
            if (_includeSrc != Cfg.StaffInclude.Value)
            {
                _includeSrc = Cfg.StaffInclude.Value;
                _include = Names(_includeSrc);
            }
            string name = Utils.GetPrefabName(p.gameObject);
            if (_exclude.Contains(name)) return false;
            // Exclusion is checked first, so a name on both lists is never reaped.
            if (_include.Contains(name) || p.m_harvestable) return true;      // the operator's list, or a berry bush
            if (!Cfg.StaffWild.Value) return false;
            ItemDrop.ItemData.SharedData food = p.m_itemPrefab.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            // Only wild plants that respawn and whose item gives health or stamina count. This
            // keeps one-off pickables out of the sweep.
            return p.m_respawnTimeMinutes > 0f && food != null && (food.m_food > 0f || food.m_foodStamina > 0f);
        }

        /// <summary>Comma- or semicolon-separated list, trimmed and case-insensitive.</summary>
        private static HashSet<string> Names(string list)
            => new HashSet<string>((list ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()), StringComparer.OrdinalIgnoreCase);

        /// <summary>Reaps every Pickable in Radius that Takes accepts, nearest first.
        /// Returns how many plants it reaped.</summary>
        public static int Reap(Player p)
        {
            Vector3 at = p.transform.position;
            float radius = Radius(p);
            HashSet<int> seen = new HashSet<int>();
            List<Pickable> hits = new List<Pickable>();
            foreach (Collider c in Physics.OverlapSphere(at, radius, PickMask))
            {
                Pickable pickable = c != null ? c.GetComponentInParent<Pickable>() : null;
                if (pickable == null || !seen.Add(pickable.GetInstanceID())) continue;   // one per plant, not one per collider
                if (!Takes(pickable)) continue;
                // The overlap sphere tests colliders, which can reach past the radius. The plant's
                // own root position is measured on the ground plane instead.
                if (Utils.DistanceXZ(pickable.transform.position, at) > radius) continue;
                if (!PrivateArea.CheckAccess(pickable.transform.position)) continue;     // a warded plot is not yours to strip
                hits.Add(pickable);
            }
            int n = 0;
            foreach (Pickable pick in hits.OrderBy(x => (x.transform.position - at).sqrMagnitude))
            {
                // Example: the fifth plant (n = 4) starts flying after 0.12 s.
                float delay = n * 0.03f;                            // the staff gathers plant by plant, not in one frame
                foreach (ItemDrop drop in Harvest.Pick(pick, p,
                    late => { if (late != null && p != null) late.gameObject.AddComponent<FlyHome>().Init(p, 0f); }))
                    if (drop != null) drop.gameObject.AddComponent<FlyHome>().Init(p, delay);
                n++;
            }
            // One magic skill raise per cast, not one per plant.
            if (n > 0) p.RaiseSkill(Skills.SkillType.ElementalMagic, 1f);
            return n;
        }

        /// <summary>
        /// Sows seeds from the inventory around the feet, out to StaffSowRadius, from a stack
        /// that grows in this biome. Non-food seeds come first. Food stacks are used only
        /// after them, and never from the top row.
        /// </summary>
        public static int Sow(Player p)
        {
            Inventory inv = p.GetInventory();
            Vector3 at = p.transform.position;
            Heightmap hm = Heightmap.FindHeightmap(at);
            if (hm == null) return 0;
            FieldCrop crop = null;
            bool keepHotbar = false;
            // Pass 0 takes only non-food seeds. Pass 1 allows food seeds but skips the top row, so
            // food kept there is never sown.
            for (int pass = 0; pass < 2 && crop is null; pass++)
                foreach (ItemDrop.ItemData item in inv.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
                {
                    FieldCrop c = item.m_dropPrefab != null ? Crops.BySeed(item.m_dropPrefab.name) : null;
                    if (c is null || !Crops.GrowsIn(c.Plant, hm.GetBiome(at, 0.02f, false), at)) continue;
                    bool food = item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f;
                    if (pass == 0 ? food : item.m_gridPos.y == 0) continue;
                    crop = c; keepHotbar = food; break;
                }
            if (crop is null) { p.Message(MessageHud.MessageType.Center, Lang.T("ft_msg_noseed_staff")); return 0; }
            string seed = crop.Seed.m_itemData.m_shared.m_name;
            // Sown only from the stacks the seed may come from: food on the top row is kept to eat.
            List<ItemDrop.ItemData> stacks = inv.GetAllItems().Where(i => i.m_shared.m_name == seed && !(keepHotbar && i.m_gridPos.y == 0)).ToList();

            // The lattice is aligned to the player's facing. Each cast builds a fresh lattice, so
            // the spots do not line up with an earlier cast.
            FieldLattice lattice = new FieldLattice(p.transform.eulerAngles.y, CropRoom.Pitch(crop.Spacing), SowPattern.Dense);
            // The list is local to this cast, so the spacing check sees this cast's own seeds but
            // not the drill's.
            List<Vector3> fresh = new List<Vector3>();
            int planted = 0;
            foreach (GridSpot g in lattice.InCircle(at.x, at.z, Cfg.StaffSowRadius.Value))
            {
                // The loop stops at the first spot the remaining seeds cannot cover.
                if (stacks.Sum(i => i.m_stack) < crop.SeedAmount) break;
                Vector3 p0 = new Vector3(g.X, at.y, g.Z);
                if (Crops.WhyNot(crop, ref p0, fresh) != null) continue;
                for (int left = crop.SeedAmount, k = 0; left > 0; k++) { int n = Math.Min(left, stacks[k].m_stack); inv.RemoveItem(stacks[k], n); left -= n; }
                Crops.Sow(crop, p0, p, planted % 4 == 0);          // an effect for every fourth seed
                fresh.Add(p0); planted++;
                p.RaiseSkill(Skills.SkillType.Farming, 1f);
            }
            if (planted > 0) p.RaiseSkill(Skills.SkillType.ElementalMagic, 1f);
            return planted;
        }

        /// <summary>Sets the Eitr cost of both attacks from the config.</summary>
        public static void ApplyConfig(GameObject prefab)
        {
            ItemDrop.ItemData.SharedData shared = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared : null;
            if (shared is null) return;
            shared.m_attack.m_attackEitr = Cfg.StaffEitr.Value;
            shared.m_secondaryAttack.m_attackEitr = Cfg.StaffSowEitr.Value;
        }

        // ---- the cast --------------------------------------------------------------------

        /// <summary>
        /// Runs after the attack trigger of the local player's staff. The secondary attack
        /// sows and the primary attack reaps.
        /// </summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        static class Cast
        {
            static void Postfix(Attack __instance)
            {
                try
                {
                    // Runs only for the local player and not while staggering, so a remote
                    // client's attack never reaps on this machine.
                    if (!(__instance.m_character is Player p) || p != Player.m_localPlayer || p.IsStaggering()) return;
                    ItemDrop.ItemData weapon = __instance.m_weapon;
                    if (weapon?.m_dropPrefab == null || weapon.m_dropPrefab.name != Prefab) return;
                    if (p.m_currentAttackIsSecondary) Sow(p); else Reap(p);
                }
                catch (Exception e) { FarmingToolsPlugin.Log.LogWarning("Staff of Plenty: " + e); }
            }
        }
    }

    /// <summary>
    /// Flies a reaped stack in an arc to the wielder's chest and picks it up. If the pack
    /// cannot take it, the stack drops at the wielder's feet.
    /// </summary>
    public class FlyHome : MonoBehaviour
    {
        Player _to;
        float _start, _delay;
        Vector3 _from;
        Rigidbody _body;
        ZNetView _nview;

        public void Init(Player to, float delay)
        {
            _to = to; _delay = delay; _start = Time.time; _from = transform.position;
            _body = GetComponent<Rigidbody>();
            _nview = GetComponent<ZNetView>();
            if (_body != null) _body.isKinematic = true;     // no physics while it flies
        }

        void Update()
        {
            // Only the owner of the network object moves it. If the player is gone or ownership is
            // lost, physics is handed back to the stack.
            if (_to == null || _nview == null || !_nview.IsValid() || !_nview.IsOwner()) { Release(); return; }
            // The flight takes 0.7 s after its delay. t runs 0..1 across it.
            float t = (Time.time - _start - _delay) / 0.7f;
            if (t < 0f) return;                              // waiting its turn
            Vector3 to = _to.transform.position + new Vector3(0f, 1.1f, 0f);
            if (t >= 1f)
            {
                ItemDrop drop = GetComponent<ItemDrop>();
                drop?.Load();
                // Room in the pack is checked before picking up. Otherwise the stack falls just
                // above the feet instead.
                if (drop != null && _to.GetInventory().CanAddItem(drop.m_itemData) && _to.Pickup(gameObject, false, false))
                    return;                                  // picked up
                transform.position = _to.transform.position + new Vector3(0f, 0.4f, 0f);
                Release();
                return;
            }
            // Smoothstep eases the start and end. The sine adds up to 1.2 m of height at the
            // midpoint, s = 0.5.
            float s = t * t * (3f - 2f * t);                 // the arc up from the soil
            transform.position = Vector3.Lerp(_from, to, s) + Vector3.up * Mathf.Sin(s * Mathf.PI) * 1.2f;
        }

        void Release()
        {
            if (_body != null) _body.isKinematic = false;
            // Only this component is removed. The item stays in the world.
            Destroy(this);
        }
    }
}
