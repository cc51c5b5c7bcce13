using System;
using System.Collections.Generic;
using FarmingTools.Core;
using UnityEngine;

namespace FarmingTools.Gameplay
{
    /// <summary>
    /// One field machine, pulled like a cart.
    ///
    /// Work happens only on the client that owns the machine and whose own player is pulling it; that client
    /// runs every tick of upkeep and work. Nobody pulling means nothing happens.
    /// </summary>
    public abstract class Implement : MonoBehaviour
    {
        protected ZNetView m_nview;
        protected Vagon m_vagon;
        protected Container m_box;
        protected abstract int DefaultMode { get; }
        protected abstract int NextMode(int mode);
        protected abstract void OnWork(Player puller, Vector3 work, float heading, float moved);

        /// <summary>Every setting and every stock line, for the hover window.</summary>
        public abstract string HoverLines();

        public float m_workBack = 0.9f;       // how far behind the machine the work happens
        public float m_halfWidth = 1f;
        public Vector3 m_centerOfMass = new Vector3(0f, 0.55f, 0.4f);

        protected virtual void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_vagon = GetComponent<Vagon>();
            m_box = GetComponentInChildren<Container>(true);
            if (m_nview == null || m_nview.GetZDO() == null)
            {
                enabled = false;
                return;
            }
            m_nview.Register<int>(Keys.RpcSetMode, RPC_SetMode);

            var rb = GetComponent<Rigidbody>();
            if (rb != null)
                rb.centerOfMass = m_centerOfMass;
        }

        public int Mode => m_nview != null && m_nview.IsValid()
            ? m_nview.GetZDO().GetInt(Keys.Mode, DefaultMode)
            : DefaultMode;

        /// <summary>Which way the machine faces, in degrees.</summary>
        public float Heading
        {
            get
            {
                var f = transform.forward;
                return Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            }
        }

        // ----- who is working -----

        /// <summary>Asks the owner to step the machine to its next mode.</summary>
        public void SwitchMode()
        {
            if (m_nview == null || !m_nview.IsValid())
                return;
            // Only where this player may build.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
                return;
            m_nview.InvokeRPC(Keys.RpcSetMode, NextMode(Mode));
        }

        private void RPC_SetMode(long sender, int mode)
        {
            // Only the owner writes the mode, so the stored value has a single writer.
            if (!m_nview.IsOwner())
                return;
            // While attached, only the owner's own client may change it.
            if (m_vagon != null && m_vagon.IsAttached() && sender != ZDOMan.GetSessionID())
                return;
            m_nview.GetZDO().Set(Keys.Mode, mode);
            OnModeChanged(mode);
        }

        protected virtual void OnModeChanged(int mode) { }

        /// <summary>The attached character running this cart, if it is this client's player — any other peer's pull is theirs.</summary>
        public Player LocalPuller()
        {
            // Any missing link in the joint chain means no puller.
            if (m_vagon == null || m_vagon.m_attachJoin == null || ((Joint)m_vagon.m_attachJoin).connectedBody == null)
                return null;
            var p = ((Joint)m_vagon.m_attachJoin).connectedBody.GetComponent<Player>();
            return p != null && p == Player.m_localPlayer ? p : null;
        }

        /// <summary>Where the machine is working: behind the cart.</summary>
        public Vector3 WorkCenter => transform.TransformPoint(new Vector3(0f, 0f, -m_workBack));

        // ----- running -----

        private Vector3 _lastWork;
        private float _nextIgnore;
        private bool _tracking;

        private void FixedUpdate()
        {
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                StopTracking();
                return;
            }

            // Only this client's own pulling player works it.
            var puller = LocalPuller();
            // A tipped cart does no work.
            if (puller == null || puller.IsDead() || transform.up.y < 0.5f)
            {
                StopTracking();
                return;
            }

            if (Time.time >= _nextIgnore)
            {
                // Plant colliders are rescanned at most four times a second.
                _nextIgnore = Time.time + 0.25f;
                IgnorePlants();
            }

            // Upkeep first, every tick, whether the machine moves or not.
            try { OnTick(puller); }
            catch (Exception e) { FarmingToolsPlugin.Log.LogWarning($"{name}: tick failed: {e}"); }

            var work = WorkCenter;
            if (!_tracking)
            {
                _tracking = true;
                _lastWork = work;
                // The first tick only sets the anchor, so work starts from here with no jump.
                OnStart(puller);
                return;
            }

            // How far the work point moved along the heading.
            var heading = transform.forward;
            heading.y = 0;
            heading.Normalize();
            var moved = work - _lastWork;
            moved.y = 0;
            var along = Vector3.Dot(moved, heading); // positive forward, negative back

            // A jump: re-anchor without working across it.
            if (moved.magnitude > 3f)
            {
                _lastWork = work;
                return;
            }
            // Standing still or backing up does no work.
            if (along < 0.04f)
            {
                // Backing up far enough re-anchors.
                if (along < -0.2f)
                    _lastWork = work;
                return;
            }
            // Only movement that did some work moves the anchor forward.
            _lastWork = work;

            // Moved is never below 0.02, so work always gets a positive distance.
            try { OnWork(puller, work, Heading, Mathf.Max(0.02f, along)); }
            catch (Exception e) { FarmingToolsPlugin.Log.LogWarning($"{name}: field work failed: {e}"); }
        }

        private void StopTracking()
        {
            if (!_tracking)
                return;
            _tracking = false;
            try { OnStop(); }
            catch (Exception e) { FarmingToolsPlugin.Log.LogWarning($"{name}: stop failed: {e.Message}"); }
        }

        /// <summary>
        /// Plants and harvestables near the machine stop colliding with its own solid colliders, so it can
        /// drive over the field.
        /// </summary>
        private readonly HashSet<int> _ignored = new HashSet<int>();
        private UnityEngine.Collider[] _own;
        private static readonly Collider[] _near = new Collider[256];
        private static int _plantMask;
        private void IgnorePlants()
        {
            if (_plantMask == 0)
                _plantMask = LayerMask.GetMask("piece_nonsolid", "item", "Default_small", "Default");
            // The machine's own colliders are gathered once, on first use.
            if (_own == null)
                _own = GetComponentsInChildren<Collider>(true);
            // Once the seen set passes 4000 it is cleared, and colliders met again are ignored
            // again, which is harmless.
            if (_ignored.Count > 4000)
                _ignored.Clear();

            // The buffer holds at most 256 hits; any beyond that are taken on a later scan.
            var n = Physics.OverlapSphereNonAlloc(transform.position, 4f, _near, _plantMask);
            for (int i = 0; i < n; i++)
            {
                var col = _near[i];
                // A collider is marked as seen before the plant check, so colliders that are not
                // plants are not checked again.
                if (col == null || !_ignored.Add(col.GetInstanceID()))
                    continue;
                if (col.GetComponentInParent<Plant>() == null && col.GetComponentInParent<Pickable>() == null)
                    continue;
                var own = _own;
                foreach (var c in own)
                    if (c != null && !c.isTrigger)
                        Physics.IgnoreCollision(c, col, true);
            }
        }

        protected virtual void OnStart(Player puller) { }
        /// <summary>Every tick while the machine has an owner, working or not — what keeps it fed.</summary>
        protected virtual void OnTick(Player puller) { }
        protected virtual void OnStop() { }

        protected void Tell(Player p, string text, float every = 4f)
        {
            if (p == null || Time.time < _nextMessage)
                return;
            _nextMessage = Time.time + every;
            p.Message(MessageHud.MessageType.Center, text);
        }
        private float _nextMessage;

        /// <summary>The cart's own name, as the hover window draws it.</summary>
        public string HoverName => m_vagon != null ? m_vagon.m_name : name;

        /// <summary>
        /// The terrain under <paramref name="p"/> within <paramref name="maxDrop"/>. False when there is none
        /// or it lies under water.
        /// </summary>
        protected static bool GroundBelow(Vector3 p, float maxDrop, out Vector3 ground, out Heightmap hm)
        {
            ground = p;
            hm = null;
            // Cast from a little above the point so ground slightly higher is still found.
            if (Physics.Raycast(p + Vector3.up * 0.6f, Vector3.down, out var hit, maxDrop + 0.6f, TerrainMask))
            {
                hm = hit.collider.GetComponent<Heightmap>();
                ground = hit.point;
            }
            return hm != null && ground.y >= ZoneSystem.instance.m_waterLevel - 0.1f;
        }

        private static int TerrainMask
            => _terrainMask != 0 ? _terrainMask : _terrainMask = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
        private static int _terrainMask;
    }
}
