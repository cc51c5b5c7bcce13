/*
 * Unit tests pin down the farming geometry and the recipe parser. FieldLattice tests check how
 * headings are snapped, how dense and row lattices are spaced, and which sites a strip or a circle
 * returns and in what order. CropRoom tests check the spacing sum between two crops. ParseRecipe
 * tests check that good entries survive any mix of ';' and ',' separators and spaces, and that
 * each bad entry is dropped with its own warning while the rest are kept.
 */
using System;
using System.Linq;
using FarmingTools.Core;
using Xunit;

namespace FarmingTools.Tests
{
    public class FieldLatticeTests
    {
        /// <summary>
        /// Headings fold into a half turn and then round to the nearest 15°. For example, 8 rounds
        /// up to 15 and 7 rounds down to 0. -30 folds to 150, 200 folds to 20 and rounds to 15, and
        /// 173 rounds to 180, which folds back to 0.
        /// </summary>
        [Theory]
        [InlineData(7f, 0f)]
        [InlineData(8f, 15f)]
        [InlineData(-30f, 150f)]
        [InlineData(200f, 15f)]
        [InlineData(173f, 0f)]
        public void HeadingSnapsToFifteenDegreesWithinAHalfTurn(float heading, float snapped)
        {
            Assert.Equal(snapped, FieldLattice.SnapAngle(heading), 3);
        }

        [Fact]
        public void DenseRowsAreTrianglesAndRowsLeaveALane()
        {
            var dense = new FieldLattice(0f, 1f, SowPattern.Dense);
            // With a pitch of 1, dense rows sit sqrt(3)/2 ≈ 0.866 apart, which makes every site
            // and its neighbours equilateral triangles.
            Assert.Equal(Math.Sqrt(3) / 2, dense.RowStep, 4);
            // Every neighbour of a dense site, in its row and in the next, is one pitch away.
            GridSpot o = dense.Spot(0, 0), along = dense.Spot(0, 1), next = dense.Spot(1, 0);
            Assert.Equal(1f, Dist(o, along), 4);
            Assert.Equal(1f, Dist(o, next), 4);
            // Off is sown as Dense, never as a lattice of its own.
            Assert.Equal(SowPattern.Dense, new FieldLattice(0f, 1f, SowPattern.Off).Pattern);

            var rows = new FieldLattice(0f, 1f, SowPattern.Rows);
            // Rows mode doubles the row step to twice the pitch. It also stops shifting alternate
            // rows, so site (1,0) keeps Z = 0.
            Assert.Equal(2f, rows.RowStep, 4);
            Assert.Equal(0f, rows.Spot(1, 0).Z, 4);
            Assert.Equal(2f, Dist(rows.Spot(0, 0), rows.Spot(1, 0)), 4);
        }

        [Fact]
        public void StripHoldsOnlyItsSitesBackToFrontThenAcross()
        {
            var lattice = new FieldLattice(0f, 0.5f, SowPattern.Rows);
            var strip = lattice.InStrip(0f, 0f, 0f, 1f, -2f, 0f);
            // Heading 0 is +z: along is z, across is x.
            Assert.NotEmpty(strip);
            Assert.All(strip, s => Assert.InRange(s.Z, -2.0001f, 0.0001f));
            Assert.All(strip, s => Assert.InRange(s.X, -1.0001f, 1.0001f));
            // Rows 1 m apart at x = -1, 0, 1 and sites every 0.5 m along z from -2 to 0.
            Assert.Equal(3 * 5, strip.Count);
            for (int i = 1; i < strip.Count; i++)
            {
                var a = strip[i - 1];
                var b = strip[i];
                // The required order is ascending Z, and within one Z ascending X.
                Assert.True(a.Z < b.Z || (a.Z == b.Z && a.X < b.X), $"{a} before {b}");
            }
            // Each site's Key must be unique within the strip.
            Assert.Equal(strip.Count, strip.Select(s => s.Key).Distinct().Count());
        }

        [Fact]
        public void CircleHoldsTheSitesWithinItsRadiusNearestFirst()
        {
            var lattice = new FieldLattice(30f, 0.7f, SowPattern.Dense);
            var circle = lattice.InCircle(3f, -2f, 1.5f);
            Assert.NotEmpty(circle);
            // Distances are measured from the circle's centre (3, -2); s.Z + 2 is the offset from
            // z = -2.
            var d = circle.Select(s => Math.Sqrt((s.X - 3) * (s.X - 3) + (s.Z + 2) * (s.Z + 2))).ToList();
            Assert.All(d, x => Assert.True(x <= 1.5001));
            for (int i = 1; i < d.Count; i++) Assert.True(d[i - 1] <= d[i] + 1e-6);
            // Every site of the lattice inside the circle is there: none in a wider strip is missing.
            int within = lattice.InStrip(3f, -2f, 0f, 3f, -3f, 3f)
                .Count(s => (s.X - 3) * (s.X - 3) + (s.Z + 2) * (s.Z + 2) <= 1.5f * 1.5f);
            Assert.Equal(within, circle.Count);
        }

        private static float Dist(GridSpot a, GridSpot b)
        {
            return (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));
        }
    }

    public class CropRoomTests
    {
        [Fact]
        public void MinDistanceTakesTheWiderPairingAndPitchAddsTheMargin()
        {
            var a = new CropSpacing(1f, 0.5f);
            var b = new CropSpacing(0.4f, 0.8f);
            // The pairing 1 + 0.8 = 1.8 beats 0.5 + 0.4 = 0.9, and the result must not depend on
            // argument order.
            Assert.Equal(1.8f, CropRoom.MinDistance(a, b), 4);
            Assert.Equal(1.8f, CropRoom.MinDistance(b, a), 4);
            // Pitch sums a crop's own two radii, 1 + 0.5 = 1.5, and then adds CropRoom.Margin.
            Assert.Equal(1.5f + CropRoom.Margin, CropRoom.Pitch(a), 4);
        }

        [Fact]
        public void NegativeRadiiCountAsNone()
        {
            var s = new CropSpacing(-1f, -2f);
            // Both radii are clamped to zero, so only the margin is left.
            Assert.Equal(CropRoom.Margin, CropRoom.Pitch(s), 4);
        }
    }
}

namespace FarmingTools.Tests
{
    public class ParseRecipeTests
    {
        [Fact]
        public void GoodEntriesAreParsedWithEitherSeparator()
        {
            // Spaces around names and amounts are trimmed, and ';' and ',' both separate entries.
            var parsed = Pieces.ParseRecipe(" FineWood : 12;Iron:8 ,IronNails:10");
            Assert.Equal(new[] { "FineWood", "Iron", "IronNails" }, parsed.Select(r => r.Item));
            Assert.Equal(new[] { 12, 8, 10 }, parsed.Select(r => r.Amount));
            // Input made only of whitespace gives an empty list, not an error.
            Assert.Empty(Pieces.ParseRecipe("  "));
        }

        [Fact]
        public void BadEntriesAreSkippedWithAWarningAndTheRestKept()
        {
            TestWorld.Title();
            System.Collections.Generic.List<Jotunn.Configs.RequirementConfig> parsed = null;
            // The bad entries cover a missing amount, a zero amount, an empty name, a non-numeric
            // amount and an extra field; only Resin:4 survives.
            var log = TestWorld.LogOf(() => parsed = Pieces.ParseRecipe("Wood,Stone:0,:3,Flint:x,Iron:2:1,Resin:4"));
            Assert.Equal("Resin", Assert.Single(parsed).Item);
            foreach (var bad in new[] { "Wood", "Stone:0", ":3", "Flint:x", "Iron:2:1" })
                Assert.Contains(log, l => l.Contains("Ignoring invalid recipe entry '" + bad + "'"));
        }
    }
}
