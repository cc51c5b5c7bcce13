/*
 * When the local player places a crop piece while wearing the bag, a postfix on PlacePiece tries
 * the eight neighbouring spots of a square grid whose pitch comes from the crop's spacing, turned
 * by the placement rotation. It sows each spot that Crops.WhyNot accepts. A postfix on
 * SetupPlacementGhost hangs mesh-only copies of the ghost at the same eight offsets. Both patches
 * use Worn, Offsets and CropOf.
 */
using System.Collections.Generic;
using FarmingTools.Core;
using HarmonyLib;
using UnityEngine;

namespace FarmingTools.Gameplay;

/// <summary>
/// Seed bag worn in the utility slot: whenever a crop is placed while the bag
/// is worn, also sows up to 8 more of that crop in the surrounding tiles,
/// paying seed for each unless building is free.
/// </summary>
internal static class SeedBag
{
    public const string Prefab = "ft_seedbag";

    public static bool Worn(Player p)
    {
        var u = p != null ? p.m_utilityItem : null;
        return u != null && u.m_dropPrefab != null && u.m_dropPrefab.name == Prefab;
    }

    public static IEnumerable<Vector3> Offsets(float pitch)
    {
        // With pitch 2 this yields eight vectors from (-2,0,-2) to (2,0,2) in the x/z plane,
        // skipping the centre (0,0,0).
        for (int i = -1; i <= 1; i++)
            for (int j = -1; j <= 1; j++)
                if (i != 0 || j != 0) yield return new Vector3(i * pitch, 0f, j * pitch);
    }

    private static FieldCrop CropOf(Piece piece)
    {
        if (piece == null) return null;
        // A piece counts as a crop when its prefab name equals some crop's Name.
        return Crops.All.Find(c => c.Name == Utils.GetPrefabName(piece.gameObject));
    }

    [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
    private static class PlantAround
    {
        private static void Postfix(Player __instance, Piece piece, Vector3 pos, Quaternion rot)
        {
            if (__instance != Player.m_localPlayer || !Worn(__instance)) return;
            var crop = CropOf(piece);
            if (crop == null) return;
            var inv = __instance.GetInventory();
            string seed = crop.Seed.m_itemData.m_shared.m_name;
            bool free = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
            // The original placement's seed is subtracted up front: 10 seeds with SeedAmount 2
            // leaves 8, enough for four extra sowings. When free, left stays at int.MaxValue and
            // is never decremented.
            int left = free ? int.MaxValue : inv.CountItems(seed) - crop.SeedAmount;
            // Starts with the original spot, so each later check also sees spots sown earlier in
            // this loop.
            var fresh = new List<Vector3> { pos };
            int i = 0;
            // Offsets turn with the placement rotation.
            foreach (var off in Offsets(CropRoom.Pitch(crop.Spacing)))
            {
                if (left < crop.SeedAmount) break;
                var p = pos + rot * off;
                // A non-null reason means this spot is skipped. The position is passed by ref, so
                // p may be changed before it is sown and recorded.
                if (Crops.WhyNot(crop, ref p, fresh) != null) continue;
                if (!free)
                {
                    inv.RemoveItem(seed, crop.SeedAmount);
                    left -= crop.SeedAmount;
                }
                // Passes true for the first, fourth and seventh crop sown (i = 0, 3, 6).
                Crops.Sow(crop, p, __instance, i % 3 == 0);
                fresh.Add(p);
                i++;
                __instance.RaiseSkill(Skills.SkillType.Farming, 1f);
            }
        }
    }

    private const string PreviewName = "ft_bag_preview";

    /// No-collider copies of the ghost's meshes at the 8 surrounding tiles, so
    /// placing shows the full bonus. Rebuilt per ghost.
    [HarmonyPatch(typeof(Player), nameof(Player.SetupPlacementGhost))]
    private static class Preview
    {
        private static void Postfix(Player __instance)
        {
            var ghost = __instance.m_placementGhost;
            if (ghost == null || __instance != Player.m_localPlayer || !Worn(__instance)) return;
            var crop = CropOf(ghost.GetComponent<Piece>());
            if (crop == null) return;
            var srcs = new List<(Mesh, Material[], Matrix4x4)>();
            // Renderer matrices are expressed in the ghost's local frame, so copies parented under
            // each offset root keep the ghost's layout.
            var toGhost = ghost.transform.worldToLocalMatrix;
            foreach (var mr in ghost.GetComponentsInChildren<MeshRenderer>())
            {
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null || !mr.enabled) continue;
                // Relative to the ghost's frame.
                srcs.Add((mf.sharedMesh, mr.sharedMaterials, toGhost * mr.transform.localToWorldMatrix));
            }
            foreach (var off in Offsets(CropRoom.Pitch(crop.Spacing)))
            {
                // Roots are children of the ghost, so they move and rotate with it and are
                // destroyed along with it.
                var root = new GameObject(PreviewName);
                root.transform.SetParent(ghost.transform, false);
                root.transform.localPosition = off;
                root.layer = ghost.layer;
                foreach (var (mesh, mats, m) in srcs)
                {
                    var part = new GameObject("part") { layer = ghost.layer };
                    part.transform.SetParent(root.transform, false);
                    // The stored matrix is split into translation (column 3), rotation and scale.
                    part.transform.localPosition = m.GetColumn(3);
                    part.transform.localRotation = m.rotation;
                    part.transform.localScale = m.lossyScale;
                    part.AddComponent<MeshFilter>().sharedMesh = mesh;
                    part.AddComponent<MeshRenderer>().sharedMaterials = mats;
                }
            }
        }
    }
}
