/*
 * Builds three farm-implement models (plough, seed drill, reaper) entirely from primitive meshes
 * and returns each as an ImplementLayout. Every public builder calls Mats.Init first, creates a
 * hidden root GameObject that survives scene loads, and collects geometry by material in one
 * PartSet. It emits the fixed chassis under Root, then opens a child frame at a pivot and emits
 * the moving parts into it, with their coordinates shifted by that pivot. It finishes by filling
 * in collision boxes, the two hitch line points and the remaining layout values. The private
 * helpers (Beam, Rod, PrismX, Cog, Spring) only append geometry to a PartSet; nothing appears
 * until Emit is called.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FarmingTools.Visual
{
    /// <summary>
    /// Hand-modelled implements: plough, seed drill and reaper, all built from primitives.
    ///
    /// Layouts return two frames: <c>WorkFrame</c> is everything that lowers and spins with the
    /// lift animation; the chassis (<c>Root</c>) stays put. Geometry reads Z+ forward (hitch end),
    /// X+ right.
    /// </summary>
    internal static class ImplementModels
    {
        /// <summary>
        /// Axle height, shared by all three models for axle rods, axle caps and drive gears; the
        /// plough deck and the seed-drill coulter pivot are derived from it.
        /// </summary>
        public const float AxleY = 0.52f;
        /// <summary>
        /// Fore-aft position of the axle, slightly behind the origin since Z+ is the hitch end; it
        /// is used as the pivot Z for the plough shares and the seed-drill coulters.
        /// </summary>
        public const float AxleZ = -0.13f;

        /// <summary>
        /// Draws a rectangular bar from a to b: a box centred at the midpoint, w wide, h high, as
        /// long as the distance between the points, with its length turned to face along a→b.
        /// </summary>
        static void Beam(PartSet ps, Material mat, Vector3 a, Vector3 b, float w, float h, float uv = 2f)
        {
            Vector3 d = b - a;
            // A zero-length bar has no direction to face, so it is skipped instead of producing a
            // degenerate rotation.
            if (d.sqrMagnitude < 1e-6f) return;
            // LookRotation fails when the direction is parallel to the up hint, so near-vertical
            // bars switch to Vector3.forward. Example: a→b = (0,1,0) gives |y| = 1 > 0.95, so
            // forward is used.
            var rot = Quaternion.LookRotation(d.normalized, Mathf.Abs(d.normalized.y) > 0.95f ? Vector3.forward : Vector3.up);
            MeshKit.Box(ps[mat], (a + b) * 0.5f, new Vector3(w, h, d.magnitude), rot, uv);
        }

        static void Rod(PartSet ps, Material mat, Vector3 a, Vector3 b, float r, int seg = 8)
            => MeshKit.Cylinder(ps[mat], a, b, r, seg, true, 1f, 1f);

        /// <summary>An x-extruded prism: 2D section (x = front-back, y = up) swept from x0 to x1.</summary>
        static void PrismX(PartSet ps, Material mat, IList<Vector2> sec, float x0, float x1, bool caps = true)
        {
            var b = ps[mat];
            int n = sec.Count;
            for (int i = 0; i < n; i++)
            {
                Vector2 p = sec[i], q = sec[(i + 1) % n];
                Vector2 e = (q - p).normalized;
                // Rotating the edge direction a quarter turn in the YZ plane gives a face normal
                // perpendicular to that edge and to the sweep axis.
                var nrm = new Vector3(0, -e.y, e.x);
                Vector3 a0 = new Vector3(x0, p.x, p.y), b0 = new Vector3(x0, q.x, q.y),
                        c0 = new Vector3(x1, q.x, q.y), d0 = new Vector3(x1, p.x, p.y);
                // Side UVs are twice the world length in each direction, so texture density stays
                // the same whatever the prism's size.
                float len = (q - p).magnitude, len2 = x1 - x0;
                int ia = b.Add(a0, nrm, new Vector2(0, 0));
                int ib = b.Add(b0, nrm, new Vector2(0, len * 2));
                int ic = b.Add(c0, nrm, new Vector2(len2 * 2, len * 2));
                int id = b.Add(d0, nrm, new Vector2(len2 * 2, 0));
                // The quad is added in both windings so each wall is visible from inside and
                // outside; both copies use the same normal.
                b.Quad(ia, ib, ic, id);
                b.Quad(ia, id, ic, ib);
            }
            if (!caps) return;
            // The two caps sit at x0 facing −X and at x1 facing +X.
            for (int s = 0; s < 2; s++)
            {
                float x = s == 0 ? x0 : x1;
                var nrm = new Vector3(s == 0 ? -1f : 1f, 0, 0);
                // section centroid for the cap fan
                Vector2 cen = Avg(sec);
                // Each cap is a triangle fan from the centroid, so it only fills the outline
                // correctly when every edge can be seen from the centroid, as with the convex
                // quads used here.
                int ci = b.Add(new Vector3(x, cen.x, cen.y), nrm, new Vector2(0.5f, 0.5f));
                for (int i = 0; i < n; i++)
                {
                    Vector2 p = sec[i], q = sec[(i + 1) % n];
                    // Cap UVs come straight from section coordinates scaled by 2, the same scale
                    // as the side faces.
                    int ip = b.Add(new Vector3(x, p.x, p.y), nrm, new Vector2(p.y * 2, p.x * 2));
                    int iq = b.Add(new Vector3(x, q.x, q.y), nrm, new Vector2(q.y * 2, q.x * 2));
                    // Each fan triangle is also added in both windings, like the side quads.
                    b.Tri(ci, ip, iq);
                    b.Tri(ci, iq, ip);
                }
            }
        }

        /// <summary>
        /// Plain arithmetic mean of the points; an empty list divides by zero and returns NaN
        /// components.
        /// </summary>
        static Vector2 Avg(IList<Vector2> p)
        {
            var a = Vector2.zero;
            foreach (var q in p) a += q;
            return a / p.Count;
        }

        /// <summary>
        /// Gear with its axis along world X: a 20-sided disc thick wide, a hub at a quarter of the
        /// radius and twice as wide, and teeth evenly spaced around the rim.
        /// </summary>
        static void Cog(PartSet ps, Material mat, Vector3 c, float r, float thick, int teeth)
        {
            MeshKit.Cylinder(ps[mat], c - Vector3.right * thick * .5f, c + Vector3.right * thick * .5f, r, 20);
            MeshKit.Cylinder(ps[mat], c - Vector3.right * thick, c + Vector3.right * thick, r * .25f, 10);
            for (int i = 0; i < teeth; i++)
            {
                // Teeth are spaced evenly around the full circle; the seed drill's 12-tooth axle
                // cog puts them 30° apart.
                float a = i * Mathf.PI * 2 / teeth;
                var dirw = new Vector3(0, Mathf.Cos(a), Mathf.Sin(a));
                // Each tooth sits 0.02 outside the rim and is rotated so its local up points
                // outward from the centre.
                MeshKit.Box(ps[mat], c + dirw * (r + .02f), new Vector3(thick, .045f, .04f),
                    Quaternion.LookRotation(Vector3.right, dirw), 4f);
            }
        }

        /// <summary>Light coil-spring helix between two points.</summary>
        static void Spring(PartSet ps, Material mat, Vector3 a, Vector3 b, float r, int turns)
        {
            Vector3 d = b - a;
            // The rotation takes the helix's local Y axis onto the a→b direction, so the coil can
            // be laid out in local XZ and then turned.
            var rot = Quaternion.FromToRotation(Vector3.up, d.normalized);
            // Ten straight pieces per turn; the seed drill's 7-turn springs therefore have 70 thin
            // cylinders.
            int seg = turns * 10;
            Vector3 prev = a + rot * new Vector3(r, 0, 0);
            for (int i = 1; i <= seg; i++)
            {
                float t = (float)i / seg;
                float ang = t * turns * Mathf.PI * 2;
                // Each point moves a fraction t along a→b and t·turns full circles around the axis
                // at radius r, which gives the helix.
                Vector3 p = a + d * t + rot * new Vector3(Mathf.Cos(ang) * r, 0, Mathf.Sin(ang) * r);
                MeshKit.Cylinder(ps[mat], prev, p, 0.009f, 5, false);
                prev = p;
            }
        }

        /// <summary>
        /// Creates the pivot transform for moving parts at the given point under Root, with no
        /// rotation.
        /// </summary>
        static Transform Frame(GameObject root, string name, Vector3 pivot)
            => MeshKit.Child(root.transform, name, pivot, Quaternion.identity);

        // ─────────────────────────────────────────────────────────────────────
        public static ImplementLayout Plough()
        {
            // Material fields are read below, so Mats.Init runs before any geometry is built.
            Mats.Init();
            var g = new ImplementLayout { Root = new GameObject("ft_plough_model"), WheelX = 0.86f, WorkBack = 1.08f, HalfWidth = 0.9f };
            // The root stays inactive and persists across scene loads, so the model is kept as a
            // hidden template instead of being shown where it is built.
            g.Root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(g.Root);

            var body = new PartSet();
            // Chassis deck height: 0.52 + 0.10 = 0.62.
            float deck = AxleY + 0.10f;

            // s is −1 and then +1, mirroring each side part across X = 0.
            for (int s = -1; s <= 1; s += 2)
            {
                // Draw bar, side rail and handle brace.
                Beam(body, Mats.DarkWood, new Vector3(s * 0.66f, deck, 0.25f), new Vector3(s * 0.60f, 0.74f, 2.2f), 0.08f, 0.09f);
                Beam(body, Mats.DarkWood, new Vector3(s * 0.74f, deck, 0.35f), new Vector3(s * 0.74f, deck - 0.03f, -1.3f), 0.10f, 0.12f);
                Beam(body, Mats.Wood, new Vector3(s * 0.60f, deck + 0.05f, -1.25f), new Vector3(s * 0.40f, 1.08f, -1.8f), 0.06f, 0.07f);
                // Axle cap.
                MeshKit.Box(body[Mats.Iron], new Vector3(s * 0.74f, 0.57f, AxleZ), new Vector3(0.13f, 0.14f, 0.16f), Quaternion.identity, 4f);
            }
            // Cross rails (front yoke, rear rail, hitch rail) and the centre beam.
            Beam(body, Mats.DarkWood, new Vector3(-0.80f, deck, 0.30f), new Vector3(0.80f, deck, 0.30f), 0.10f, 0.10f);
            Beam(body, Mats.DarkWood, new Vector3(-0.80f, deck - 0.03f, -1.25f), new Vector3(0.80f, deck - 0.03f, -1.25f), 0.10f, 0.10f);
            Beam(body, Mats.DarkWood, new Vector3(-0.60f, 0.71f, 1.25f), new Vector3(0.60f, 0.71f, 1.25f), 0.07f, 0.07f);
            // The centre beam slopes from 0.72 at the hitch end (z 1.25) down to 0.64 at the rear
            // rail.
            Beam(body, Mats.DarkWood, new Vector3(0f, 0.72f, 1.25f), new Vector3(0f, deck + 0.02f, -1.25f), 0.14f, 0.16f);

            // Iron bands along the centre beam.
            for (float z = 0.9f; z > -1.2f; z -= 0.7f)
                MeshKit.Box(body[Mats.Iron], new Vector3(0f, 0.66f + (z + 1.25f) * 0.04f, z),
                    new Vector3(0.16f, 0.18f, 0.05f), Quaternion.Euler(-2.3f, 0, 0), 4f);
            // The handle cross bar.
            Beam(body, Mats.Wood, new Vector3(-0.42f, 1.06f, -1.78f), new Vector3(0.42f, 1.06f, -1.78f), 0.05f, 0.05f);

            // Axle.
            Rod(body, Mats.Iron, new Vector3(-0.9f, AxleY, AxleZ), new Vector3(0.9f, AxleY, AxleZ), 0.035f);
            // Hitch brackets.
            for (int s = -1; s <= 1; s += 2)
                MeshKit.Box(body[Mats.Iron], new Vector3(s * 0.6f, 0.735f, 2.1f),
                    new Vector3(0.1f, 0.11f, 0.12f), Quaternion.Euler(-4f, 0, 0), 4f);

            // The chassis geometry gathered so far goes under Root as "body"; the same PartSet is
            // then reused for the share frame.
            body.Emit(g.Root.transform, "body");

            // Share frame: two beams, each with a standard, a blade, a share point and
            // mouldboard plates.
            var o = new Vector3(0f, deck - 0.02f, AxleZ);
            // pivot-local
            Vector3 L(float x, float y, float z) => new Vector3(x, y, z) - o;

            g.WorkFrame = Frame(g.Root, "shares", o);
            foreach (float x in new[] { -0.45f, 0.45f })
            {
                // Beam and standard.
                Beam(body, Mats.DarkWood, L(x, deck - 0.08f, -0.08f), L(x, deck - 0.10f, -1.12f), 0.09f, 0.10f);
                Beam(body, Mats.Iron, L(x, deck - 0.14f, -0.86f), L(x, 0.06f, -0.98f), 0.05f, 0.08f, 4f);
                // Blade.
                MeshKit.Box(body[Mats.Iron], L(x - 0.03f, 0.32f, -0.6f), new Vector3(0.016f, 0.48f, 0.12f), Quaternion.Euler(18f, 0, 0), 4f);
                // Share point outline in the XZ plane, given in chassis coordinates: a triangle
                // pointing back, with its tip at z −0.7.
                var sharePoint = new List<Vector2> { new Vector2(x - 0.14f, -1.02f), new Vector2(x - 0.02f, -0.7f), new Vector2(x + 0.1f, -1.02f) };
                // The extrusion does not go through L, so Push(−o) before and Pop after shift its
                // chassis-space outline into pivot space; the two calls must stay paired.
                body.Push(-o, Quaternion.identity);
                MeshKit.ExtrudeXZ(body[Mats.Iron], sharePoint, -0.02f, 0.025f, 4f);
                body.Pop();
                // Mouldboard plates.
                MeshKit.Box(body[Mats.Iron], L(x + 0.10f, 0.14f, -0.98f), new Vector3(0.36f, 0.28f, 0.025f), Quaternion.Euler(-28f, 42f, -12f), 4f);
                MeshKit.Box(body[Mats.Iron], L(x + 0.20f, 0.20f, -1.10f), new Vector3(0.20f, 0.20f, 0.025f), Quaternion.Euler(-35f, 62f, -18f), 4f);
            }
            // Everything built since the body Emit goes under the pivot frame, so it moves with
            // the lift.
            body.Emit(g.WorkFrame, "shares");

            // Each Solids entry is a box centre and size in chassis space; this one covers the
            // deck, centred midway along its z span of 0.35 to −1.3.
            g.Solids.Add((new Vector3(0, deck, -0.47f), new Vector3(1.6f, 0.14f, 1.6f)));
            g.Solids.Add((new Vector3(0, 0.9f, -1.6f), new Vector3(0.9f, 0.30f, 0.3f)));
            for (int s = -1; s <= 1; s += 2) g.Solids.Add((new Vector3(s * 0.64f, 0.69f, 1.25f), new Vector3(0.08f, 0.1f, 1.9f)));
            // Line0 and Line1 are the two points either side of the centre at the hitch end,
            // beside the brackets at z 2.1.
            g.Line0 = new Vector3(-0.6f, 0.75f, 2.15f);
            g.Line1 = new Vector3( 0.6f, 0.75f, 2.15f);
            // This is the WorkBack value the layout returns with.
            g.WorkBack = 0.98f;
            return g;
        }

        // ─────────────────────────────────────────────────────────────────────
        public static ImplementLayout SeedDrill()
        {
            Mats.Init();
            var g = new ImplementLayout { Root = new GameObject("ft_seeddrill_model"), WheelX = 1.36f, HalfWidth = 1.5f };
            g.Root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(g.Root);

            var body = new PartSet();
            // Same deck height as the plough: 0.62.
            float deck = AxleY + 0.10f;

            for (int s = -1; s <= 1; s += 2)
            {
                Beam(body, Mats.DvergrWood, new Vector3(s * 1.22f, deck, 0.38f), new Vector3(s * 1.22f, deck, -0.98f), 0.10f, 0.12f);
                Beam(body, Mats.DvergrWood, new Vector3(s * 0.64f, deck, 0.38f), new Vector3(s * 0.60f, 0.74f, 2.2f), 0.08f, 0.09f);
                MeshKit.Box(body[Mats.DvergrMetal], new Vector3(s * 1.22f, 0.57f, AxleZ), new Vector3(0.14f, 0.15f, 0.18f), Quaternion.identity, 4f);
                MeshKit.Box(body[Mats.Copper], new Vector3(s * 0.6f, 0.735f, 2.1f), new Vector3(0.1f, 0.11f, 0.12f), Quaternion.Euler(-4, 0, 0), 4f);
            }
            Beam(body, Mats.DvergrWood, new Vector3(-1.30f, deck, 0.38f), new Vector3(1.30f, deck, 0.38f), 0.10f, 0.10f);
            Beam(body, Mats.DvergrWood, new Vector3(-1.30f, deck, -0.98f), new Vector3(1.30f, deck, -0.98f), 0.10f, 0.10f);
            Beam(body, Mats.DvergrWood, new Vector3(-0.63f, 0.71f, 1.25f), new Vector3(0.63f, 0.71f, 1.25f), 0.07f, 0.07f);
            Rod(body, Mats.DvergrMetal, new Vector3(-1.40f, AxleY, AxleZ), new Vector3(1.40f, AxleY, AxleZ), 0.04f);

            // The seed hopper: a trapezoidal wooden box (wider up top), built as an
            // x-extruded prism.
            var pan = new List<Vector2>
            {
                new Vector2(0.7f, -0.38f), new Vector2(0.7f, 0.08f),
                new Vector2(1.28f, 0.28f), new Vector2(1.28f, -0.6f)
            };
            // The hopper walls run the full 2.64 width, from x −1.32 to 1.32, and are capped at
            // both ends.
            PrismX(body, Mats.DvergrWood, pan, -1.32f, 1.32f);
            // Metal straps on the hopper walls, copper top rims and a wooden lid.
            foreach (float x in new[] { -1.28f, -0.43f, 0.43f, 1.28f })
            {
                // The front straps lean −21° and the rear straps +14°, matching the slope of the
                // hopper walls they lie on.
                MeshKit.Box(body[Mats.DvergrMetal], new Vector3(x, 0.99f, 0.19f), new Vector3(0.06f, 0.64f, 0.02f), Quaternion.Euler(-21f, 0, 0), 4f);
                MeshKit.Box(body[Mats.DvergrMetal], new Vector3(x, 0.99f, -0.5f), new Vector3(0.06f, 0.60f, 0.02f), Quaternion.Euler(14f, 0, 0), 4f);
            }
            Beam(body, Mats.Copper, new Vector3(-1.32f, 1.29f, 0.28f), new Vector3(1.32f, 1.29f, 0.28f), 0.04f, 0.04f, 4f);
            Beam(body, Mats.Copper, new Vector3(-1.32f, 1.29f, -0.60f), new Vector3(1.32f, 1.29f, -0.60f), 0.04f, 0.04f, 4f);
            // The lid spans the hopper width plus the rims and tilts 9°.
            MeshKit.Box(body[Mats.DvergrWood], new Vector3(0, 1.36f, -0.17f), new Vector3(2.66f, 0.03f, 0.9f), Quaternion.Euler(-9, 0, 0), 2f);

            // Upright posts under the hopper.
            for (int s = -1; s <= 1; s += 2)
                foreach (float z in new[] { -0.35f, 0.05f })
                    Beam(body, Mats.DvergrMetal, new Vector3(s * 1.15f, deck + 0.05f, z), new Vector3(s * 1.15f, 0.72f, z), 0.05f, 0.05f, 4f);

            // Seed tubes: copper stems with tapered spouts.
            foreach (float x in new[] { -1.20f, -0.6f, 0f, 0.6f, 1.20f })
            {
                // Five tubes at the same X positions as the five coulters below, running down and
                // back from under the hopper.
                Rod(body, Mats.Copper, new Vector3(x, 0.71f, -0.15f), new Vector3(x, 0.42f, -0.62f), 0.028f);
                MeshKit.Cylinder(body[Mats.Copper], new Vector3(x, 0.47f, -0.55f), new Vector3(x, 0.38f, -0.67f), 0.045f, 0.03f, 8, true, true);
            }
            // Gear train + exposed drive shaft up to the metering cog.
            Cog(body, Mats.Copper, new Vector3(-1.08f, AxleY, AxleZ), 0.16f, 0.04f, 12);
            // The upper cog sits at the same X as the axle cog, and the bar on the next line links
            // the two centres.
            Cog(body, Mats.Copper, new Vector3(-1.08f, 0.82f, -0.2f), 0.10f, 0.035f, 9);
            Beam(body, Mats.DvergrMetal, new Vector3(-1.08f, AxleY, AxleZ), new Vector3(-1.08f, 0.82f, -0.2f), 0.025f, 0.09f, 4f);

            // The chassis, hopper and gear train are emitted to Root before the coulter parts are
            // collected.
            body.Emit(g.Root.transform, "body");

            // Working frame parts, pivot-local.
            var o = new Vector3(0f, AxleY, AxleZ);
            // Coulter pivot-local conversion, with the pivot exactly on the axle line, (0, 0.52,
            // −0.13).
            Vector3 L(float x, float y, float z) => new Vector3(x, y, z) - o;
            g.WorkFrame = Frame(g.Root, "coulters", o);

            // Transverse rail the coulters bolt to, side legs up from the axle, and the
            // coulter discs with their mounting stems.
            Beam(body, Mats.DvergrMetal, L(-1.30f, 0.36f, -0.7f), L(1.30f, 0.36f, -0.7f), 0.05f, 0.06f, 4f);
            foreach (float s in new[] { -1f, 1f })
                Beam(body, Mats.DvergrMetal, L(s * 1.30f, AxleY, -0.21f), L(s * 1.30f, 0.36f, -0.7f), 0.05f, 0.05f, 4f);
            foreach (float x in new[] { -1.20f, -0.6f, 0f, 0.6f, 1.20f })
            {
                Beam(body, Mats.DvergrMetal, L(x, 0.36f, -0.7f), L(x, 0.14f, -0.86f), 0.035f, 0.05f, 4f);
                // Each disc is a 0.024-thick cylinder along X with a 0.13 radius, on a plane
                // facing sideways like a rolling wheel.
                MeshKit.Cylinder(body[Mats.Iron], L(x - 0.012f, 0.13f, -0.88f), L(x + 0.012f, 0.13f, -0.88f), 0.13f, 18);
                MeshKit.Box(body[Mats.Copper], L(x + 0.04f, 0.10f, -0.98f), new Vector3(0.04f, 0.14f, 0.10f), Quaternion.Euler(20, 0, 0), 4f);
            }
            body.Emit(g.WorkFrame, "coulters");

            // Decorative coil springs.
            foreach (float x in new[] { -0.9f, 0.9f })
                Spring(body, Mats.Copper, new Vector3(x, deck - 0.05f, -0.92f), new Vector3(x, 0.40f, -0.72f), 0.035f, 7);
            // The springs are emitted under Root, not the coulter frame, so they stay still while
            // the coulters move.
            body.Emit(g.Root.transform, "springs");

            g.Solids.Add((new Vector3(0, deck, -0.30f), new Vector3(2.60f, 0.14f, 1.45f)));
            for (int s = -1; s <= 1; s += 2) g.Solids.Add((new Vector3(s * 0.63f, 0.69f, 1.30f), new Vector3(0.08f, 0.1f, 1.85f)));
            // BoxCenter and BoxSize roughly enclose the hopper: its walls run from 0.7 to 1.28 in
            // height and the box is 2.66 wide.
            g.BoxCenter = new Vector3(0, 1.01f, -0.16f);
            g.BoxSize = new Vector3(2.66f, 0.64f, 0.86f);
            g.Line0 = new Vector3(-0.6f, 0.75f, 2.15f);
            g.Line1 = new Vector3( 0.6f, 0.75f, 2.15f);
            g.WorkBack = 0.88f;
            return g;
        }

        // ─────────────────────────────────────────────────────────────────────
        // Reaper — ash/flametal. Fingered cutterbar on a ~3.1m header, slatted reel.
        // ─────────────────────────────────────────────────────────────────────
        public static ImplementLayout Reaper()
        {
            Mats.Init();
            // The reaper has no deck variable; its tray floor is set at 0.56.
            var g = new ImplementLayout { Root = new GameObject("ft_reaper_model"), WheelX = 0.86f, HalfWidth = 1.5f };
            g.Root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(g.Root);

            var body = new PartSet();

            // Ashwood tray with walls, flametal corner posts and top rails.
            MeshKit.Box(body[Mats.Ashwood], new Vector3(0, 0.56f, -0.05f), new Vector3(1.48f, 0.06f, 2.0f), Quaternion.identity, 2f);
            for (int s = -1; s <= 1; s += 2)
            {
                MeshKit.Box(body[Mats.Ashwood], new Vector3(s * 0.74f, 0.82f, -0.05f), new Vector3(0.05f, 0.52f, 2.0f), Quaternion.identity, 2f);
                // Each pass draws one end wall: the rear one at z −1.05 for s = −1 and the front
                // one at 0.95 for s = +1.
                MeshKit.Box(body[Mats.Ashwood], new Vector3(0, 0.82f, s < 0 ? -1.05f : 0.95f), new Vector3(1.48f, 0.52f, 0.05f), Quaternion.identity, 2f);
                foreach (float z in new[] { -1.05f, 0.95f })
                    MeshKit.Box(body[Mats.Flametal], new Vector3(s * 0.74f, 0.84f, z), new Vector3(0.08f, 0.58f, 0.08f), Quaternion.identity, 4f);
                Beam(body, Mats.Flametal, new Vector3(s * 0.74f, 1.10f, -1.05f), new Vector3(s * 0.74f, 1.10f, 0.95f), 0.07f, 0.04f, 4f);
                // Likewise adds the rear or front top rail, so the two passes together close the
                // rim.
                Beam(body, Mats.Flametal, new Vector3(-0.74f, 1.10f, s < 0 ? -1.05f : 0.95f), new Vector3(0.74f, 1.10f, s < 0 ? -1.05f : 0.95f), 0.07f, 0.04f, 4f);
                MeshKit.Box(body[Mats.Flametal], new Vector3(s * 0.74f, 0.57f, AxleZ), new Vector3(0.12f, 0.14f, 0.16f), Quaternion.identity, 4f);
                Beam(body, Mats.Ashwood, new Vector3(s * 0.62f, 1.03f, 0.90f), new Vector3(s * 0.60f, 0.74f, 2.2f), 0.08f, 0.09f);
                MeshKit.Box(body[Mats.Flametal], new Vector3(s * 0.6f, 0.735f, 2.1f), new Vector3(0.1f, 0.11f, 0.12f), Quaternion.Euler(-4, 0, 0), 4f);
            }
            Rod(body, Mats.Flametal, new Vector3(-0.9f, AxleY, AxleZ), new Vector3(0.9f, AxleY, AxleZ), 0.04f);
            // Drive gear and its shaft up from the axle.
            Cog(body, Mats.BlackMetal, new Vector3(0.8f, 0.82f, 0.75f), 0.2f, 0.05f, 12);
            Beam(body, Mats.BlackMetal, new Vector3(0.8f, AxleY, AxleZ), new Vector3(0.8f, 0.82f, 0.75f), 0.03f, 0.08f, 4f);
            body.Emit(g.Root.transform, "body");

            // The header pivot sits at the front of the tray floor; the literal must stay the same
            // as pivot on the next line, because L subtracts pivot.
            g.WorkFrame = MeshKit.Child(g.Root.transform, "header", new Vector3(0, 0.56f, 0.95f), Quaternion.identity);
            var pivot = new Vector3(0, 0.56f, 0.95f);
            // Cutterbar: a steel back-bar with a run of pointed fingers.
            Beam(body, Mats.Flametal, L(-1.55f, 0.10f, 1.30f), L(1.55f, 0.10f, 1.30f), 0.06f, 0.035f, 4f);
            // Fingers 0.1 apart from x −1.5 to 1.5, 31 in all, each a triangle pointing forward to
            // z 1.4 from the bar at z 1.3.
            for (float x = -1.5f; x <= 1.55f; x += 0.1f)
            {
                var finger = new List<Vector2> { new Vector2(x - 0.025f, 1.28f), new Vector2(x, 1.4f), new Vector2(x + 0.025f, 1.28f) };
                // As with the plough share, Push/Pop shift the chassis-space finger outline into
                // header space.
                body.Push(-pivot, Quaternion.identity);
                MeshKit.ExtrudeXZ(body[Mats.Iron], finger, 0.085f, 0.11f, 6f);
                body.Pop();
            }
            // Header platform.
            MeshKit.Box(body[Mats.Ashwood], L(0f, 0.12f, 1.125f), new Vector3(3.1f, 0.03f, 0.4f), Quaternion.Euler(-12f, 0, 0), 2f);
            // Side boards and reel arms.
            for (int s = -1; s <= 1; s += 2)
            {
                var side = new List<Vector2>
                {
                    new Vector2(0.05f, 0.95f), new Vector2(0.05f, 1.42f),
                    new Vector2(0.85f, 1.2f), new Vector2(0.85f, 0.95f)
                };
                // The board outline is given as (height, z) in chassis space, and subtracting
                // pivot y and z makes it header-local; X needs no shift because pivot.x is 0.
                PrismX(body, Mats.Ashwood, side.ConvertAll(v => new Vector2(v.x - pivot.y, v.y - pivot.z)), s * 1.55f - 0.02f, s * 1.55f + 0.02f);
                Beam(body, Mats.Flametal, L(s * 1.55f, 0.85f, 1.0f), L(s * 1.55f, 0.60f, 1.20f), 0.05f, 0.05f, 4f);
            }
            body.Emit(g.WorkFrame, "header");

            // Reel: a tube with five slatted bats on spokes.
            var reel = MeshKit.Child(g.WorkFrame, "reel", L(0, 0.60f, 1.20f), Quaternion.identity);
            // The reel axle runs along local X, the same axis the frame turns around.
            Rod(body, Mats.Flametal, new Vector3(-1.55f, 0, 0), new Vector3(1.55f, 0, 0), 0.035f);
            const int bats = 5;
            for (int i = 0; i < bats; i++)
            {
                // Five bats at 72° steps, each 0.30 from the axle and joined to it by three
                // spokes.
                float a = i * Mathf.PI * 2 / bats;
                var d = new Vector3(0, Mathf.Cos(a), Mathf.Sin(a));
                Beam(body, Mats.Ashwood, new Vector3(-1.47f, 0, 0) + d * 0.30f, new Vector3(1.47f, 0, 0) + d * 0.30f, 0.05f, 0.025f);
                foreach (float sx in new[] { -1.45f, 0f, 1.45f })
                    Rod(body, Mats.Flametal, new Vector3(sx, 0, 0), new Vector3(sx, 0, 0) + d * 0.30f, 0.015f, 5);
            }
            body.Emit(reel, "reel");
            // The layout keeps a reference to the reel transform, so callers can reach it
            // separately from the header.
            g.Reel = reel;

            g.Solids.Add((new Vector3(0, 0.82f, -0.05f), new Vector3(1.5f, 0.52f, 2.0f)));
            for (int s = -1; s <= 1; s += 2) g.Solids.Add((new Vector3(s * 0.61f, 0.82f, 1.60f), new Vector3(0.08f, 0.10f, 1.3f)));
            g.BoxCenter = new Vector3(0f, 0.84f, -0.05f);
            g.BoxSize = new Vector3(1.48f, 0.56f, 2.0f);
            g.Line0 = new Vector3(-0.6f, 0.75f, 2.15f);
            g.Line1 = new Vector3( 0.6f, 0.75f, 2.15f);
            // Negative here, unlike the other two models.
            g.WorkBack = -1.30f;
            return g;

            // A local function can be called before its declaration; it captures pivot, which is
            // set before the first call.
            Vector3 L(float x, float y, float z) => new Vector3(x, y, z) - pivot;
        }
    }
}
