using FarmingTools.Core;
using HarmonyLib;
using UnityEngine;

namespace FarmingTools.Gameplay;

/// <summary>
/// A plough: when lowered, cultivates the ground under its shares as it is
/// pulled along. The cultivation is the game's own tilling operation, scoped
/// to the share.
/// </summary>
public class Plough : Implement
{
    public Transform m_shareFrame;        // lowered/lifted with the mode for the eye
    public float[] m_shares = { -0.5f, 0.5f };

    public const int Lifted = 0;
    public const int Lowered = 1;

    private const float RecoverStamina = 10f;

    protected override int DefaultMode => Lifted;
    protected override int NextMode(int mode) => mode == Lowered ? Lifted : Lowered;

    private bool _tired;
    private float _sinceOp;
    private float _nextEffect;
    private float _lift;

    public const string OpName = "ft_plough_cultivate";
    public const float ShareRadius = 1f;

    private static TerrainOp _vanillaOp;
    private static TerrainOp _op;
    private static EffectList _opEffect;

    internal static TerrainOp CultivateOp
    {
        get
        {
            // Cached after the first hit; while nothing matches, the search runs again on each
            // access.
            if (_vanillaOp != null) return _vanillaOp;
            var cultivator = Pieces.FindPrefab("Cultivator");
            var table = cultivator != null ? cultivator.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (table != null)
            {
                foreach (var p in table.m_pieces)
                {
                    if (p == null) continue;
                    var op = p.GetComponentInChildren<TerrainOp>(true);
                    // Only a piece whose operation both cultivates and clears paint counts as the
                    // tilling source; its place effect doubles as the plough's effect.
                    if (op != null && op.m_settings.m_paintType == TerrainModifier.PaintType.Cultivate && op.m_settings.m_paintCleared)
                    {
                        _vanillaOp = op;
                        _opEffect = p.GetComponent<Piece>()?.m_placeEffect;
                        break;
                    }
                }
            }
            return _vanillaOp;
        }
    }

    /// Cultivation operation scoped to the share: a copy of the game's own
    /// settings, with the paint radius set to the share's and the other radii
    /// scaled with it.
    internal static TerrainOp ShareOp
    {
        get
        {
            if (_op != null) return _op;
            var src = CultivateOp;
            if (src == null) return null;
            var go = new GameObject(OpName);
            // Kept inactive and kept across scene loads: it serves only as a template for
            // instances, and the cached _op must stay valid.
            go.SetActive(false);
            Object.DontDestroyOnLoad(go);
            _op = go.AddComponent<TerrainOp>();
            // The settings are cloned rather than shared, so shrinking the radii never alters the
            // game's own cultivator operation.
            var s = (TerrainOp.Settings)typeof(object).GetMethod("MemberwiseClone",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(src.m_settings, null);
            // Scale for the other radii, clamped so a near-zero source paint radius cannot blow
            // them up; a source radius of 3 gives wf 0.333, so a smooth radius of 4.5 becomes 1.5.
            float wf = 1f / Mathf.Max(0.1f, s.m_paintRadius);
            s.m_paintRadius = ShareRadius;
            s.m_smoothRadius *= wf;
            s.m_levelRadius *= wf;
            s.m_raiseRadius *= wf;
            _op.m_settings = s;
            FarmingToolsPlugin.Log.LogInfo($"Plough: share operation from {src.name} (paint r {src.m_settings.m_paintRadius} -> {s.m_paintRadius}, smooth {s.m_smooth}/{s.m_smoothRadius:0.00}, level {s.m_level}, exp {s.m_paintExp}, strength {s.m_paintStrength})");
            // Registered by the stable hash of OpName, so an instance can be looked up by that
            // name in the operations table.
            if (ObjectDB.instance != null)
                ObjectDB.instance.m_terrainOpsByHash[OpName.GetStableHashCode()] = _op;
            return _op;
        }
    }

    /// Keeps the share operation registered whenever the game rebuilds its
    /// terrain operation table.
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.UpdateRegisters))]
    private static class RegisterShareOp
    {
        /// <summary>
        /// UpdateRegisters rebuilds the table, which would drop the entry that ShareOp added on its
        /// first access.
        /// </summary>
        private static void Postfix(ObjectDB __instance)
        {
            if (__instance == null) return;
            var op = ShareOp;
            if (op != null) __instance.m_terrainOpsByHash[OpName.GetStableHashCode()] = op;
        }
    }

    /// <summary>
    /// While lowered, cultivates under each share every few steps of travel,
    /// drawing stamina from the puller and raising its farming skill.
    /// </summary>
    protected override void OnWork(Player puller, Vector3 work, float heading, float moved)
    {
        if (Mode != Lowered) return;

        float ufit = Cfg.PloughStamina.Value * moved;
        // Once tired, the puller needs a full RecoverStamina reserve before work resumes, so the
        // plough does not flicker on and off at the edge of empty stamina.
        if (ufit > 0f && !puller.HaveStamina(_tired ? RecoverStamina : ufit + 0.5f))
        {
            _tired = true;
            Tell(puller, Lang.T("ft_msg_tired"), 4f);
            return;
        }
        _tired = false;

        bool worked = false;
        // Travel builds up across calls; one set of operations goes down per 0.6 of distance, not
        // once per frame.
        _sinceOp += moved;
        if (_sinceOp >= OpStep)
        {
            _sinceOp = 0f;
            int worked1 = 0;
            foreach (float s in m_shares)
            {
                // A share with no ground below still counts as work for stamina, even when access
                // is denied.
                if (!GroundBelow(work + transform.right * s, 1.2f, out var ground, out var rhm)) continue;
                worked = true;
                if (!PrivateArea.CheckAccess(ground) || Location.IsInsideNoBuildLocation(ground))
                {
                    Tell(puller, Lang.T("ft_msg_ward"), 4f);
                    continue;
                }
                if (Cultivate(ground, rhm)) worked1++;
            }
            if (worked1 > 0)
            {
                float r = CultivateOp != null ? CultivateOp.m_settings.m_paintRadius : 3f;
                float area = Mathf.PI * r * r;
                // The skill gain is the worked length over the painted disc area; two shares with
                // pitch 1 over 0.6 give 1.2 / (PI r²), which is about 0.042 for r = 3.
                float gain = worked1 * OpStep * Mathf.Min(2f, SharePitch);
                puller.RaiseSkill(Skills.SkillType.Farming, gain / area);
                if (Time.time >= _nextEffect && _opEffect != null)
                {
                    _nextEffect = Time.time + 0.45f;
                    _opEffect.Create(work, Quaternion.identity);
                }
            }
        }
        else worked = GroundBelow(work, 1.2f, out _, out _);

        if (worked && ufit > 0f) puller.UseStamina(ufit);
    }

    /// Distance between the two outer shares.
    private float SharePitch => m_shares.Length > 1 ? Mathf.Abs(m_shares[1] - m_shares[0]) : 2f;

    /// Distance moved between cultivation instances.
    private const float OpStep = 0.6f;

    /// Places one share operation at the ground point, unless the ground there
    /// already reads as cultivated.
    private static bool Cultivate(Vector3 ground, Heightmap hm)
    {
        var op = ShareOp;
        if (op == null) return false;
        // Both the centre and four points 0.7 out must read as cultivated before it is skipped, so
        // a partly tilled patch still gets painted.
        if (hm.IsCultivated(ground) && IsCultivatedAround(ground, 0.7f)) return false;
        var inst = Object.Instantiate(op.gameObject, ground, Quaternion.identity);
        inst.name = OpName;
        inst.SetActive(true);
        return true;
    }

    /// The four points at distance r around the centre read as cultivated.
    private static bool IsCultivatedAround(Vector3 c, float r)
    {
        for (int i = 0; i < 4; i++)
        {
            var p = c + new Vector3(i == 1 ? -r : i == 0 ? r : 0f, 0f, i == 3 ? -r : i == 2 ? r : 0f);
            var h = Heightmap.FindHeightmap(p);
            if (h == null || !h.IsCultivated(p)) return false;
        }
        return true;
    }

    private void Update()
    {
        if (m_shareFrame == null || m_nview == null || !m_nview.IsValid()) return;
        float raised = Mode == Lowered ? 0f : 1f;
        // The frame eases between lowered (0) and raised (1) over about 0.4 s.
        _lift = Mathf.MoveTowards(_lift, raised, Time.deltaTime * 2.5f);
        m_shareFrame.localRotation = Quaternion.Euler(28f * _lift, 0f, 0f);
    }

    public override string HoverLines() =>
        Lang.T("ft_hover_hitch") + "\n" +
        (Mode == Lowered ? Lang.T("ft_hover_plough_lift") : Lang.T("ft_hover_plough_lower"));
}
