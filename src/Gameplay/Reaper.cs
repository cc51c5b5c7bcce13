using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FarmingTools.Gameplay
{
    /// <summary>
    /// The reaper: harvests ripe crops behind the cart straight into the cart's crate.
    /// Modes on the use hold: reap, reap and sow, off.
    /// Sowing re-plants the crop that was cut, seeds taken from the cart crate:
    ///  - half a second after the cut, so the cut plant is gone first;
    ///  - retried a few times while the plot is still occupied or blocked;
    ///  - never twice on the same spot.
    /// </summary>
    public class Reaper : Implement
    {
        public Transform m_cutterFrame; // the cutter bar, tilted up while off
        public Transform m_reel;        // spins while reaping

        private const int MaxPerStep = 8; // pickables per step

        protected override int DefaultMode => (int)ReapMode.Reap;
        /// <summary>
        /// The cycle goes reap, then reap and sow, then off, then reap again. Unknown values go to
        /// reap.
        /// </summary>
        protected override int NextMode(int mode)
        { switch ((ReapMode)mode) { case ReapMode.Reap: return (int)ReapMode.ReapAndSow; case ReapMode.ReapAndSow: return (int)ReapMode.Off; default: return (int)ReapMode.Reap; } }
        /// The reap setting as the simulation reads it; an out-of-range value reads as reaping.
        public ReapMode Reaping { get { int m = Mode; return (m >= 0 && m <= (int)ReapMode.Off) ? (ReapMode)m : ReapMode.Reap; } }

        // Work done in the current pull; reset when a new pull starts.
        public int CutThisPass { get; private set; }
        public int GatheredThisPass { get; private set; }
        public int ResownThisPass { get; private set; }

        private static int _pickMask;
        private static int PickMask => _pickMask != 0 ? _pickMask : _pickMask = LayerMask.GetMask("piece_nonsolid", "item", "Default_small", "Default", "piece");

        private float _reelSpin;
        private float _lift;
        private float _nextEffect;
        private Vector3 _lastPos;
        private readonly List<Replant> _replant = new List<Replant>();
        private readonly List<Vector3> _fresh = new List<Vector3>();
        private readonly HashSet<int> _seen = new HashSet<int>();
        private static readonly Collider[] _hits = new Collider[128];
        private Player _sower; // the last puller: sowing goes on between pulls

        /// <summary>
        /// Since holds the time of the cut and is copied into every retry, so the 30-second limit
        /// counts from the cut. Due is the time of the next attempt.
        /// </summary>
        private struct Replant { public FieldCrop Crop; public Pickable Cut; public Vector3 Pos; public float Due; public float Since; public int Tries; }

        protected override void OnStart(Player puller)
        {
            GatheredThisPass = CutThisPass = ResownThisPass = 0;
            m_box?.Load(); // a crate another puller stocked between this cart's pulls must not be overwritten
            _fresh.Clear();
            _sower = puller;
        }

        protected override void OnWork(Player puller, Vector3 work, float heading, float moved)
        {
            ReapMode mode = Reaping;
            // Turned off: nothing is cut; cuts already queued are still sown from OnTick.
            if (mode == ReapMode.Off) return;
            Inventory box = m_box != null ? m_box.GetInventory() : null; // the crate decides where the haul goes: nothing falls on the field
            if (box == null) return;

            // the box behind the field point covers the ground passed since the last step
            float span = moved + 0.3f;
            // For example, moving 0.2 gives a span of 0.5 centred 0.1 behind the field point, so
            // the box runs from 0.15 ahead of it to 0.35 behind.
            var c = work - transform.forward * (span * 0.5f - 0.15f) + Vector3.up * 0.6f;
            // The half extents are m_halfWidth sideways, 1 up and down around a centre raised 0.6,
            // and half the span along the heading.
            int n = Physics.OverlapBoxNonAlloc(c, new Vector3(m_halfWidth, 1, span * 0.5f), _hits, transform.rotation, PickMask);
            // A plant with several colliders is cut only once per step.
            _seen.Clear();
            int did = 0; // pickables cut in this step
            for (int i = 0; i < n && did < MaxPerStep; i++) // a cart nosing into a standing crop is multi-frame work
            {
                Pickable p = _hits[i] != null ? _hits[i].GetComponentInParent<Pickable>() : null;
                if (p == null || !_seen.Add(p.GetInstanceID())) continue;
                if (!Harvest.Harvestable(p)) continue;
                Vector3 pos = p.transform.position;
                if (!PrivateArea.CheckAccess(pos, 0f, false, false)) { Tell(puller, Lang.T("ft_msg_ward")); continue; } // cutting on another's land is trespass
                FieldCrop sowing = mode == ReapMode.ReapAndSow ? Crops.ByPickable(p.gameObject) : null;

                // The catch is stored in the crate; drops that arrive later are stored by StoreLate.
                var caught = Harvest.Pick(p, puller, it => StoreLate(it, puller));
                did++;
                CutThisPass++;
                m_box.Load(); // another puller's store may have landed in the crate since ours
                GatheredThisPass += Harvest.Store(caught, box, out bool spilled);
                // a full crate warns the player, but the reaper keeps working
                if (spilled) Tell(puller, Lang.T("ft_msg_boxfull"));
                // At most one replant is queued per cut pickable and per 0.3 m spot.
                if (sowing != null && !_replant.Exists(r => r.Cut == p || Utils.DistanceXZ(r.Pos, pos) < 0.3f))
                    _replant.Add(new Replant { Crop = sowing, Cut = p, Pos = pos, Due = Time.time + 0.5f, Since = Time.time });
            }
        }

        /// Stores a drop the harvest hands over later, as long as this client still owns the cart.
        private void StoreLate(ItemDrop it, Player puller)
        {
            // this == null is Unity's test for a destroyed component, so a late drop for a removed
            // cart is not stored.
            if (this == null || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_box == null) return;
            m_box.Load();
            GatheredThisPass += Harvest.Store(new List<ItemDrop> { it }, m_box.GetInventory(), out bool spilled);
            if (spilled) Tell(puller, Lang.T("ft_msg_boxfull"));
        }

        // Sowing runs between the pulls as well: a cart halted after a cut would otherwise
        // sit on undone plots until someone pulled it along again. The last puller's client is
        // the one driving it.
        protected override void OnTick(Player puller) => SowDue(puller);

        private void SowDue(Player puller)
        {
            for (int k = _fresh.Count - 1; k >= 0 && _fresh.Count > 64; k--) _fresh.RemoveAt(0); // keep at most 64 fresh plantings
            if (_replant.Count == 0 || puller == null) return;
            Inventory box = m_box != null ? m_box.GetInventory() : null;
            for (int i = _replant.Count - 1; i >= 0; i--)
            {
                var r = _replant[i];
                // Thirty seconds after the cut an entry is dropped, however many tries are left.
                if (Time.time - r.Since > 30f) { _replant.RemoveAt(i); continue; }
                if (Time.time < r.Due) continue; // not yet: the cut crop must be gone first
                // The entry is removed before the attempt. A retry is appended at the end, so this
                // backward loop does not reach it again in the same pass.
                _replant.RemoveAt(i);
                string seed = r.Crop.Seed.m_itemData.m_shared.m_name;
                if (box == null) continue;
                // Up to 8 retries 0.5 s apart allow about 4 s of waiting for the cut plant to go.
                if (r.Cut != null && r.Cut.CanBePicked()) // the cut plant is still there: retry a few times
                { if (r.Tries < 8) _replant.Add(new Replant { Crop = r.Crop, Cut = r.Cut, Pos = r.Pos, Due = Time.time + 0.5f, Since = r.Since, Tries = r.Tries + 1 }); continue; }
                m_box.Load(); // seed availability is judged from what is really in there
                // This message uses its own throttle kind, so it does not silence the ward or
                // full-crate messages, nor they it.
                if (box.CountItems(seed) < r.Crop.SeedAmount) { Tell(puller, "seed", Lang.T("ft_msg_noseed_for", Localization.instance.Localize(r.Crop.Seed.m_itemData.m_shared.m_name)), 6f); continue; }
                Vector3 pos = r.Pos;
                // a neighbouring cut may already have replanted over this hole
                if (_fresh.Exists(f => Utils.DistanceXZ(f, pos) < 0.3f)) continue;
                // The check may move pos, but a retry starts again from r.Pos.
                string why = Crops.WhyNotReplant(r.Crop, ref pos);
                // Besides a ward refusal, only blocked plots are retried, up to 4 times. Any other
                // reason drops the entry.
                if (why != null)
                {
                    if (why == "ward") Tell(puller, Lang.T("ft_msg_ward")); // trespass: report it, never move the seed to another plot
                    else if (why.StartsWith("blocked", StringComparison.Ordinal) && r.Tries < 4) _replant.Add(new Replant { Crop = r.Crop, Cut = r.Cut, Pos = r.Pos, Due = Time.time + 0.5f, Since = r.Since, Tries = r.Tries + 1 }); // the plot may clear in a moment: retry
                    continue;
                }
                box.RemoveItem(seed, r.Crop.SeedAmount); // removed before sowing: a later failure must not copy the crop
                bool fx = Time.time >= _nextEffect;
                if (fx) _nextEffect = Time.time + 0.3f; // throttled: a batch must not blink
                Crops.Sow(r.Crop, pos, puller, fx);
                // This is the position actually sown, so the 0.3 m hole check compares against
                // real plantings.
                _fresh.Add(pos);
                ResownThisPass++;
                puller.RaiseSkill(FarmingToolsPlugin.SkillType, 1f);
            }
        }

        private void Update()
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            // Between the pulls: the last puller's client drives the sowing, only while
            // nobody is pulling the cart.
            if (_replant.Count > 0 && m_nview.IsOwner() && LocalPuller() == null && _sower != null && _sower == Player.m_localPlayer)
                SowDue(_sower);

            bool working = Reaping != ReapMode.Off;
            _lift = Mathf.MoveTowards(_lift, working ? 0f : 1f, Time.deltaTime * 2f);
            if (m_cutterFrame != null) m_cutterFrame.localRotation = Quaternion.Euler(-14f * _lift, 0, 0); // raised while off

            // reel follows the forward movement, locally only (no ZDO traffic for a spin); driving backwards the blades turn the other way
            if (m_reel != null)
            {
                // The position is tracked every frame, also while off, so switching on does not
                // spin the reel for the distance travelled in the meantime.
                Vector3 step = transform.position - _lastPos;
                _lastPos = transform.position;
                float v = Time.deltaTime > 0f ? Vector3.Dot(step, transform.forward) / Time.deltaTime : 0f;
                // A reel of radius 0.3 turns distance/0.3 radians, sped up 1.3 times, so 0.3 m
                // forward gives about 74 degrees.
                if (working) _reelSpin += v * Time.deltaTime / 0.3f * Mathf.Rad2Deg * 1.3f;
                m_reel.localRotation = Quaternion.Euler(_reelSpin, 0, 0);
            }
        }

        public override string HoverLines()
        {
            ReapMode m = Reaping;
            string mode = Lang.T(m == ReapMode.ReapAndSow ? "ft_reap_sow" : m == ReapMode.Reap ? "ft_reap_on" : "ft_reap_off");
            string line = Lang.T("ft_hover_hitch") + "\n" + Lang.T("ft_hover_reap", mode);
            if (m == ReapMode.ReapAndSow) line += "\n" + SeedLine();
            return line;
        }

        private string SeedLine()
        {
            Inventory inv = m_box != null ? m_box.GetInventory() : null;
            // At most three seed kinds are listed, with stacks of the same name summed.
            var shown = new List<string>();
            if (inv != null)
                foreach (var g in inv.GetAllItems().Where(it => it.m_dropPrefab != null && Crops.BySeed(it.m_dropPrefab.name) != null)
                    .GroupBy(it => it.m_shared.m_name).Take(3))
                    shown.Add(Localization.instance.Localize(g.Key) + " " + g.Sum(it => it.m_stack));
            return shown.Count > 0 ? Lang.T("ft_hover_seedbox", string.Join(", ", shown)) : Lang.T("ft_hover_noseedbox");
        }
    }
}
