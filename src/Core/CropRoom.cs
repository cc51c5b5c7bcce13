using System;

namespace FarmingTools.Core
{
    /// <summary>
    /// Two-circle packing: the minimum distance at which two crops neither share
    /// ground nor lose it to one another's reach.
    /// </summary>
    public static class CropRoom
    {
        /// <summary>Clearance added over the bare contact distance.</summary>
        public const float Margin = 0.05f;

        /// <summary>
        /// Minimum allowed distance between plant centres: the larger of each
        /// plant's grown radius against the other's reach.
        /// </summary>
        public static float MinDistance(CropSpacing a, CropSpacing b)
        {
            // Both pairings are checked because one crop's grown radius may meet the other's
            // reach. Example: grow 1, reach 0.5 against grow 0.4, reach 0.8 gives max(1.8, 0.9) =
            // 1.8.
            return Math.Max(a.GrowRadius + b.Reach, b.GrowRadius + a.Reach);
        }

        /// <summary>
        /// The pitch used on the lattice: the minimum distance between two plants
        /// of the same kind, plus the margin.
        /// </summary>
        public static float Pitch(CropSpacing c)
        {
            // Same kind, so both sides are equal: grow 1 and reach 0.5 give 1.5 + 0.05 = 1.55.
            return MinDistance(c, c) + Margin;
        }
    }
}
