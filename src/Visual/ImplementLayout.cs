using System.Collections.Generic;
using FarmingTools.Gameplay;
using UnityEngine;

namespace FarmingTools.Visual
{
    /// <summary>Geometry shared by the three implement models.</summary>
    internal sealed class ImplementLayout
    {
        public GameObject Root;
        /// <summary>
        /// Half the wheel track: wheels sit at x = ±0.8.
        /// </summary>
        public float WheelX = 0.8f;
        public Vector3 Attach = new Vector3(0, 0.58f, 2.08f);
        public Vector3 CenterOfMass = new Vector3(0, 0.55f, 0.45f);
        public Transform WorkFrame;

        /// <summary>Trigger collider of the cargo box, in cart-root coordinates.</summary>
        public Vector3 BoxCenter;
        public Vector3 BoxSize;

        /// <summary>Rope attach points, in cart-root coordinates.</summary>
        public Vector3 Line0;
        public Vector3 Line1;

        /// <summary>
        /// WorkBack and HalfWidth are copied onto the implement's role component by Pieces.Rebuild.
        /// </summary>
        public float WorkBack;
        public float HalfWidth;
        public Transform Reel;
        /// <summary>
        /// Each entry becomes a BoxCollider in cart-root coordinates.
        /// </summary>
        public readonly List<(Vector3 Center, Vector3 Size)> Solids = new List<(Vector3, Vector3)>();
    }
}
