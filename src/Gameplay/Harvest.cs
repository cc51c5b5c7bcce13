using System;
using System.Collections.Generic;
using FarmingTools.Core;
using HarmonyLib;
using UnityEngine;

namespace FarmingTools.Gameplay
{
    /// <summary>
    /// Harvesting for the tools, through <see cref="Pickable.Interact"/> so drops are rolled as for a player.
    /// When the plant is owned here its drops are caught as the game creates them; otherwise drops that appear
    /// near the plant shortly after are taken over and handed to the tool.
    /// </summary>
    internal static class Harvest
    {
        private struct Waiting
        {
            public Vector3 Pos;
            public float Since, Until;
            public Action<ItemDrop> Sink;
        }

        private static readonly List<Waiting> _waiting = new List<Waiting>();
        private static readonly HashSet<int> _handed = new HashSet<int>(); // already handed over, so not taken twice
        private static List<ItemDrop> _catch; // set while the game builds the drops

        /// <summary>
        /// Harvests one plant the way the player would. When the plant is owned here, returns the drops it made
        /// right away; otherwise drops that later appear where it stood are handed to <paramref name="late"/>.
        /// </summary>
        public static List<ItemDrop> Pick(Pickable p, Player picker, Action<ItemDrop> late)
        {
            var now = new List<ItemDrop>();
            if (p == null || picker == null || !p.CanBePicked())
                return now;

            // Ownership is read before Interact, which may destroy the plant or change its owner.
            bool direct = p.m_nview.IsOwner();
            // The catch list is set only while Interact runs; the finally clears it even if
            // Interact throws.
            _catch = direct ? now : null;
            try
            {
                p.Interact(picker, false, false);
            }
            finally
            {
                _catch = null;
            }

            // When the plant happens to live here the drops were caught directly, and that is all there is.
            if (!direct && late != null)
                _waiting.Add(new Waiting { Pos = p.transform.position, Since = Time.time, Until = Time.time + ArrivalLimit, Sink = late });
            return now;
        }

        private const float ArrivalLimit = 3f;

        /// <summary>
        /// Takes every drop that appears close to a point a remote harvest was asked at, once it is owned here,
        /// and hands it to that harvest's sink.
        /// </summary>
        public static void Update()
        {
            if (_waiting.Count == 0)
            {
                // Once nothing is waiting the handed set is emptied.
                if (_handed.Count > 0)
                    _handed.Clear();
                return;
            }

            for (int i = _waiting.Count - 1; i >= 0; i--)
            {
                var w = _waiting[i];
                foreach (var d in ItemDrop.s_instances)
                {
                    if (d == null || _handed.Contains(d.GetInstanceID()))
                        continue;
                    // Drops must be no older than the request, with 0.05 s to spare, and within
                    // 1.5 m across the ground.
                    if (d.m_spawnTime < w.Since - 0.05f || Utils.DistanceXZ(d.transform.position, w.Pos) > 1.5f)
                        continue;

                    var nv = d.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid())
                        continue;
                    if (!nv.IsOwner())
                    {
                        // Ownership is asked for and the drop is tried again on a later Update; it
                        // is not marked until it is owned.
                        d.RequestOwn();
                        continue;
                    }

                    // Marked before the sink runs: storing a drop destroys it.
                    _handed.Add(d.GetInstanceID());
                    try { w.Sink(d); }
                    catch (Exception e) { FarmingToolsPlugin.Log.LogWarning("Harvest: " + e.Message); }
                }

                // The entry stays the full three seconds even after it has caught something, since
                // more drops may follow.
                if (Time.time > w.Until)
                    _waiting.RemoveAt(i);
            }
        }

        /// <summary>Takes every drop the pick spawned into an inventory. Returns how many items went in.</summary>
        public static int Store(List<ItemDrop> items, Inventory inv, out bool full)
        {
            int n = 0;
            full = false;
            foreach (var item in items)
            {
                if (item == null)
                    continue;
                var nv = item.GetComponent<ZNetView>();
                // Only drops owned here can be destroyed from this client.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) // somebody else's machine keeps its own
                    continue;

                item.Load();
                // The stack is read before AddItem, which may merge the item away.
                int count = item.m_itemData.m_stack;
                // A drop that does not fit stays on the ground and marks the inventory full; the
                // drops after it are still tried.
                if (!inv.CanAddItem(item.m_itemData) || !inv.AddItem(item.m_itemData))
                {
                    full = true;
                    continue;
                }
                n += count;
                ZNetScene.instance.Destroy(item.gameObject);
            }
            return n;
        }

        public static bool Harvestable(Pickable p)
            => p != null && p.m_harvestable && p.m_nview != null && p.m_nview.IsValid() && p.CanBePicked();

        /// <summary>
        /// Collects each drop as the game creates it while a local pick is running.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.OnCreateNew), new[] { typeof(ItemDrop), typeof(bool) })]
        private static class CatchDrops
        {
            private static void Postfix(ItemDrop item)
            {
                if (_catch != null && item != null)
                    _catch.Add(item);
            }
        }
    }
}
