using System;
using System.Collections.Generic;
using UnityEngine;

namespace FarmingTools.Gameplay
{
    /// Shared behaviour for everything that is pulled by a cart: the work is done while the puller steers,
    /// and it is only done while the cart is actually moving (no field turns behind a stationary cart).
    public abstract class Implement : MonoBehaviour
    {
        public float m_workBack = 0.9f;                  // field point, this far behind the cart axle
        public float m_halfWidth = 1f;                   // work area half width, set from the prefab
        public Vector3 m_centerOfMass = new Vector3(0f, 0.55f, 0.4f);

        protected ZNetView m_nview;
        protected Vagon m_vagon;
        protected Container m_box;
        private Vector3 _lastWork;
        private readonly HashSet<int> _ignored = new HashSet<int>();
        private readonly Dictionary<string, float> _nextOf = new Dictionary<string, float>();
        private float _nextIgnore;
        private static readonly Collider[] _near = new Collider[256];
        private Collider[] _own;
        private static int _plantMask;

        protected abstract int DefaultMode { get; }
        protected abstract int NextMode(int mode); // the mode the use hold moves to
        protected abstract void OnWork(Player puller, Vector3 work, float heading, float moved);

        protected virtual void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_vagon = GetComponent<Vagon>();
            m_box = GetComponentInChildren<Container>(true);
            // Without a ZDO the component is disabled, so its FixedUpdate and the subclasses'
            // Update do not run.
            if (m_nview == null || m_nview.GetZDO() == null) { enabled = false; return; }
            m_nview.Register<int>(Keys.RpcSetMode, RPC_SetMode);
            // the prefab centre of mass sits at the middle axle, which steers nothing:
            // pulled along, nothing resisted the lateral slip and the cart drifted sideways
            Rigidbody body = GetComponent<Rigidbody>();
            if (body != null) body.centerOfMass = m_centerOfMass;
        }

        public int Mode => (m_nview != null && m_nview.IsValid()) ? m_nview.GetZDO().GetInt(Keys.Mode, DefaultMode) : DefaultMode;
        public abstract string HoverLines();

        public void SwitchMode()
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            if (!PrivateArea.CheckAccess(transform.position, 0, true, false)) return;
            m_nview.InvokeRPC(Keys.RpcSetMode, NextMode(Mode));
        }

        private void RPC_SetMode(long sender, int mode)
        {
            if (!m_nview.IsOwner()) return;
            if (m_vagon != null && m_vagon.IsAttached() && sender != ZDOMan.GetSessionID()) return; // only the puller switches a hitched cart
            m_nview.GetZDO().Set(Keys.Mode, mode);
            OnModeChanged(mode);
        }

        protected virtual void OnModeChanged(int mode) { }

        /// The player pulling this cart, if this client is the one doing it
        public Player LocalPuller()
        {
            if (m_vagon == null || m_vagon.m_attachJoin == null || m_vagon.m_attachJoin.connectedBody == null) return null;
            Player p = m_vagon.m_attachJoin.connectedBody.GetComponent<Player>();
            return (p != null && p == Player.m_localPlayer) ? p : null;
        }

        /// World position of the implement's field point
        public Vector3 WorkCenter => transform.TransformPoint(new Vector3(0, 0, -m_workBack));
        /// Compass heading the implement faces, degrees
        public float Heading { get { Vector3 f = transform.forward; return Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg; } }

        private void FixedUpdate()
        {
            // Only the owner works the field. Every other client stops tracking, so a later pull
            // re-anchors.
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) { StopTracking(); return; }
            Player p = LocalPuller();
            // An up vector with y below 0.5 means the cart is tilted more than 60 degrees, for
            // instance overturned, and then it works nothing.
            if (p == null || p.IsDead() || transform.up.y < 0.5f) { StopTracking(); return; }

            // plants and pickables must not collide with the cart: it would stop on a field row
            // and run the crops over
            if (Time.time >= _nextIgnore) { _nextIgnore = Time.time + 0.25f; IgnorePlants(); }

            // This runs every fixed step of a pull before the movement checks, so standing still
            // does not stop it. An exception is logged and the step goes on.
            try { OnTick(p); } catch (Exception e) { FarmingToolsPlugin.Log.LogWarning(name + ": tick failed: " + e); }

            Vector3 work = WorkCenter;
            if (!_tracking)
            {
                // a new pull starts here: the point on the ground being followed must not be
                // continued from wherever the previous pull stopped
                _tracking = true;
                _lastWork = work;
                OnStart(p);
                // The first step of a pull only anchors, and no work is done until the next one.
                return;
            }
            Vector3 fwd = transform.forward; fwd.y = 0; fwd.Normalize();
            Vector3 d = work - _lastWork; d.y = 0;
            // Only travel along the heading counts. A step of 0.3 sideways and 0.4 forward gives
            // 0.4, and sideways drift works nothing.
            float moved = Vector3.Dot(d, fwd);

            // a jump (teleport) re-anchors without working, and driving backwards works nothing
            if (d.magnitude > 3f) { _lastWork = work; return; }
            // Below 4 cm the anchor stays where it is, so small steps add up: three fixed steps of
            // 2 cm count as one step of 6 cm rather than none.
            if (moved < 0.04f)
            {
                if (moved < -0.2f) _lastWork = work; // backed up: keep the tracked point with the ground
                return; // standing or reversing
            }
            // The anchor moves before OnWork runs, so a step that throws is not worked again on
            // the next one.
            _lastWork = work;
            try { OnWork(p, work, Heading, moved); } catch (Exception e) { FarmingToolsPlugin.Log.LogWarning(name + ": field work failed: " + e); }
        }

        private void StopTracking()
        {
            if (!_tracking) return;
            _tracking = false;
            try { OnStop(); } catch (Exception e) { FarmingToolsPlugin.Log.LogWarning(name + ": stop failed: " + e.Message); }
        }

        private void IgnorePlants()
        {
            if (_plantMask == 0) _plantMask = LayerMask.GetMask("piece_nonsolid", "item", "Default_small", "Default");
            if (_own == null) _own = GetComponentsInChildren<Collider>(true);
            // Past 4000 IDs the set is emptied, and colliders met again only get the same ignore
            // set once more.
            if (_ignored.Count > 4000) _ignored.Clear();
            int n = Physics.OverlapSphereNonAlloc(transform.position, 4f, _near, _plantMask);
            for (int i = 0; i < n; i++)
            {
                Collider c = _near[i];
                // The ID is recorded before the plant check, so colliders that are not plants are
                // also skipped on later scans until the set is cleared.
                if (c == null || !_ignored.Add(c.GetInstanceID())) continue;
                if (c.GetComponentInParent<Plant>() == null && c.GetComponentInParent<Pickable>() == null) continue;
                foreach (Collider o in _own) if (o != null && !o.isTrigger) Physics.IgnoreCollision(o, c, true);
            }
        }

        protected virtual void OnStart(Player puller) { }
        protected virtual void OnTick(Player puller) { }
        protected virtual void OnStop() { }

        /// <summary>
        /// One throttle covers all texts: within every seconds of the last message, any message is
        /// dropped.
        /// </summary>
        protected void Tell(Player p, string text, float every = 4f)
        {
            if (p == null || Time.time < _nextMessage) return;
            _nextMessage = Time.time + every;
            p.Message(MessageHud.MessageType.Center, text);
        }

        /// Per-condition message throttle: one condition's message must not silence another's.
        protected void Tell(Player p, string kind, string text, float every)
        {
            if (p == null) return;
            // The first message of a kind always shows.
            if (_nextOf.TryGetValue(kind, out float at) && Time.time < at) return;
            _nextOf[kind] = Time.time + every;
            p.Message(MessageHud.MessageType.Center, text);
        }

        private float _nextMessage;
        private bool _tracking;
        public string HoverName => m_vagon != null ? m_vagon.m_name : name;
        private static int _terrainMask;
        private static int TerrainMask => _terrainMask != 0 ? _terrainMask : _terrainMask = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");

        /// The ground under a point: a Heightmap hit, and not under water.
        protected static bool GroundBelow(Vector3 p, float maxDrop, out Vector3 ground, out Heightmap hm)
        {
            ground = p; hm = null;
            // The ray starts 0.6 above the point, so with a maxDrop of 1.2 it reaches 1.8 down and
            // still finds ground up to 0.6 above the point.
            if (Physics.Raycast(p + Vector3.up * 0.6f, Vector3.down, out RaycastHit hit, maxDrop + 0.6f, TerrainMask))
            {
                hm = hit.collider.GetComponent<Heightmap>();
                ground = hit.point;
            }
            // A hit on a piece or rock has no Heightmap and fails, though ground is still set to
            // the hit point.
            if (hm == null) return false;
            // Ground up to 0.1 below the water level still counts.
            return ground.y >= ZoneSystem.instance.m_waterLevel - 0.1f;
        }
    }
}
