using System;
using System.Collections.Generic;
using System.Linq;
using FarmingTools.Core;
using UnityEngine;

namespace FarmingTools.Gameplay
{
    /// <summary>
    /// Everything a sower needs to know about one crop, found once from the scene's prefabs rather than written down:
    /// the plant, the seed item that makes it, what it grows, and how much room it needs.
    /// </summary>
    internal static class Crops
    {
        /// <summary>
        /// Zero marks a mask not yet looked up; each mask is built on first use and kept after
        /// that.
        /// </summary>
        private static int _spaceMask, _roofMask;

        /// <summary>What would block a crop standing where the tool would leave it.</summary>
        public static int SpaceMask
        {
            get
            {
                if (_spaceMask == 0)
                    _spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
                return _spaceMask;
            }
        }

        public static int RoofMask
        {
            get
            {
                if (_roofMask == 0)
                    _roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
                return _roofMask;
            }
        }

        private static List<FieldCrop> _all;
        private static Dictionary<string, FieldCrop> _bySeed;
        private static Dictionary<int, FieldCrop> _byPickable;

        public static List<FieldCrop> All
        {
            get
            {
                // An empty list is built again on the next call, so a call made before the scene
                // exists does not leave the lookups empty for good.
                if (_all != null && _all.Count > 0)
                    return _all;

                // All three lookups are rebuilt together; BySeed and ByPickable read them only
                // after this getter has run.
                _all = new List<FieldCrop>();
                _bySeed = new Dictionary<string, FieldCrop>();
                _byPickable = new Dictionary<int, FieldCrop>();

                var scene = ZNetScene.instance;
                // With no scene yet the list stays empty and the next call tries again.
                if (scene == null)
                    return _all;

                var seen = new HashSet<string>();
                foreach (var prefab in scene.m_prefabs)
                {
                    // The first prefab of a name wins; later ones of the same name are skipped.
                    if (prefab == null || !seen.Add(prefab.name))
                        continue;

                    var plant = prefab.GetComponent<Plant>();
                    var piece = prefab.GetComponent<Piece>();
                    if (plant == null || piece == null)
                        continue;

                    // Field crops only: sown on cultivated ground, not attached to anything, not vines, and
                    // growing into something.
                    if (!plant.m_needCultivatedGround && !piece.m_cultivatedGroundOnly)
                        continue;
                    if (plant.m_attachDistance > 0 || plant.m_growRadiusVines > 0)
                        continue;
                    if (plant.m_grownPrefabs == null || plant.m_grownPrefabs.Length == 0)
                        continue;

                    // What the player pays for: exactly one seed item.
                    var cost = piece.m_resources.Where(r => r != null && r.m_resItem != null && r.m_amount > 0).ToArray();
                    // Zero or several paid items leave no single seed to sow with, so such pieces
                    // are left out.
                    if (cost.Length != 1)
                        continue;

                    // What it grows: the harvestable a mature clone carries, and the item that harvestable yields.
                    var pickable = plant.m_grownPrefabs
                        .Select(g => g != null ? g.GetComponent<Pickable>() : null)
                        .FirstOrDefault(p => p != null && p.m_itemPrefab != null);
                    if (pickable == null)
                        continue;

                    var crop = new FieldCrop
                    {
                        Prefab = prefab,
                        Name = prefab.name,
                        Hash = prefab.name.GetStableHashCode(),
                        Plant = plant,
                        Piece = piece,
                        Seed = cost[0].m_resItem,
                        SeedAmount = cost[0].m_amount,
                        Yield = pickable.m_itemPrefab.name,
                        Spacing = SpacingOf(plant)
                    };
                    // Sapling seeds, and crops that only yield their own seed back, are grown for the seed.
                    crop.ForSeed = prefab.name.StartsWith("sapling_seed", StringComparison.OrdinalIgnoreCase)
                                   || crop.Yield == crop.Seed.name;

                    _all.Add(crop);
                    foreach (var grown in plant.m_grownPrefabs)
                        if (grown != null && grown.GetComponent<Pickable>() != null)
                            _byPickable[grown.name.GetStableHashCode()] = crop;
                }

                // Ordinal name order keeps the list, and any tie below, the same on every machine.
                _all = _all.OrderBy(c => c.Name, StringComparer.Ordinal).ToList();

                // One crop per seed item; those grown for the seed are only taken when nothing else uses it.
                foreach (var c in _all.OrderBy(c => c.ForSeed ? 1 : 0))
                    if (!_bySeed.ContainsKey(c.Seed.name))
                        _bySeed[c.Seed.name] = c;

                return _all;
            }
        }

        /// <summary>The crop a seed item grows. Null for anything else.</summary>
        public static FieldCrop BySeed(string itemPrefab)
        {
            // Reading All fills the lookups first.
            if (All.Count == 0 || itemPrefab == null)
                return null;
            return _bySeed.TryGetValue(itemPrefab, out var c) ? c : null;
        }

        /// <summary>The crop a grown, harvestable plant belongs to. Null for anything else.</summary>
        public static FieldCrop ByPickable(GameObject pickable)
        {
            if (All.Count == 0 || pickable == null)
                return null;
            // The lookup uses the prefab name, so a clone such as "Foo(Clone)" finds the same crop
            // as its prefab "Foo".
            return _byPickable.TryGetValue(Utils.GetPrefabName(pickable).GetStableHashCode(), out var c) ? c : null;
        }

        /// <summary>Measures the room a plant's own colliders need — see CropSpacing.</summary>
        public static CropSpacing SpacingOf(Plant pl)
        {
            var reach = Reach(pl.gameObject, 1f);
            foreach (var grown in pl.m_grownPrefabs)
                if (grown != null)
                    reach = Mathf.Max(reach, Reach(grown, Mathf.Max(1, pl.m_maxScale)));
            // For example, a sapling reach of 0.3 and a grown reach of 0.4 at m_maxScale 1.5 gives
            // 0.6.
            return new CropSpacing(pl.m_growRadius, reach);
        }

        /// <summary>
        /// What a plant that is already there needs. A growing sapling is scaled down, so its measured reach
        /// would say it needs almost no room; what it will be is what its prefab grows into.
        /// </summary>
        private static CropSpacing RoomOf(GameObject instance, Plant plant, Pickable pick)
        {
            // The cache is keyed on the prefab name, so every instance of a prefab shares one
            // answer however large it has grown.
            var h = Utils.GetPrefabName(instance).GetStableHashCode();
            if (_roomByPrefab.TryGetValue(h, out var cached))
                return cached;

            CropSpacing room;
            var mine = pick != null ? ByPickable(instance) : null;
            if (mine != null)
                room = mine.Spacing;
            else if (plant != null)
            {
                // The prefab is measured rather than the instance, because a sapling instance is
                // still scaled down.
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(h) : null;
                var prefabPlant = prefab != null ? prefab.GetComponent<Plant>() : null;
                room = SpacingOf(prefabPlant != null ? prefabPlant : plant);
            }
            else
            {
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(h) : null;
                // Neither a plant nor a known crop: only its colliders count, with no grow radius.
                room = new CropSpacing(0, Reach(prefab != null ? prefab : instance, 1));
            }

            _roomByPrefab[h] = room;
            return room;
        }

        private static readonly Dictionary<int, CropSpacing> _roomByPrefab = new Dictionary<int, CropSpacing>();

        /// <summary>
        /// The same colliders the game collides with, measured where the game will place them: past the
        /// prefab's own transform and under its scale.
        /// </summary>
        public static float Reach(GameObject root, float scale)
        {
            float r = 0;
            int mask = SpaceMask;
            // Colliders are measured in the root's own space, so where the root happens to stand
            // in the world does not count.
            var toRoot = root.transform.worldToLocalMatrix;
            foreach (var col in root.GetComponentsInChildren<Collider>(true))
            {
                if (col == null || !col.enabled || (mask & (1 << col.gameObject.layer)) == 0)
                    continue;
                if (col.isTrigger && !Physics.queriesHitTriggers)
                    continue;

                var m = toRoot * col.transform.localToWorldMatrix;
                // The largest axis scale is used, which covers a sphere or capsule stretched
                // unevenly.
                var far = Mathf.Max(m.GetColumn(0).magnitude, Mathf.Max(m.GetColumn(1).magnitude, m.GetColumn(2).magnitude));
                float n;
                if (col is SphereCollider s)
                    n = Horizontal(m.MultiplyPoint3x4(s.center)) + s.radius * far;
                else if (col is CapsuleCollider cap)
                {
                    // Capsule direction is 0 for x, 1 for y and 2 for z; leg is how far each end
                    // sphere's centre sits from the middle.
                    var axis = cap.direction == 0 ? Vector3.right : cap.direction == 1 ? Vector3.up : Vector3.forward;
                    var leg = Mathf.Max(0, cap.height * 0.5f - cap.radius);
                    n = Mathf.Max(Horizontal(m.MultiplyPoint3x4(cap.center + axis * leg)),
                                  Horizontal(m.MultiplyPoint3x4(cap.center - axis * leg))) + cap.radius * far;
                }
                else if (col is BoxCollider box)
                    n = Corners(m, box.center, box.size);
                else if (col is MeshCollider mesh && mesh.sharedMesh != null)
                    n = Corners(m, mesh.sharedMesh.bounds.center, mesh.sharedMesh.bounds.size);
                else
                    n = 0.5f; // nothing better is known — assume half a metre rather than none.
                r = Mathf.Max(r, n);
            }
            // Reach is the horizontal distance from the root's pivot, so height does not count,
            // then multiplied by scale.
            return r * scale;
        }

        private static float Horizontal(Vector3 p) => Mathf.Sqrt(p.x * p.x + p.z * p.z);

        private static float Corners(Matrix4x4 m, Vector3 center, Vector3 size)
        {
            float far = 0;
            var e = size * 0.5f;
            for (int i = 0; i < 8; i++)
            {
                // The bits of i pick the sign on each axis, so all eight corners are visited.
                var p = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                far = Mathf.Max(far, Horizontal(m.MultiplyPoint3x4(center + p)));
            }
            return far;
        }

        /// <summary>Can this plant grow in this biome at this spot?</summary>
        public static bool GrowsIn(Plant pl, Heightmap.Biome biome, Vector3 pos)
        {
            if ((biome & pl.m_biome) == 0)
                return false;
            // The Ash Lands need heat tolerance and the Deep North and Mountain need cold
            // tolerance, except inside a shield.
            if (!pl.m_tolerateHeat && biome == Heightmap.Biome.AshLands && !ShieldGenerator.IsInsideShield(pos))
                return false;
            if (!pl.m_tolerateCold && (biome == Heightmap.Biome.DeepNorth || biome == Heightmap.Biome.Mountain) && !ShieldGenerator.IsInsideShield(pos))
                return false;
            return true;
        }

        /// <summary>
        /// 0.25 m is the offset of each side probe from the centre.
        /// </summary>
        public const float SoilInset = 0.25f;

        /// <summary>
        /// True if the ground under <paramref name="p"/> and the points around it are cultivated. A centre point
        /// alone reads a single clod in the middle of an empty bed.
        /// </summary>
        public static bool SoilGood(Heightmap hm, Vector3 p)
        {
            if (hm == null || !hm.IsCultivated(p))
                return false;
            // Probes go 0.25 m to +x, -x, +z and -z; any one on an uncultivated or missing
            // heightmap fails the spot.
            for (int i = 0; i < 4; i++)
            {
                var q = p + new Vector3(i == 0 ? SoilInset : i == 1 ? -SoilInset : 0, 0, i == 2 ? SoilInset : i == 3 ? -SoilInset : 0);
                var ht = Heightmap.FindHeightmap(q);
                if (ht == null || !ht.IsCultivated(q))
                    return false;
            }
            return true;
        }

        public const string JustSown = "next to one just sown";
        private const float LookAround = 2.5f;

        /// <summary>
        /// Everything a sower asks before standing a crop here: is it a patch of cultivated soil, under open
        /// sky, with nothing already growing close enough to choke it. Null means yes.
        /// </summary>
        public static string WhyNot(FieldCrop crop, ref Vector3 pos, IList<Vector3> fresh = null)
        {
            var place = WhyNotHere(crop, ref pos);
            if (place != null)
                return place;

            if (fresh != null)
            {
                // Against the crops sown in this same pass.
                var gap = CropRoom.MinDistance(crop.Spacing, crop.Spacing);
                foreach (var f in fresh)
                    if (Utils.DistanceXZ(f, pos) < gap - 0.01f)
                        return JustSown;
            }

            // Against what is already there.
            foreach (var col in Physics.OverlapSphere(pos, crop.Spacing.GrowRadius + LookAround, SpaceMask))
            {
                if (col == null || (col.isTrigger && !Physics.queriesHitTriggers))
                    continue;
                // Plants and known crops are judged by the room both need; anything else only blocks within
                // the grow radius.
                var other = col.GetComponentInParent<Plant>();
                // A harvestable is looked for only when no Plant sits above the collider.
                var harvest = other == null ? col.GetComponentInParent<Pickable>() : null;
                if (other == null && (harvest == null || ByPickable(harvest.gameObject) == null))
                {
                    if (Vector3.Distance(col.ClosestPoint(pos), pos) < crop.Spacing.GrowRadius)
                        return "blocked by " + col.name;
                    continue;
                }
                var room = other != null ? RoomOf(other.gameObject, other, harvest) : RoomOf(harvest.gameObject, null, harvest);
                var gap = CropRoom.MinDistance(crop.Spacing, room) - 0.01f;
                if (Utils.DistanceXZ((other != null ? other.transform : harvest.transform).position, pos) < gap)
                    return "too close to " + Utils.GetPrefabName(other != null ? other.gameObject : harvest.gameObject);
            }

            return null;
        }

        /// <summary>
        /// The reaper's check before it sows a cut crop back on its own spot: the place checks of WhyNot, but not
        /// the room of the crops around, which were spaced when the field was laid out. "blocked by ..." while
        /// something still stands within the crop's grow radius, the cut plant included.
        /// </summary>
        public static string WhyNotReplant(FieldCrop crop, ref Vector3 pos)
        {
            var place = WhyNotHere(crop, ref pos);
            if (place != null)
                return place;
            foreach (var col in Physics.OverlapSphere(pos, crop.Spacing.GrowRadius, SpaceMask))
            {
                if (col == null || (col.isTrigger && !Physics.queriesHitTriggers))
                    continue;
                if (Vector3.Distance(col.ClosestPoint(pos), pos) < crop.Spacing.GrowRadius)
                    return "blocked by " + col.name;
            }
            return null;
        }

        /// <summary>Where a crop may stand at all: ground above water, good soil, biome, no ward, no build zone, open sky.</summary>
        private static string WhyNotHere(FieldCrop crop, ref Vector3 pos)
        {
            if (crop == null)
                return "no crop";
            var hm = Heightmap.FindHeightmap(pos);
            if (hm == null)
                return "no ground";

            // This writes through the ref, so the caller gets the spot snapped to the ground even
            // when it is rejected further down.
            pos.y = ZoneSystem.instance.GetGroundHeight(pos);
            if (pos.y < ZoneSystem.instance.m_waterLevel - 0.1f)
                return "under water";
            // Only cultivated soil takes a seed.
            if (!SoilGood(hm, pos))
                return "not cultivated";

            var biome = hm.GetBiome(pos);
            if (!GrowsIn(crop.Plant, biome, pos))
                return "wrong biome";
            // This check applies only when the piece itself limits where it may stand; None means
            // it has no such limit.
            if (crop.Piece.m_onlyInBiome != Heightmap.Biome.None && (hm.GetBiome(pos) & crop.Piece.m_onlyInBiome) == 0)
                return "wrong biome";

            if (!PrivateArea.CheckAccess(pos, 0f, false, false))
                return "ward";
            if (Location.IsInsideNoBuildLocation(pos))
                return "no build zone";
            // The ray starts 5 cm up so the ground it stands on is not counted as a roof.
            if (Physics.Raycast(pos + Vector3.up * 0.05f, Vector3.up, 100f, RoofMask))
                return "no sky";
            return null;
        }

        /// <summary>
        /// Places the crop the way a player does, with the sower as its creator, and returns the new object.
        /// </summary>
        public static GameObject Sow(FieldCrop crop, Vector3 pos, Player sower, bool effect)
        {
            var rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            // The flag is on only for this instantiate, so placement triggers fire as for a
            // player's own placement and no other spawn is affected.
            TerrainModifier.SetTriggerOnPlaced(true);
            var go = UnityEngine.Object.Instantiate(crop.Prefab, pos, rot);
            TerrainModifier.SetTriggerOnPlaced(false);

            var piece = go.GetComponent<Piece>();
            if (piece != null && sower != null)
            {
                // The platform may be unavailable; the crop is placed either way.
                try { piece.SetCreator(sower.GetPlayerID(), ((Splatform.IUser)Splatform.PlatformManager.DistributionPlatform.LocalUser).PlatformUserID); }
                catch (Exception) { }
            }

            if (effect)
            {
                // The same effect a player's own placement makes.
                crop.Piece.m_placeEffect.Create(pos, rot, go.transform, 1f, -1, sower != null ? sower.GetZDOID() : ZDOID.None);
            }
            return go;
        }
    }
}
