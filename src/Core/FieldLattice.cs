using System;
using System.Collections.Generic;

namespace FarmingTools.Core
{
    /// <summary>
    /// The grid a hand-sown field grows on.
    ///
    /// It is made of rows perpendicular to the heading, the heading is snapped
    /// once to a 15 degree division of a half turn, and all rows run the same way.
    ///
    /// Dense rows centre every other row half a pitch along the row, so their
    /// cells tile the plane in equilateral triangles.
    /// </summary>
    public sealed class FieldLattice
    {
        /// <summary>Headings snap to multiples of this.</summary>
        public const float SnapDegrees = 15f;

        public readonly float AngleDeg;
        public readonly float Pitch;
        public readonly SowPattern Pattern;

        /// <summary>Distance between adjacent rows, across the field.</summary>
        public readonly float RowStep;

        readonly float _fx, _fz, _rx, _rz;

        public FieldLattice(float headingDeg, float pitch, SowPattern pattern)
        {
            AngleDeg = SnapAngle(headingDeg);
            // Pitch is floored at 0.05 so RowStep and the index bounds in InStrip never divide by
            // zero.
            Pitch = Math.Max(0.05f, pitch);
            // Off, or any other value, becomes Dense; a lattice always has a real pattern.
            Pattern = pattern == SowPattern.Rows ? SowPattern.Rows : SowPattern.Dense;

            // Dense rows sit sqrt(3)/2 of a pitch apart, so pitch 1 gives about 0.866 and with the
            // half-pitch shift neighbours are all 1 apart. Rows are two pitches apart.
            RowStep = Pattern == SowPattern.Rows
                ? Pitch * 2f
                : Pitch * (float)Math.Sqrt(3) * 0.5f;

            double rad = AngleDeg * Math.PI / 180.0;
            _fx = (float)Math.Sin(rad);
            _fz = (float)Math.Cos(rad);
            // The row-across axis is the heading turned a quarter turn clockwise, so row index
            // grows to the right of the heading.
            _rx = _fz;
            _rz = -_fx;
        }

        /// <summary>Snaps to the nearest 15 degrees, as a bearing in [0,180).</summary>
        public static float SnapAngle(float headingDeg)
        {
            // C# % keeps the sign of the dividend, so -30 gives -30 and is moved to 150 below.
            double a = headingDeg % 180.0;
            if (a < 0)
            {
                a += 180.0;
            }

            double snapped = Math.Round(a / SnapDegrees) * SnapDegrees;
            // Values from 172.5 up round to 180, which folds back to 0 to keep the result in
            // [0,180).
            if (snapped >= 180.0)
            {
                snapped -= 180.0;
            }

            return (float)snapped;
        }

        /// <summary>
        /// Dense rows are shifted so every odd row sits half a pitch along the
        /// row.
        /// </summary>
        float Shift(int row)
        {
            // Masking with 1 also marks negative odd rows as odd, where -1 % 2 would give -1.
            return Pattern == SowPattern.Dense && (row & 1) != 0 ? Pitch * 0.5f : 0f;
        }

        public GridSpot Spot(int row, int col)
        {
            float a = row * RowStep;
            float b = col * Pitch + Shift(row);
            float x = _rx * a + _fx * b;
            float z = _rz * a + _fz * b;
            return new GridSpot(row, col, x, z);
        }

        /// <summary>
        /// Sites inside the strip running along the heading from (cx,cz).
        /// Offsets measured along the heading run from <paramref name="back"/> to
        /// <paramref name="front"/> (back may be negative).
        /// </summary>
        public List<GridSpot> InStrip(float cx, float cz, float headingDeg, float halfWidth, float back, float front)
        {
            var result = new List<GridSpot>();

            if (front < back)
            {
                float swap = front;
                front = back;
                back = swap;
            }

            double rad = headingDeg * Math.PI / 180.0;
            float hfx = (float)Math.Sin(rad);
            float hfz = (float)Math.Cos(rad);
            float hrx = hfz;
            float hrz = -hfx;

            float minR = float.MaxValue, maxR = float.MinValue;
            float minF = float.MaxValue, maxF = float.MinValue;
            // The four strip corners are projected onto the lattice axes; their bounding box in
            // row and column units bounds every site that can fall inside.
            for (int c = 0; c < 4; c++)
            {
                float along = (c & 1) == 0 ? back : front;
                float across = (c & 2) == 0 ? -halfWidth : halfWidth;
                float px = cx + hfx * along + hrx * across;
                float pz = cz + hfz * along + hrz * across;

                float r = px * _rx + pz * _rz;
                float f = px * _fx + pz * _fz;
                if (r < minR) minR = r;
                if (r > maxR) maxR = r;
                if (f < minF) minF = f;
                if (f > maxF) maxF = f;
            }

            // One extra row and column on each side covers the dense half-pitch shift and rounding
            // at the edges.
            int r0 = (int)Math.Floor(minR / RowStep) - 1;
            int r1 = (int)Math.Ceiling(maxR / RowStep) + 1;
            int k0 = (int)Math.Floor(minF / Pitch) - 1;
            int k1 = (int)Math.Ceiling(maxF / Pitch) + 1;

            for (int r = r0; r <= r1; r++)
            {
                for (int col = k0; col <= k1; col++)
                {
                    GridSpot s = Spot(r, col);
                    float dx = s.X - cx;
                    float dz = s.Z - cz;
                    float along = dx * hfx + dz * hfz;
                    float across = dx * hrx + dz * hrz;
                    // The small tolerance keeps sites lying exactly on a border from being dropped
                    // by float error.
                    if (along < back - 0.0001f || along > front + 0.0001f)
                    {
                        continue;
                    }

                    if (Math.Abs(across) > halfWidth + 0.0001f)
                    {
                        continue;
                    }

                    result.Add(s);
                }
            }

            // Ordered back to front along the heading, then across it.
            result.Sort((p, q) =>
            {
                float pa = (p.X - cx) * hfx + (p.Z - cz) * hfz;
                float qa = (q.X - cx) * hfx + (q.Z - cz) * hfz;
                int c = pa.CompareTo(qa);
                if (c != 0)
                {
                    return c;
                }

                float pr = (p.X - cx) * hrx + (p.Z - cz) * hrz;
                float qr = (q.X - cx) * hrx + (q.Z - cz) * hrz;
                return pr.CompareTo(qr);
            });

            return result;
        }

        public List<GridSpot> InCircle(float cx, float cz, float radius)
        {
            var result = new List<GridSpot>();
            // A square strip aligned to the lattice and spanning the diameter holds the whole
            // circle; the distance test below trims its corners.
            foreach (GridSpot s in InStrip(cx, cz, AngleDeg, radius, -radius, radius))
            {
                float dx = s.X - cx;
                float dz = s.Z - cz;
                if (dx * dx + dz * dz <= radius * radius + 0.0001f)
                {
                    result.Add(s);
                }
            }

            // Nearest first; sites at equal distance keep no guaranteed order, as List.Sort is not
            // stable.
            result.Sort((p, q) =>
            {
                float pd = (p.X - cx) * (p.X - cx) + (p.Z - cz) * (p.Z - cz);
                float qd = (q.X - cx) * (q.X - cx) + (q.Z - cz) * (q.Z - cz);
                return pd.CompareTo(qd);
            });

            return result;
        }
    }
}
