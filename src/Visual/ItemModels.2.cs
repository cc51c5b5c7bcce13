using System.Collections.Generic;
using UnityEngine;

namespace FarmingTools.Visual
{
    /// <summary>Code-built models for custom items.</summary>
    internal static class ItemModels
    {
        /// <summary>
        /// Builds the pouch under an inactive root kept across scene loads, so it can be used as a
        /// template; the caller owns the returned object.
        /// </summary>
        public static GameObject SeedPouch()
        {
            // Materials must exist before the part set is keyed by them; Init is cheap to repeat
            // once every game material has been found.
            Mats.Init();

            var root = new GameObject("ft_seedpouch");
            root.SetActive(false);
            Object.DontDestroyOnLoad(root);

            var set = new PartSet();

            // Cloth body: tall, narrow at the drawstring, swelling through the middle, squat at the
            // base.
            var body = new List<Vector2>
            {
                new Vector2(0.000f, 0.000f),
                new Vector2(0.050f, 0.004f),
                new Vector2(0.082f, 0.030f),
                new Vector2(0.092f, 0.075f),
                new Vector2(0.085f, 0.120f),
                new Vector2(0.062f, 0.160f),
                new Vector2(0.034f, 0.185f),
                new Vector2(0.030f, 0.200f),
                new Vector2(0.045f, 0.225f),
                new Vector2(0.062f, 0.245f),
                new Vector2(0.058f, 0.250f),
                new Vector2(0.040f, 0.232f),
                new Vector2(0.028f, 0.215f),
                new Vector2(0.000f, 0.215f),
            };
            // Profile points are (radius, height) pairs; the last point closes the mouth at radius
            // zero, so the lathed body has a lid at the throat.
            MeshKit.Lathe(set[Mats.Hide], body, 16, 2f, 3f);

            // Drawstring: a torus gathering the throat, with a tail hanging off the side.
            MeshKit.Torus(set[Mats.Rope], new Vector3(0, 0.195f, 0), Quaternion.identity, 0.033f, 0.008f, 14, 6);
            // The two tail strands start on either side of the knot, one at z 0.010 and one at z
            // -0.010, so they hang apart.
            MeshKit.Cylinder(set[Mats.Rope], new Vector3(0.030f, 0.192f, 0.010f), new Vector3(0.050f, 0.130f, 0.030f), 0.006f, 5);
            MeshKit.Cylinder(set[Mats.Rope], new Vector3(0.030f, 0.192f, -0.010f), new Vector3(0.056f, 0.140f, -0.020f), 0.006f, 5);
            // Rotated 90 degrees about X, this ring stands upright as a loop above the mouth.
            MeshKit.Torus(set[Mats.Rope], new Vector3(-0.030f, 0.250f, 0), Quaternion.Euler(90f, 0f, 0f), 0.030f, 0.006f, 12, 5);

            // Seeds peeking out of the mouth.
            for (int i = 0; i < 7; i++)
            {
                // Angle steps of 0.9 radians put seven seeds across about 6.3 radians, a little
                // over one full turn, so they do not line up.
                float a = i * 0.9f;
                // Radius cycles 0.012, 0.019, 0.026 for i mod 3, and the height alternates by
                // 0.004, which scatters the seeds.
                float r = 0.012f + (i % 3) * 0.0070f;
                MeshKit.Ellipsoid(set[Mats.Seed],
                    new Vector3(Mathf.Cos(a) * r, 0.218f + (i % 2) * 0.004f, Mathf.Sin(a) * r),
                    new Vector3(0.008f, 0.005f, 0.006f), Quaternion.Euler(0f, a * 57f, 20f), 6, 4);
            }

            // Emit clears the set, so nothing can be added to it afterwards.
            set.Emit(root.transform, "pouch");
            return root;
        }
    }
}
