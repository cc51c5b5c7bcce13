using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FarmingTools.Gameplay
{
    /// <summary>
    /// The plough: a share dragged through the soil. Two modes on the use hold:
    /// lifted and lowered (cultivate); the share frame lifts accordingly.
    ///
    /// While lowered and moving, the ground under each share is cultivated with a copy of
    /// the game's own cultivate operation, narrowed to the share's radius. Ground that is
    /// already cultivated all around is skipped.
    /// </summary>
    public class Plough : Implement
    {
        public Transform m_shareFrame;                  // the beam bracket, eased up and down
        public float[] m_shares = { -0.5f, 0.5f };      // share lines, metres sideways from the centre
        public const int Lifted = 0, Lowered = 1;
        private const float RecoverStamina = 10f; // stamina needed to start again after running out

        protected override int DefaultMode => Lifted; // a new cart starts lifted
        /// <summary>
        /// Any value other than Lowered, unknown ones included, moves to Lowered.
        /// </summary>
        protected override int NextMode(int mode) { return mode == Lowered ? Lifted : Lowered; }

        private bool _tired;   // had to stop behind the cart: regains only to the recover level
        private float _lift;

        #region operation

        private float _sinceOp;      // metres travelled since the last cultivation step
        private const float OpStep = 0.6f;
        private float _nextEffect;

        public const string OpName = "ft_plough_cultivate"; // registered in ObjectDB's terrain operations
        public const float ShareRadius = 1f;                // paint radius of one share
        private static TerrainOp _vanillaOp;                 // the game's own cultivate operation
        private static TerrainOp _op;
        private static EffectList _opEffect;

        /// The vanilla cultivate operation, read from the Cultivator piece: paint type, smooth
        /// amount and cultivate vegetation clear are whatever the game does it.
        internal static TerrainOp CultivateOp
        {
            get
            {
                // The operation is cached once found. While nothing is found, the search runs
                // again on every read.
                if (_vanillaOp != null) return _vanillaOp;
                var cultivator = Pieces.FindPrefab("Cultivator");
                PieceTable table = cultivator != null ? cultivator.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
                if (table != null) foreach (var go in table.m_pieces)
                {
                    if (go == null) continue;
                    TerrainOp op = go.GetComponentInChildren<TerrainOp>(true);
                    // The first piece that both cultivates and clears is taken.
                    if (op != null && op.m_settings.m_paintType == TerrainModifier.PaintType.Cultivate && op.m_settings.m_paintCleared)
                    {
                        _vanillaOp = op;
                        _opEffect = go.GetComponent<Piece>()?.m_placeEffect;
                        break;
                    }
                }
                return _vanillaOp;
            }
        }

        internal static TerrainOp ShareOp
        {
            get
            {
                if (_op != null) return _op;
                TerrainOp cultivate = CultivateOp;
                if (cultivate == null) return null;
                var go = new GameObject(OpName);
                // The object is made inactive before the component is added, so the template's
                // Awake never runs. Only the clones activated in Cultivate run it.
                go.SetActive(false);
                Object.DontDestroyOnLoad(go);
                _op = go.AddComponent<TerrainOp>();
                // MemberwiseClone makes a shallow copy, so narrowing it leaves the Cultivator's
                // own settings unchanged.
                TerrainOp.Settings s = (TerrainOp.Settings)typeof(object).GetMethod("MemberwiseClone",
                    BindingFlags.NonPublic | BindingFlags.Instance).Invoke(cultivate.m_settings, null);
                // the same cultivation strength and profile as the vanilla hoe, over the
                // share's own, narrower width; the other radii scaled by the same factor
                float scale = 1f / Mathf.Max(0.1f, s.m_paintRadius);
                // For example, a paint radius of 2 gives a scale of 0.5, and a smooth radius of 3
                // becomes 1.5. The ratios hold because ShareRadius is 1. The floor of 0.1 keeps a
                // zero radius from dividing by zero.
                s.m_paintRadius = ShareRadius;
                s.m_smoothRadius *= scale;
                s.m_levelRadius *= scale;
                s.m_raiseRadius *= scale;
                _op.m_settings = s;
                FarmingToolsPlugin.Log.LogInfo($"Plough: share operation from {cultivate.name} (paint r {cultivate.m_settings.m_paintRadius} -> {s.m_paintRadius}, smooth {s.m_smooth}/{s.m_smoothRadius:0.00}, level {s.m_level}, exp {s.m_paintExp}, strength {s.m_paintStrength})");
                // It is registered here when ObjectDB already exists, and the Postfix below covers
                // registry rebuilds.
                if (ObjectDB.instance != null) ObjectDB.instance.m_terrainOpsByHash[OpName.GetStableHashCode()] = _op;
                return _op;
            }
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.UpdateRegisters))] // registry is rebuilt on reload
        private static class RegisterShareOp
        {
            private static void Postfix(ObjectDB __instance)
            {
                if (__instance == null) return;
                TerrainOp op = ShareOp;
                if (op != null) __instance.m_terrainOpsByHash[OpName.GetStableHashCode()] = op;
            }
        }

        protected override void OnWork(Player puller, Vector3 work, float heading, float moved)
        {
            if (Mode != Lowered) return;
            // stamina is spent per metre worked, and only over ground that can be worked
            float cost = Cfg.PloughStamina.Value * moved;
            // a farmer short of stamina stops ploughing until the recover level is back
            if (cost > 0f && !puller.HaveStamina(_tired ? RecoverStamina : cost + 0.5f))
            {
                // Once tired, the puller needs the full RecoverStamina, not just this step's cost
                // plus 0.5, before work resumes.
                _tired = true;
                Tell(puller, Lang.T("ft_msg_tired"));
                return;
            }
            _tired = false;
            bool anyTerrain = false;

            _sinceOp += moved;
            if (_sinceOp >= OpStep)
            {
                // The counter is reset to zero, not reduced by OpStep, so travel past the step is
                // dropped: 0.7 m gives one step and nothing carries over.
                _sinceOp = 0f;
                int done = 0;
                foreach (float x in m_shares)
                {
                    Vector3 p = work + transform.right * x;
                    if (!GroundBelow(p, 1.2f, out Vector3 ground, out Heightmap hm)) continue;
                    anyTerrain = true;
                    // cultivating is terrain modification: not on warded land nor in no-build locations
                    if (!PrivateArea.CheckAccess(ground, 0f, false, false) || Location.IsInsideNoBuildLocation(ground)) { Tell(puller, Lang.T("ft_msg_ward")); continue; }
                    if (Cultivate(ground, hm)) done++;
                }
                if (done > 0)
                {
                    // skill rises with the area worked, relative to the area of one hoe stroke
                    float r = CultivateOp != null ? CultivateOp.m_settings.m_paintRadius : 3f;
                    float area = Mathf.PI * r * r;
                    // For example, two shares done at a pitch of 1 give a raise of 1.2. With r at
                    // 3, or 3 as the fallback when no operation was found, the area is about 28.3,
                    // so the skill rises by about 0.042.
                    float raise = (done * OpStep) * Mathf.Min(2f, SharePitch);
                    puller.RaiseSkill(FarmingToolsPlugin.SkillType, raise / area);
                    if (Time.time >= _nextEffect && _opEffect != null)
                    {
                        _nextEffect = Time.time + 0.45f;
                        _opEffect.Create(work, Quaternion.identity);
                    }
                }
            }
            else // no step completed: still note whether there is ground under the plough for the stamina decision
            {
                // Stamina is still charged between steps, but only over ground that GroundBelow
                // accepts.
                anyTerrain = GroundBelow(work, 1.2f, out _, out _);
            }

            if (anyTerrain && cost > 0f) puller.UseStamina(cost);
        }

        /// Distance between the first two shares
        private float SharePitch => m_shares.Length <= 1 ? 2f : Mathf.Abs(m_shares[1] - m_shares[0]);

        private static bool Cultivate(Vector3 ground, Heightmap hm)
        {
            TerrainOp op = ShareOp;
            if (op == null) return false;
            // A spot is skipped only when it and the four points 0.7 m out along each axis are all
            // cultivated.
            if (hm.IsCultivated(ground) && IsCultivatedAround(ground, 0.7f)) return false; // nothing left to do here
            GameObject go = Object.Instantiate(op.gameObject, ground, Quaternion.identity);
            go.name = OpName;
            go.SetActive(true);
            return true;
        }

        private static bool IsCultivatedAround(Vector3 c, float r)
        {
            for (int i = 0; i < 4; i++)
            {
                float dx = i == 0 ? r : i == 1 ? -r : 0f;
                float dz = i == 2 ? r : i == 3 ? -r : 0f;
                Vector3 p = c + new Vector3(dx, 0f, dz);
                Heightmap hm = Heightmap.FindHeightmap(p);
                // A point with no heightmap counts as uncultivated, so the spot is worked.
                if (hm == null || !hm.IsCultivated(p)) return false;
            }
            return true;
        }

        #endregion

        private void Update()
        {
            if (m_shareFrame == null || m_nview == null || !m_nview.IsValid()) return;
            float target = Mode == Lowered ? 0f : 1f;
            // At 2.5 per second a full lift or drop takes 0.4 s. When lifted, the frame is tilted
            // 28 degrees.
            _lift = Mathf.MoveTowards(_lift, target, Time.deltaTime * 2.5f);
            m_shareFrame.localRotation = Quaternion.Euler(28f * _lift, 0f, 0f);
        }

        public override string HoverLines()
        {
            return Lang.T("ft_hover_hitch") + "\n" + (Mode == Lowered ? Lang.T("ft_hover_plough_lift") : Lang.T("ft_hover_plough_lower"));
        }
    }
}
