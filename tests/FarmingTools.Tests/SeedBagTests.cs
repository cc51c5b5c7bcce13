/*
 * Checks the seed bag: while it is worn, one carrot sapling placed with the cultivator becomes a
 * block of nine on a square grid of spacing Pitch, turned with the placement's yaw. Each test
 * ploughs a fresh lane with Field. It uses Kit to give the player a bag and a fixed number of
 * carrot seeds and to take both back on dispose, and Plant to place one sapling and measure the
 * seeds spent. Plants are then found by position with PlantsNear and compared with the grid points
 * from Block. Separate tests cover the preview marks on the placement ghost and the pouch model
 * shown at the hips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FarmingTools.Core;
using FarmingTools.Gameplay;
using FarmingTools.Visual;
using UnityEngine;
using Xunit;

namespace FarmingTools.Tests
{
    /// <summary>The seed bag as a player uses it: worn on the belt while carrots are planted with the cultivator.</summary>
    public class SeedBagTests
    {
        private const string Seed = "$item_carrotseeds";
        private static int _lane;

        private static Player P => TestWorld.Player;
        private static Inventory Inv => P.GetInventory();
        private static Piece Sapling => ZNetScene.instance.GetPrefab("sapling_carrot").GetComponent<Piece>();
        /// <summary>
        /// The carrot's grid spacing, as CropRoom derives it from the crop's configured spacing;
        /// Block and the closest-pair check both use it.
        /// </summary>
        private static float Pitch => CropRoom.Pitch(Crops.BySeed("CarrotSeeds").Spacing);
        private static int Seeds => Inv.CountItems(Seed);

        /// <summary>A lane of its own, ploughed 3 m wide northwards; gives where the strip starts.</summary>
        private static Vector3 Field() => TestWorld.Plough(new Vector3(-184f + 16f * _lane++, 0f, -135f), 3f).From;

        /// <summary>
        /// Yields the nine grid points of a block, the centre included: offsets of -1, 0 and +1
        /// pitches on both axes, rotated by rot about at.
        /// </summary>
        private static IEnumerable<Vector3> Block(Vector3 at, Quaternion rot)
        {
            for (int i = -1; i <= 1; i++)
                for (int j = -1; j <= 1; j++)
                    yield return at + rot * new Vector3(i * Pitch, 0f, j * Pitch);
        }

        /// <summary>
        /// Positions of every Plant within radius of at, measured on the ground plane only.
        /// </summary>
        private static List<Vector3> PlantsNear(Vector3 at, float radius) => UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None)
            .Select(p => p.transform.position).Where(p => Utils.DistanceXZ(p, at) < radius).ToList();

        /// <summary>Plants one carrot with the cultivator, the player standing beside the spot; gives how many seeds it took.</summary>
        private static int Plant(Vector3 at, float yaw = 0f)
        {
            int seeds = Seeds;
            // The player is moved 2.5 m west of the spot before placing.
            P.TeleportTo(at + new Vector3(-2.5f, 0f, 0f), Quaternion.identity, false);
            // The piece goes in at ground height so it sits on the soil.
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            P.PlacePiece(Sapling, at, Quaternion.Euler(0f, yaw, 0f), false, false);
            TestWorld.Run(0.2f);
            // Seeds spent, as the drop in the pack's count across the placement and the 0.2 s
            // after it.
            return seeds - Seeds;
        }

        private static void Stock(int seeds)
        {
            // Adds or removes carrot seeds until the pack holds exactly the given number.
            if (Seeds > seeds) Inv.RemoveItem(Seed, Seeds - seeds);
            else if (Seeds < seeds) Inv.AddItem(ObjectDB.instance.GetItemPrefab("CarrotSeeds"), seeds - Seeds);
        }

        /// <summary>A seed bag in the pack and so many seeds; on dispose the bag is taken off and out and the seeds are as before.</summary>
        private sealed class Kit : IDisposable
        {
            /// <summary>
            /// The field initializer runs before the constructor body, so this keeps the count from
            /// before Stock changes it, and Dispose restores that count.
            /// </summary>
            private readonly int _seeds = Seeds;
            public readonly ItemDrop.ItemData Bag;

            public Kit(int seeds, bool wear = true)
            {
                Stock(seeds);
                Inv.AddItem(ObjectDB.instance.GetItemPrefab(SeedBag.Prefab), 1);
                // The bag is looked up as the last item whose drop prefab is the bag, so an
                // earlier bag in the pack is not taken by mistake.
                Bag = Inv.GetAllItems().Last(i => i.m_dropPrefab != null && i.m_dropPrefab.name == SeedBag.Prefab);
                if (wear) Assert.True(P.EquipItem(Bag));
            }

            public void Dispose()
            {
                P.UnequipItem(Bag);
                Inv.RemoveItem(Bag, 1);
                // Clears the free-build global key in case the test added it.
                ZoneSystem.instance.m_globalKeys.Remove("NoBuildCost");
                Stock(_seeds);
                TestWorld.Run(0.1f);
            }
        }

        [Fact]
        public void WornTheBagMakesOnePlantingABlockOfNineTurnedWithIt()
        {
            Vector3 from = Field();
            using var kit = new Kit(20, wear: false);
            // Three spots 3.5 m apart northward along the strip.
            Vector3 a = from + new Vector3(0f, 0f, 2f), b = a + new Vector3(0f, 0f, 3.5f), c = b + new Vector3(0f, 0f, 3.5f);
            // Not worn, the bag makes no difference: one plant, and Plant returns 0.
            Assert.Equal(0, Plant(a));
            Assert.Single(PlantsNear(a, 2f));

            P.EquipItem(kit.Bag);
            // Worn, one placement at yaw 30 costs eight seeds, one for each plant around the
            // centre.
            Assert.Equal(8, Plant(b, 30f));
            List<Vector3> sown = PlantsNear(b, 2f);
            Assert.Equal(9, sown.Count);
            // Each of the nine grid points, turned by 30°, must hold a plant within 2 cm.
            foreach (Vector3 spot in Block(b, Quaternion.Euler(0f, 30f, 0f)))
                Assert.Contains(sown, p => Utils.DistanceXZ(p, spot) < 0.02f);

            // Taken off again, the bag leaves placement at a single plant.
            P.UnequipItem(kit.Bag);
            Assert.Equal(0, Plant(c));
            Assert.Single(PlantsNear(c, 2f));
        }

        [Fact]
        public void EachExtraPlantCostsItsSeedTheCentresIsKeptBackAndFreeBuildingCostsNone()
        {
            Vector3 from = Field();
            using var kit = new Kit(4);
            Vector3 a = from + new Vector3(0f, 0f, 2f), b = a + new Vector3(0f, 0f, 3.5f), c = b + new Vector3(0f, 0f, 3.5f);
            // Four seeds: three extra plants, and the one left pays for the centre.
            Assert.Equal(3, Plant(a));
            // Four plants stand, three extras and the centre, and one seed remains.
            Assert.Equal((4, 1), (PlantsNear(a, 2f).Count, Seeds));
            // The centre's seed alone: nothing more is sown.
            Assert.Equal(0, Plant(b));
            Assert.Single(PlantsNear(b, 2f));

            // With the NoBuildCost global key set, a full block of nine is sown without spending
            // seeds; Kit removes the key on dispose.
            ZoneSystem.instance.m_globalKeys.Add("NoBuildCost");
            Assert.Equal(0, Plant(c));
            Assert.Equal(9, PlantsNear(c, 2f).Count);
        }

        [Fact]
        public void OnlyPlacesOnCultivatedSoilWithRoomAreSown()
        {
            Vector3 from = Field();
            using var kit = new Kit(40);
            // At the strip's east edge the column beyond it is left out.
            Vector3 a = from + new Vector3(0f, 0f, 2.5f);
            float edge = 0f;
            while (TestWorld.Cultivated(a + new Vector3(edge, 0f, 0f))) edge += 0.05f;
            // The centre is then set 0.4 m back from that edge, so it is on the soil while the
            // east column falls off it.
            a.x += edge - 0.4f;
            // The east column of three is dropped: five extras, six plants, all on cultivated
            // ground and none east of the centre column.
            Assert.Equal(5, Plant(a));
            List<Vector3> sown = PlantsNear(a, 2f);
            Assert.Equal(6, sown.Count);
            Assert.All(sown, p => Assert.True(p.x < a.x + 0.1f && TestWorld.Cultivated(p)));

            // A block struck next to another leaves out the row that would stand on the other's.
            Vector3 b = from + new Vector3(0f, 0f, 6f), c = b + new Vector3(0f, 0f, 2f * Pitch);
            // b sows all eight extras, and c leaves out the shared row and sows five; that gives 9
            // + 6 = 15 plants.
            Assert.Equal(8, Plant(b));
            Assert.Equal(5, Plant(c));
            sown = PlantsNear((b + c) / 2f, 2f);
            Assert.Equal(15, sown.Count);
            // The smallest distance between any two plants must be at least Pitch less 2 cm, so no
            // two were placed on each other.
            float gap = sown.SelectMany((p, i) => sown.Skip(i + 1).Select(q => Utils.DistanceXZ(p, q))).Min();
            Assert.True(gap > Pitch - 0.02f, $"closest two {gap:0.00} m apart");
        }

        [Fact]
        public void TheCultivatorsGhostShowsTheEightExtraPlacesWhileTheBagIsWorn()
        {
            // A lane of its own at z -100, unploughed, since only the ghost is examined.
            Vector3 at = new Vector3(-184f + 16f * _lane++, 0f, -100f);
            P.TeleportTo(at, Quaternion.Euler(0f, 30f, 0f), false);
            TestWorld.Run(0.2f);
            Inv.AddItem(ObjectDB.instance.GetItemPrefab("Cultivator"), 1);
            ItemDrop.ItemData cultivator = Inv.GetAllItems().Last(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Cultivator");
            // The hoe piece is picked from the cultivator's build pieces by its name, cultivate,
            // for the last check.
            Piece hoe = cultivator.m_shared.m_buildPieces.m_pieces.Single(g => g.name == "cultivate").GetComponent<Piece>();
            // Preview marks are the ghost's children named ft_bag_preview.
            List<Transform> Marks() => P.m_placementGhost.GetComponentsInChildren<Transform>().Where(t => t.name == "ft_bag_preview").ToList();
            using (var kit = new Kit(10, wear: false))
            {
                // With the bag in the pack but not worn, the sapling's ghost has no marks.
                P.EquipItem(cultivator);
                Assert.True(P.SetSelectedPiece(Sapling));
                Assert.Empty(Marks());

                P.EquipItem(kit.Bag);
                Assert.True(P.SetSelectedPiece(Sapling));
                List<Transform> marks = Marks();
                // Worn, the ghost carries eight marks, one on each grid point except the centre,
                // turned by the player's 30° yaw.
                Assert.Equal(8, marks.Count);
                Vector3 centre = P.m_placementGhost.transform.position;
                foreach (Vector3 spot in Block(centre, Quaternion.Euler(0f, 30f, 0f)).Where(s => Utils.DistanceXZ(s, centre) > 0.1f))
                    Assert.Single(marks, m => Vector3.Distance(m.position, spot) < 0.02f);
                // Each mark has a mesh renderer but no collider.
                Assert.All(marks, m => Assert.True(m.GetComponentInChildren<MeshRenderer>() != null && m.GetComponentInChildren<Collider>() == null));

                // Hoeing the ground is no crop: its ghost has no extra places.
                Assert.True(P.SetSelectedPiece(hoe));
                Assert.Empty(Marks());
                P.UnequipItem(cultivator);
            }
            // After the cultivator is put away and the kit is disposed, no placement ghost
            // remains.
            Assert.Null(P.m_placementGhost);
            Inv.RemoveItem(cultivator, 1);
        }

        [Fact]
        public void ThePouchHangsAtTheHipWhileWornAndGoesWhenTakenOff()
        {
            P.TeleportTo(new Vector3(-184f + 16f * _lane++, 0f, -100f), Quaternion.Euler(0f, 90f, 0f), false);
            TestWorld.Run(0.2f);
            // The pouch is checked against the character's Hips bone.
            Transform hips = Utils.FindChild(P.transform, "Hips");
            using (new Kit(0))
            {
                TestWorld.Run(0.1f);
                // Exactly one HipPouch must exist, active, parented under Hips, at Offset rotated
                // by the player's facing and scaled to Size.
                HipPouch pouch = Assert.Single(P.GetComponentsInChildren<HipPouch>());
                Assert.True(pouch.gameObject.activeInHierarchy && pouch.transform.IsChildOf(hips));
                Assert.True(Vector3.Distance(pouch.transform.position, hips.position + P.transform.rotation * HipPouch.Offset) < 0.01f);
                Assert.Equal(HipPouch.Size, pouch.transform.lossyScale.x, 3);
                Assert.NotEmpty(pouch.GetComponentsInChildren<MeshFilter>());
            }
            // Passing true includes inactive objects, so the pouch is gone rather than merely
            // hidden.
            Assert.Empty(P.GetComponentsInChildren<HipPouch>(true));
        }
    }
}
