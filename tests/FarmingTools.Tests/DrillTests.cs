using System.Collections.Generic;
using System.Linq;
using FarmingTools.Core;
using FarmingTools.Gameplay;
using UnityEngine;
using Xunit;

namespace FarmingTools.Tests
{
    /// <summary>The Dvergr seed drill as a player uses it: hopper filled, hitched and pulled over ploughed ground.</summary>
    public class DrillTests
    {
        private static int _lane;

        /// <summary>A lane of its own: a strip ploughed northwards from z 130 (twice as wide if asked), the drill placed south of it.</summary>
        private static (SeedDrill Drill, Vagon Vagon, Inventory Hopper, Vector3 From, Vector3 To) Field(bool wide = false)
        {
            Vector3 at = new Vector3(-184f + 16f * _lane++, 0f, 131f);
            var strip = TestWorld.Plough(at, 2.5f);
            if (wide) TestWorld.Plough(at + new Vector3(2.5f, 0f, 0f), 2.5f);
            var (drill, v) = TestWorld.Place<SeedDrill>("ft_seeddrill", at + new Vector3(wide ? 1.25f : 0f, 0f, -9f));
            return (drill, v, v.m_container.GetInventory(), strip.From, strip.To);
        }

        private static GameObject Item(string name) => ObjectDB.instance.GetItemPrefab(name);

        /// <summary>Saplings of this prefab (any, if null) in the lane around x.</summary>
        private static List<Vector3> Sown(float x, string prefab = null) => Object.FindObjectsByType<Plant>(FindObjectsSortMode.None)
            .Where(pl => Mathf.Abs(pl.transform.position.x - x) < 6f && pl.transform.position.z > 118f && pl.transform.position.z < 200f
                         && (prefab == null || Utils.GetPrefabName(pl.gameObject) == prefab))
            .Select(pl => pl.transform.position).ToList();

        private static float Pitch(string seed) => CropRoom.Pitch(Crops.BySeed(seed).Spacing);

        private static float MinGap(List<Vector3> at)
        {
            float min = float.MaxValue;
            for (int i = 0; i < at.Count; i++)
                for (int j = i + 1; j < at.Count; j++)
                    min = Mathf.Min(min, Utils.DistanceXZ(at[i], at[j]));
            return min;
        }

        private static bool OnGoodSoil(Vector3 p) => TestWorld.Cultivated(p)
            && new[] { Vector3.right, -Vector3.right, Vector3.forward, -Vector3.forward }.All(d => TestWorld.Cultivated(p + d * 0.25f));

        /// <summary>Farthest any point of the strip's inner part (0.8 m either side of its line, 0.2 m in from its ends) lies from a sapling.</summary>
        private static float Hole(List<Vector3> sown, Vector3 from, Vector3 to)
        {
            float worst = 0f;
            for (float z = from.z + 0.2f; z <= to.z - 0.2f; z += 0.1f)
                for (float dx = -0.8f; dx <= 0.8f; dx += 0.1f)
                {
                    Vector3 q = new Vector3(from.x + dx, 0f, z);
                    worst = Mathf.Max(worst, sown.Min(s => Utils.DistanceXZ(s, q)));
                }
            return worst;
        }

        private static List<string> Messages(List<string> log, string text) => log.Where(l => l.Contains("[Message] " + text)).ToList();

        [Fact]
        public void PulledOverAPloughedStripItSowsItThroughOneSeedASaplingAPitchApart()
        {
            var f = Field();
            f.Hopper.AddItem(Item("CarrotSeeds"), 100);
            TestWorld.Hitch(f.Vagon);
            Vector3 a = f.Drill.WorkCenter;
            TestWorld.Walk(6f);
            Assert.True(a.z < f.From.z - 3f && f.Drill.WorkCenter.z > f.To.z + 3f);

            List<Vector3> sown = Sown(f.From.x);
            Assert.True(sown.Count > 50, sown.Count + " sown");
            Assert.Equal(sown.Count, Sown(f.From.x, "sapling_carrot").Count);
            Assert.Equal(100 - sown.Count, f.Hopper.CountItems("$item_carrotseeds"));
            Assert.True(MinGap(sown) >= Pitch("CarrotSeeds") - 0.01f);
            // Dense: a missing spot would leave a point a whole pitch from the nearest sapling.
            Assert.True(Hole(sown, f.From, f.To) < 0.5f);
            // The drill ran over meadow before, after and beside the strip, and sowed only on the cultivated soil.
            Assert.All(sown, s => Assert.True(OnGoodSoil(s)));
        }

        [Fact]
        public void ItSowsTheFirstStackThatGrowsTopRowFirstAndGoesOnWithTheNextWhenItRunsOut()
        {
            var f = Field();
            FieldCrop turnip = Crops.BySeed("TurnipSeeds");
            int cost = turnip.SeedAmount;
            turnip.SeedAmount = 2; // a crop that costs two seeds, so a stack of one is short of a sowing
            try
            {
                // Top row: wood, one turnip seed, (a free slot), turnips; below: carrot seeds. Onion seeds go into the
                // free slot last, so they are last in the hopper's list but third in its top row.
                foreach (var (name, n) in new[] { ("Wood", 1), ("TurnipSeeds", 1), ("Resin", 1), ("Turnip", 5), ("CarrotSeeds", 100) })
                    f.Hopper.AddItem(Item(name), n);
                f.Hopper.RemoveItem("$item_resin", 1);
                f.Hopper.AddItem(Item("OnionSeeds"), 4);
                Assert.Contains("Seed: Onion seeds (4)", f.Vagon.GetHoverText());

                TestWorld.Hitch(f.Vagon);
                TestWorld.Walk(6f);
            }
            finally { turnip.SeedAmount = cost; }

            List<Vector3> onion = Sown(f.From.x, "sapling_onion"), turnips = Sown(f.From.x, "sapling_seedturnip"), carrot = Sown(f.From.x, "sapling_carrot");
            Assert.Equal((4, 5), (onion.Count, turnips.Count));
            Assert.True(carrot.Count > 40);
            Assert.Empty(Sown(f.From.x, "sapling_turnip"));
            Assert.Equal((0, 0, 100 - carrot.Count, 1, 1), (f.Hopper.CountItems("$item_onionseeds"), f.Hopper.CountItems("$item_turnip"),
                f.Hopper.CountItems("$item_carrotseeds"), f.Hopper.CountItems("$item_turnipseeds"), f.Hopper.CountItems("$item_wood")));
            // Sown in that order from the start of the strip, and the change of seed leaves no spot out.
            Assert.True(onion.Max(p => p.z) <= turnips.Min(p => p.z) + 0.01f && turnips.Max(p => p.z) <= carrot.Min(p => p.z) + 0.01f);
            Assert.True(Hole(onion.Concat(turnips).Concat(carrot).ToList(), f.From, f.To) < 0.5f);
        }

        [Fact]
        public void AlternateUseStepsDenseRowsOffAndRowsLeaveEveryOtherRowEmptyWhileOffSowsNothing()
        {
            var f = Field(wide: true);
            Player p = TestWorld.Player;
            f.Hopper.AddItem(Item("CarrotSeeds"), 100);
            Assert.Contains("Sowing: dense", f.Vagon.GetHoverText());
            TestWorld.Hitch(f.Vagon);
            f.Vagon.Interact(p, false, true);
            Assert.Contains("Sowing: rows with lanes", f.Vagon.GetHoverText());
            TestWorld.Walk(3.2f);
            float rowsEnd = f.Drill.WorkCenter.z;
            Assert.InRange(rowsEnd, f.From.z + 3f, f.To.z - 3f);

            List<Vector3> sown = Sown(f.From.x);
            float pitch = Pitch("CarrotSeeds");
            Assert.Equal(100 - sown.Count, f.Hopper.CountItems("$item_carrotseeds"));
            // Rows along the pull, a pitch apart in the row, and two pitches from one row to the next.
            var rows = sown.GroupBy(s => Mathf.Round(s.x * 20f)).OrderBy(g => g.Key).ToList();
            Assert.InRange(rows.Count, 2, 3);
            for (int i = 1; i < rows.Count; i++)
                Assert.Equal(2f * pitch, rows[i].Average(s => s.x) - rows[i - 1].Average(s => s.x), 2);
            foreach (var row in rows)
            {
                var z = row.Select(s => s.z).OrderBy(v => v).ToList();
                Assert.True(z.Count > 4);
                Assert.All(z.Skip(1).Zip(z, (b, a) => b - a), gap => Assert.Equal(pitch, gap, 2));
            }

            f.Vagon.Interact(p, false, true);
            Assert.Contains("Sowing: coulters lifted", f.Vagon.GetHoverText());
            TestWorld.Walk(3f);
            Assert.True(f.Drill.WorkCenter.z > f.To.z + 2f);
            Assert.Equal(sown.Count, Sown(f.From.x).Count);
            Assert.Equal(100 - sown.Count, f.Hopper.CountItems("$item_carrotseeds"));
            f.Vagon.Interact(p, false, true);
            Assert.Contains("Sowing: dense", f.Vagon.GetHoverText());
        }

        [Fact]
        public void WithNoSeedThatGrowsHereItSaysSoOverTheFieldAndNothingOffIt()
        {
            var f = Field();
            f.Hopper.AddItem(Item("Wood"), 5);
            f.Hopper.AddItem(Item("Barley"), 20); // barley grows on the plains, not on this meadow
            Assert.Contains("No seed in the hopper", f.Vagon.GetHoverText());
            TestWorld.Hitch(f.Vagon);
            var offField = TestWorld.LogOf(() => TestWorld.Walk(1.2f));
            Assert.True(f.Drill.WorkCenter.z < f.From.z - 1.5f);
            Assert.Empty(Messages(offField, "No seed"));
            var onField = TestWorld.LogOf(() => TestWorld.Walk(2f));
            Assert.InRange(f.Drill.WorkCenter.z, f.From.z, f.To.z + 3f);
            Assert.Single(Messages(onField, "No seed in the hopper that grows here."));
            Assert.Empty(Sown(f.From.x));
            Assert.Equal(20, f.Hopper.CountItems("$item_barley"));
        }

        [Fact]
        public void OnAnothersWardItSowsNothingAndSaysTheLandIsWarded()
        {
            var f = Field();
            f.Hopper.AddItem(Item("CarrotSeeds"), 100);
            Vector3 centre = Vector3.Lerp(f.From, f.To, 0.5f);
            GameObject ward = TestWorld.Ward(centre, 2f);
            TestWorld.Hitch(f.Vagon);
            var log = TestWorld.LogOf(() => TestWorld.Walk(6f));
            Object.Destroy(ward);
            TestWorld.Run(0.1f);

            Assert.NotEmpty(Messages(log, "This land is warded."));
            List<Vector3> sown = Sown(f.From.x);
            Assert.DoesNotContain(sown, s => Utils.DistanceXZ(s, centre) < 2f);
            Assert.Contains(sown, s => s.z < centre.z - 2.5f);
            Assert.Contains(sown, s => s.z > centre.z + 2.5f);
            Assert.Equal(100 - sown.Count, f.Hopper.CountItems("$item_carrotseeds"));
        }
    }
}
