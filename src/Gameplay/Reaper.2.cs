using System.Collections.Generic;
using FarmingTools.Core;
using UnityEngine;

namespace FarmingTools.Gameplay;

/// <summary>
/// A reaper: lowers its cutter and cuts ripe crops into its crate as it is
/// pulled along; optionally sows each cut's seed from the crate straight back in.
/// </summary>
public class Reaper : Implement
{
    public Transform m_cutterFrame;
    public Transform m_reel;             // the reel, spun per metre travelled

    private const int MaxPerStep = 8;

    protected override int DefaultMode => (int)ReapMode.Off;
    protected override int NextMode(int mode) =>
        (ReapMode)mode switch { ReapMode.Reap => 1, ReapMode.ReapAndSow => 2, _ => 0 };

    /// <summary>
    /// Out-of-range modes read as Reap rather than Off.
    /// </summary>
    public ReapMode Reaping => Mode < 0 || Mode > 2 ? ReapMode.Reap : (ReapMode)Mode;

    public int CutThisPass { get; private set; }
    public int GatheredThisPass { get; private set; }
    public int ResownThisPass { get; private set; }

    private static int _pickMask;
    private static int PickMask => _pickMask != 0 ? _pickMask :
        (_pickMask = LayerMask.GetMask("piece_nonsolid", "item", "Default_small", "Default", "piece"));

    /// A cut crop waiting to be sown back in.
    private struct Replant { public FieldCrop Crop; public Vector3 Pos; public float Due; public int Tries; }

    private readonly List<Replant> _replant = new List<Replant>();
    private readonly List<Vector3> _fresh = new List<Vector3>();
    private readonly HashSet<int> _seen = new HashSet<int>();
    private static readonly Collider[] _hits = new Collider[128];

    private float _reelSpin;
    private float _lift;
    private float _nextEffect;
    private Vector3 _lastPos;

    protected override void OnStart(Player puller)
    {
        CutThisPass = GatheredThisPass = ResownThisPass = 0;
        m_box?.Load();
        _replant.Clear();
        _fresh.Clear();
    }

    protected override void OnWork(Player puller, Vector3 work, float heading, float moved)
    {
        var reaping = Reaping;
        if (reaping == ReapMode.Off) return;
        var inv = m_box != null ? m_box.GetInventory() : null;
        if (inv == null) return;

        // Pickables at the cutter head.
        float reach = moved + 0.3f;
        // The box starts 0.15 ahead of the work point and reaches back over this step's travel
        // plus 0.3, so gaps between frames are still covered.
        var at = work - transform.forward * (reach / 2 - 0.15f) + Vector3.up * 0.6f;
        int n = Physics.OverlapBoxNonAlloc(at, new Vector3(m_halfWidth, 1.0f, reach / 2), _hits, transform.rotation, PickMask);
        _seen.Clear();
        int cut = 0;
        // The number of cuts per step is capped at MaxPerStep; _seen stops a pickable with several
        // colliders from being cut twice.
        for (int i = 0; i < n && cut < MaxPerStep; i++)
        {
            var pickable = _hits[i] != null ? _hits[i].GetComponentInParent<Pickable>() : null;
            if (pickable == null || !_seen.Add(pickable.GetInstanceID())) continue;
            if (!Harvest.Harvestable(pickable)) continue;
            var pos = pickable.transform.position;
            if (!PrivateArea.CheckAccess(pos)) { Tell(puller, Lang.T("ft_msg_ward"), 4f); continue; }

            // The crop is looked up before picking, because the pickable may change or vanish once
            // it is picked.
            var crop = reaping == ReapMode.ReapAndSow ? Crops.ByPickable(pickable.gameObject) : null;
            var items = Harvest.Pick(pickable, puller, it => StoreLate(it, puller));
            cut++;
            CutThisPass++;
            m_box.Load(); // the crate may have changed since the cached view
            GatheredThisPass += Harvest.Store(items, inv, out bool full);
            if (full) Tell(puller, Lang.T("ft_msg_boxfull"), 4f);
            // Sowing waits half a second, so the picked plant can clear its spot first.
            if (crop != null) _replant.Add(new Replant { Crop = crop, Pos = pos, Due = Time.time + 0.5f });
        }
    }

    /// <summary>
    /// Stores drops that arrive after the pick into the crate.
    /// </summary>
    private void StoreLate(ItemDrop it, Player puller)
    {
        // This callback may fire after the reaper is destroyed or has changed owner, so it only
        // stores while this instance owns the network view.
        if (this == null || m_box == null || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_box.Load();
        GatheredThisPass += Harvest.Store(new List<ItemDrop> { it }, m_box.GetInventory(), out bool full);
        if (full) Tell(puller, Lang.T("ft_msg_boxfull"), 4f);
    }

    protected override void OnTick(Player puller)
    {
        while (_fresh.Count > 64) _fresh.RemoveAt(0);

        if (_replant.Count == 0) return;
        var inv = m_box != null ? m_box.GetInventory() : null;
        // The loop walks backwards because entries are removed and retries are appended during it;
        // appended retries are never reached in the same pass.
        for (int i = _replant.Count - 1; i >= 0; i--)
        {
            var r = _replant[i];
            if (Time.time < r.Due) continue;
            // An entry is dropped even when seed or the crate is missing, so a shortage skips that
            // spot for good.
            _replant.RemoveAt(i);
            string seed = r.Crop.Seed.m_itemData.m_shared.m_name;
            if (inv == null) continue;
            m_box.Load();
            if (inv.CountItems(seed) < r.Crop.SeedAmount) continue;
            // Defer while the spot is not free; give up after a few tries.
            var p = r.Pos;
            if (Crops.WhyNot(r.Crop, ref p, _fresh) != null)
            {
                // The spot is retried up to 3 more times, half a second apart.
                if (r.Tries < 3) _replant.Add(new Replant { Crop = r.Crop, Pos = r.Pos,
                    Due = Time.time + 0.5f, Tries = r.Tries + 1 });
                continue;
            }
            inv.RemoveItem(seed, r.Crop.SeedAmount);
            bool fx = Time.time >= _nextEffect;
            if (fx) _nextEffect = Time.time + 0.3f;
            Crops.Sow(r.Crop, p, puller, fx);
            _fresh.Add(p);
            ResownThisPass++;
            puller.RaiseSkill(Skills.SkillType.Farming, 1f);
        }
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        bool working = Reaping != ReapMode.Off;
        _lift = Mathf.MoveTowards(_lift, working ? 0f : 1f, Time.deltaTime * 2.0f);
        if (m_cutterFrame != null)
            m_cutterFrame.localRotation = Quaternion.Euler(-14f * _lift, 0f, 0f);
        if (m_reel != null)
        {
            // Speed derived from travel, so it spins when something pulls it.
            var delta = transform.position - _lastPos;
            _lastPos = transform.position;
            float speed = Time.deltaTime > 0 ? Vector3.Dot(delta, transform.forward) / Time.deltaTime : 0f;
            // The reel angle follows travel: metres over the reel radius of 0.3 gives radians,
            // times 57.29578 gives degrees, then a 1.3 overspeed factor.
            if (working) _reelSpin += speed * Time.deltaTime / 0.3f * 57.29578f * 1.3f;
            m_reel.localRotation = Quaternion.Euler(_reelSpin, 0f, 0f);
        }
    }

    public override string HoverLines()
    {
        string mode = Reaping switch
        {
            ReapMode.ReapAndSow => Lang.T("ft_reap_sow"),
            ReapMode.Reap => Lang.T("ft_reap_on"),
            _ => Lang.T("ft_reap_off")
        };
        return Lang.T("ft_hover_hitch") + "\n" + Lang.T("ft_hover_reap", mode);
    }
}
