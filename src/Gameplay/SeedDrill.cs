using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using FarmingTools.Core;
using Jotunn.Extensions;
using Jotunn.Utils;
using UnityEngine;

namespace FarmingTools.Gameplay
{
    /// <summary>
    /// The seeder, hitched behind the puller. The first pass fixes the angle of a lattice.
    /// Every lattice spot the drill passes over gets a seed from the first hopper stack that
    /// grows there. The modes are Dense, Rows and Off.
    /// </summary>
    public class SeedDrill : Implement
    {
        public Transform m_coulterFrame;

        // Most seeds sown in one work step.
        private const int MaxPerStep = 10;

        /// <summary>
        /// Lattice keys already queued since the last start, mode change or crop change, so a spot
        /// that the strip covers again on a later step is never queued twice.
        /// </summary>
        private readonly HashSet<long> _tried = new HashSet<long>();
        private readonly List<Pending> _pending = new List<Pending>();

        // Seeds this drill put down in the last few seconds, so spacing checks see them
        // before they settle into the ground.
        private readonly List<Vector3> _fresh = new List<Vector3>();
        /// <summary>
        /// Kept index for index with _fresh. ExpireFresh removes entries from both lists together.
        /// </summary>
        private readonly List<float> _freshTime = new List<float>();

        private FieldLattice _lattice;
        private FieldCrop _latticeCrop;
        private float _passAngle;
        private bool _havePass;

        private float _nextEffect;
        private float _lift;

        protected override int DefaultMode => (int)SowPattern.Dense;
        protected override int NextMode(int mode)
        {
            switch ((SowPattern)mode)
            {
                case SowPattern.Dense: return (int)SowPattern.Rows;
                case SowPattern.Rows: return (int)SowPattern.Off;
                default: return (int)SowPattern.Dense;
            }
        }

        public SowPattern Pattern
        {
            get
            {
                int m = Mode;
                // Any stored mode outside Dense..Off reads as Dense, so a bad synced value still
                // sows.
                return m >= 0 && m <= (int)SowPattern.Off ? (SowPattern)m : SowPattern.Dense;
            }
        }

        public int SownThisPass { get; private set; }

        /// <summary>
        /// A spot waiting to be sown, with the time it was queued and how often it was retried.
        /// A spot blocked by a fresh neighbour gets up to three retries within 4 s.
        /// </summary>
        private struct Pending { public GridSpot Spot; public float Since; public int Tries; }

        private enum Sowing { Sown, Never, Later }

        protected override void OnStart(Player puller)
        {
            // A new hitch clears the pass angle, so the next lattice follows the heading of the
            // first step that sows.
            _havePass = false;
            _tried.Clear();
            _pending.Clear();
            _lattice = null;
            SownThisPass = 0;
            m_box?.Load();
        }

        protected override void OnStop() { _pending.Clear(); }

        protected override void OnModeChanged(int mode)
        {
            // A new pattern needs a new lattice, and the queued spots came from the old one.
            _lattice = null;
            _tried.Clear();
            _pending.Clear();
        }

        /// <summary>
        /// The crop the seeder sows: the first seed stack in its hopper that grows in the biome here.
        /// </summary>
        internal FieldCrop CurrentCrop(Vector3 at, out ItemDrop.ItemData stack)
        {
            stack = null;
            Inventory inv = m_box != null ? m_box.GetInventory() : null;
            if (inv == null) return null;
            Heightmap hm = Heightmap.FindHeightmap(at);
            Heightmap.Biome biome = hm != null ? hm.GetBiome(at, 0.02f, false) : Heightmap.Biome.None;

            // Top row first, left to right. A stack smaller than one sowing does not count.
            foreach (ItemDrop.ItemData item in inv.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
            {
                FieldCrop crop = item.m_dropPrefab != null ? Crops.BySeed(item.m_dropPrefab.name) : null;
                // The stack must hold at least one full sowing. The hopper total may still be
                // enough when spread over stacks, but this stack is skipped.
                if (crop == null || item.m_stack < crop.SeedAmount) continue;
                // With no heightmap there is no biome to test against, so the first usable seed
                // stack wins.
                if (hm == null || Crops.GrowsIn(crop.Plant, biome, at)) { stack = item; return crop; }
            }
            return null;
        }

        internal int SeedCount(FieldCrop crop)
        {
            Inventory inv = m_box != null ? m_box.GetInventory() : null;
            return inv != null && crop != null ? inv.CountItems(crop.Seed.m_itemData.m_shared.m_name) : 0;
        }

        private static bool OnField(Vector3 p)
        {
            Heightmap hm = Heightmap.FindHeightmap(p);
            return hm != null && hm.IsCultivated(p);
        }

        protected override void OnWork(Player puller, Vector3 work, float heading, float moved)
        {
            SowPattern pattern = Pattern;
            if (pattern == SowPattern.Off) return;                         // frame lifted: nothing is sown

            FieldCrop crop = CurrentCrop(work, out _);
            if (crop == null)
            {
                if (OnField(work)) Tell(puller, Lang.T("ft_msg_noseed"), 4f);
                return;
            }

            // The angle is fixed on the first working step and kept for the whole pass. Later
            // turns do not rotate the lattice, so rows stay straight across the field.
            if (!_havePass) { _havePass = true; _passAngle = heading; }
            if (_lattice == null || _latticeCrop != crop)
            {
                // A changed crop rebuilds the lattice at its own pitch. Spots tried under the old
                // crop are forgotten so they can be sown again.
                _lattice = new FieldLattice(_passAngle, CropRoom.Pitch(crop.Spacing), pattern);
                _latticeCrop = crop;
                _tried.Clear();
                _pending.Clear();
            }

            // The strip runs back over the distance moved this step plus 0.1 m, so quick steps
            // leave no gap between strips.
            foreach (GridSpot spot in _lattice.InStrip(work.x, work.z, heading, m_halfWidth, -moved - 0.1f, 0.05f))
            {
                if (_tried.Add(spot.Key)) _pending.Add(new Pending { Spot = spot, Since = Time.time });
            }
            ExpireFresh();

            m_box.Load();
            int placed = 0;
            // Only the entries present at the start are handled. Spots queued again during this
            // loop wait for the next step, so the loop cannot spin on them.
            int tick = _pending.Count;
            while (tick-- > 0 && placed < MaxPerStep && SeedCount(crop) >= crop.SeedAmount)
            {
                Pending want = _pending[0];
                _pending.RemoveAt(0);
                switch (TrySow(puller, crop, want.Spot))
                {
                    case Sowing.Sown: placed++; break;
                    // Blocked for now: queue it again, up to three retries within 4 s.
                    case Sowing.Later:
                        if (want.Tries < 3 && Time.time - want.Since < 4f)
                            _pending.Add(new Pending { Spot = want.Spot, Since = want.Since, Tries = want.Tries + 1 });
                        break;
                }
            }
            // Anything older than 4 s is dropped, including spots left over when the per-step cap
            // or the seed count stopped the loop.
            _pending.RemoveAll(g => Time.time - g.Since > 4f);
        }

        private Sowing TrySow(Player puller, FieldCrop crop, GridSpot g)
        {
            Vector3 p = new Vector3(g.X, 0f, g.Z);
            string why = Crops.WhyNot(crop, ref p, _fresh);
            if (why != null)
            {
                if (why == "ward") Tell(puller, Lang.T("ft_msg_ward"), 4f);
                // Only the fresh-neighbour block is temporary. Every other refusal is final for
                // this spot on this lattice.
                return why == Crops.JustSown ? Sowing.Later : Sowing.Never;
            }

            Inventory inv = m_box.GetInventory();
            string seedName = crop.Seed.m_itemData.m_shared.m_name;
            if (inv.CountItems(seedName) < crop.SeedAmount) return Sowing.Later;     // spot stays pending

            inv.RemoveItem(seedName, crop.SeedAmount);
            // Effects are throttled to one per 0.25 s, however many seeds a step puts down.
            bool fx = Time.time >= _nextEffect;
            if (fx) _nextEffect = Time.time + 0.25f;
            Crops.Sow(crop, p, puller, fx);
            _fresh.Add(p);
            _freshTime.Add(Time.time);
            SownThisPass++;
            puller.RaiseSkill(Skills.SkillType.Farming, 1f);
            return Sowing.Sown;
        }

        private void ExpireFresh()
        {
            for (int i = _fresh.Count - 1; i >= 0; i--)
            {
                // After 3 s a seed is assumed to be visible to the normal spacing check, so it is
                // dropped from the fresh list.
                if (Time.time - _freshTime[i] <= 3f) continue;
                _fresh.RemoveAt(i); _freshTime.RemoveAt(i);
            }
        }

        private void Update()
        {
            if (m_coulterFrame == null || m_nview == null || !m_nview.IsValid()) return;
            float target = Pattern == SowPattern.Off ? 1f : 0f;       // Off lifts the frame out of the soil
            _lift = Mathf.MoveTowards(_lift, target, Time.deltaTime * 2f);
            // _lift goes 0..1 at 2 per second, which swings the frame up to 22° in half a second.
            m_coulterFrame.localRotation = Quaternion.Euler(22f * _lift, 0f, 0f);
        }

        public override string HoverLines()
        {
            string pattern = Pattern == SowPattern.Dense ? "ft_pattern_dense"
                : Pattern == SowPattern.Rows ? "ft_pattern_rows" : "ft_pattern_off";
            string s = Lang.T("ft_hover_hitch") + "\n"
                + Lang.T("ft_hover_pattern", Lang.T(pattern)) + "\n";
            FieldCrop crop = CurrentCrop(transform.position, out ItemDrop.ItemData stack);
            return s + (crop != null
                ? Lang.T("ft_hover_seed", Localization.instance.Localize(stack.m_shared.m_name), SeedCount(crop))
                : Lang.T("ft_hover_noseed"));
        }
    }
}
