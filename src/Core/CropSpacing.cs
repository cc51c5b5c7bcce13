using System;

namespace FarmingTools.Core
{
    /// <summary>
    /// Two cultivar-controlled circles. GrowRadius is how far a plant occupies
    /// the field once grown; Reach is how far sideways it extends into the row
    /// while young.
    /// </summary>
    public struct CropSpacing
    {
        public float GrowRadius;
        public float Reach;

        public CropSpacing(float growRadius, float reach)
        {
            // Negative radii are clamped to zero, so MinDistance never sees a negative term and a
            // zero-sized crop still gets the pitch margin.
            GrowRadius = Math.Max(0f, growRadius);
            Reach = Math.Max(0f, reach);
        }
    }

    /// <summary>One lattice site. Row and Col are integers on the field's own grid.</summary>
    public struct GridSpot
    {
        public int Row;
        public int Col;
        public float X;
        public float Z;

        public GridSpot(int row, int col, float x, float z)
        {
            Row = row;
            Col = col;
            X = x;
            Z = z;
        }

        /// <summary>Stable identifier for the site.</summary>
        public long Key => ((long)Row << 32) ^ (uint)Col;

        public override string ToString()
        {
            return $"r{Row} c{Col} ({X:0.00},{Z:0.00})";
        }
    }
}
