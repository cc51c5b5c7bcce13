using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FarmingTools.Gameplay;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace FarmingTools.Tests
{
    /// <summary>The field crops as the plugin finds them among the game's prefabs, and where it lets one be sown.</summary>
    public class CropsTests
    {
        private static Piece.Requirement[] Cost(string item)
            => new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>() } };

        /// <summary>Runs the check with changed copies of the carrot sapling, asleep by the vanilla ones, among the scene's prefabs.</summary>
        private static void WithPrefabs(Action check, params (string Name, Action<Plant, Piece> Change)[] variants)
        {
            GameObject carrot = ZNetScene.instance.GetPrefab("sapling_carrot");
            var added = new List<GameObject>();
            foreach (var (name, change) in variants)
            {
                added.Add(Object.Instantiate(carrot, carrot.transform.parent));
                added[^1].name = name;
                change(added[^1].GetComponent<Plant>(), added[^1].GetComponent<Piece>());
            }
            FieldInfo all = typeof(Crops).GetField("_all", BindingFlags.NonPublic | BindingFlags.Static);
            ZNetScene.instance.m_prefabs.AddRange(added);
            all.SetValue(null, null);
            try { check(); }
            finally { added.ForEach(g => { ZNetScene.instance.m_prefabs.Remove(g); Object.Destroy(g); }); all.SetValue(null, null); }
        }

        private static string Why(FieldCrop crop, Vector3 at, IList<Vector3> fresh = null) => Crops.WhyNot(crop, ref at, fresh);
        private static string WhyReplant(FieldCrop crop, Vector3 at) => Crops.WhyNotReplant(crop, ref at);

        [Fact]
        public void TheEightFieldCropsAreFoundAndVinesAttachedAndOddPlantsAreLeftOut()
        {
            Assert.NotNull(TestWorld.Player);
            WithPrefabs(() => Assert.Equal(("sapling_barley sapling_carrot sapling_flax sapling_onion sapling_seedcarrot sapling_seedonion "
                                            + "sapling_seedturnip sapling_turnip").Split(' '), Crops.All.Select(c => c.Name)),
                ("sapling_vine", (pl, pc) => pl.m_growRadiusVines = 1f),
                ("sapling_hanging", (pl, pc) => pl.m_attachDistance = 0.5f),
                ("sapling_tree", (pl, pc) => { pl.m_needCultivatedGround = false; pc.m_cultivatedGroundOnly = false; }),
                ("sapling_dear", (pl, pc) => pc.m_resources = pc.m_resources.Concat(Cost("Wood")).ToArray()),
                ("sapling_barren", (pl, pc) => pl.m_grownPrefabs = new[] { ZNetScene.instance.GetPrefab("wood_beam") }),
                // A second prefab of a name the scene already has is not a second crop.
                ("sapling_carrot", (pl, pc) => pc.m_resources = Cost("Wood")));
            FieldCrop carrot = Crops.All.Single(c => c.Name == "sapling_carrot");
            Assert.Equal(("CarrotSeeds", 1, "Carrot"), (carrot.Seed.name, carrot.SeedAmount, carrot.Yield));
            // Room from the grown carrot's box at the largest scale (0.1 m half-width across the corner, times 1.1),
            // which reaches further than the sapling's own capsule (0.1 m).
            Assert.Equal((0.5f, 0.156f), (carrot.Spacing.GrowRadius, (float)Math.Round(carrot.Spacing.Reach, 3)));
            Assert.Equal(new[] { "sapling_barley", "sapling_flax", "sapling_seedcarrot", "sapling_seedonion", "sapling_seedturnip" },
                Crops.All.Where(c => c.ForSeed).Select(c => c.Name));
            // A grown plant in the world leads back to its crop; a wild pickable leads nowhere.
            var grown = Object.Instantiate(ZNetScene.instance.GetPrefab("Pickable_SeedCarrot"), new Vector3(150f, 32f, 390f), Quaternion.identity);
            Assert.Equal("sapling_seedcarrot", Crops.ByPickable(grown)?.Name);
            Assert.Null(Crops.ByPickable(ZNetScene.instance.GetPrefab("Pickable_Mushroom")));
            Object.Destroy(grown);
        }

        [Fact]
        public void EachSeedSowsTheOneCropTheCultivatorSowsWithItAndFoodBeatsSeedCrops()
        {
            Assert.NotNull(TestWorld.Player);
            var table = ObjectDB.instance.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            var saplings = table.m_pieces.Where(g => g.GetComponent<Plant>() != null).ToList();
            Assert.Equal(8, saplings.Count);
            foreach (GameObject sapling in saplings)
                Assert.Same(sapling, Crops.BySeed(sapling.GetComponent<Piece>().m_resources.Single().m_resItem.name).Prefab);
            Assert.Null(Crops.BySeed("Wood"));
            // A food crop sown with onions takes them from the seed onion, though it comes later by name.
            WithPrefabs(() => Assert.Equal("sapling_zonion", Crops.BySeed("Onion").Name),
                ("sapling_zonion", (pl, pc) => pc.m_resources = Cost("Onion")));
            Assert.Equal("sapling_seedonion", Crops.BySeed("Onion").Name);
        }

        [Fact]
        public void WhyNotRefusesEveryUnfitSpotAndTakesAFitOneSnappedToTheGround()
        {
            var (from, to) = TestWorld.Plough(new Vector3(-180f, 0f, 330f), 2f);
            FieldCrop carrot = Crops.BySeed("CarrotSeeds");
            Vector3 fit = Vector3.Scale(Vector3.Lerp(from, to, 0.5f), new Vector3(1f, 0f, 1f)), p = fit;
            Assert.Null(Crops.WhyNot(carrot, ref p));
            Assert.Equal(WorldGenerator.GroundHeight, p.y);
            Assert.Equal("not cultivated", Why(carrot, fit + new Vector3(3f, 0f, 0f)));
            // At the strip's edge the spot itself is cultivated, but not all the soil around it.
            float edge = 0f;
            while (TestWorld.Cultivated(fit + Vector3.right * (edge + 0.05f))) edge += 0.05f;
            Assert.True(TestWorld.Cultivated(fit + Vector3.right * edge));
            Assert.Equal("not cultivated", Why(carrot, fit + Vector3.right * edge));
            // The stand-in's ground is flat two metres above the water everywhere, so the water is raised over it.
            float water = ZoneSystem.instance.m_waterLevel;
            ZoneSystem.instance.m_waterLevel = WorldGenerator.GroundHeight + 1f;
            try { Assert.Equal("under water", Why(carrot, fit)); }
            finally { ZoneSystem.instance.m_waterLevel = water; }
            // Each refusal while the thing that makes it is there, and the spot fit again once it is gone.
            void Refused(string reason, GameObject by) { Assert.Equal(reason, Why(carrot, fit)); Object.Destroy(by); TestWorld.Run(0.1f); }
            Refused("ward", TestWorld.Ward(fit + new Vector3(5f, 0f, 0f), 6f));
            var ruin = new GameObject("ruin");
            ruin.transform.position = fit;
            Refused("no build zone", ruin.AddComponent<Location>().gameObject);
            Refused("no sky", Object.Instantiate(ZNetScene.instance.GetPrefab("wood_beam"), p + Vector3.up * 2f, Quaternion.identity));
            Assert.Null(Why(carrot, fit));
            // Nothing grows closer than the room both crops need, whether sown before or in this same pass.
            Vector3 sown = Vector3.Lerp(from, to, 0.2f);
            GameObject sapling = Crops.Sow(carrot, sown, TestWorld.Player, false);
            Assert.Equal("too close to sapling_carrot", Why(carrot, sown + new Vector3(0.55f, 0f, 0f)));
            Assert.Null(Why(carrot, sown + new Vector3(0.65f, 0f, 0f)));
            Assert.Equal(Crops.JustSown, Why(carrot, fit, new[] { fit + new Vector3(0f, 0f, 0.55f) }));
            Object.Destroy(sapling);
            // Carrots grow in the meadows, the black forest and the plains; 3 km east of the start is swamp.
            var (far, farTo) = TestWorld.Plough(new Vector3(3000f, 0f, 350f), 1f);
            Assert.Equal("wrong biome", Why(carrot, Vector3.Lerp(far, farTo, 0.5f)));
        }

        [Fact]
        public void WhyNotReplantAsksForTheGrowRadiusClearButNotForTheNeighboursRoom()
        {
            var (from, to) = TestWorld.Plough(new Vector3(-160f, 0f, 330f), 2f);
            FieldCrop carrot = Crops.BySeed("CarrotSeeds");
            Vector3 a = Vector3.Lerp(from, to, 0.2f), b = Vector3.Lerp(from, to, 0.5f), c = Vector3.Lerp(from, to, 0.8f);
            // The cut plant, while it still stands on its spot, blocks the seed sown back there.
            GameObject cut = Crops.Sow(carrot, a, TestWorld.Player, false);
            Assert.Equal("blocked by sapling_carrot(Clone)", WhyReplant(carrot, a));
            Object.Destroy(cut);
            TestWorld.Run(0.1f);
            Assert.Null(WhyReplant(carrot, a));
            Assert.Equal("not cultivated", WhyReplant(carrot, a + Vector3.right * 3f));
            // A wild bush is no crop: it blocks only within the grow radius, for either check.
            GameObject bush = Object.Instantiate(ZNetScene.instance.GetPrefab("RaspberryBush"), b - Vector3.right * 0.5f, Quaternion.identity);
            Assert.Equal("blocked by RaspberryBush(Clone)", WhyReplant(carrot, b + Vector3.right * 0.2f));
            Assert.Equal("blocked by RaspberryBush(Clone)", Why(carrot, b + Vector3.right * 0.2f));
            Assert.Null(WhyReplant(carrot, b + Vector3.right * 0.5f));
            Assert.Null(Why(carrot, b + Vector3.right * 0.5f));
            // A young tree with a wide grow radius keeps new crops away, but not one sown back where one was cut.
            GameObject tree = Object.Instantiate(ZNetScene.instance.GetPrefab("sapling_carrot"), c - Vector3.right * 0.6f, Quaternion.identity);
            tree.name = "sapling_youngtree";
            tree.GetComponent<Plant>().m_growRadius = 2f;
            Assert.Equal("too close to sapling_youngtree", Why(carrot, c + Vector3.right * 0.6f));
            Assert.Null(WhyReplant(carrot, c + Vector3.right * 0.6f));
            Object.Destroy(bush);
            Object.Destroy(tree);
            TestWorld.Run(0.1f);
        }
    }
}
