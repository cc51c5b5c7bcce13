using FarmingTools.Core;
using UnityEngine;

namespace FarmingTools.Gameplay
{
    /// <summary>One field crop as Crops finds it: the plant piece, the seed it costs and the room it needs.</summary>
    internal sealed class FieldCrop
    {
        public GameObject Prefab;
        public string Name;
        public int Hash;
        public Plant Plant;
        public Piece Piece;
        public ItemDrop Seed;
        public int SeedAmount;
        /// <summary>Prefab name of the item the grown plant yields.</summary>
        public string Yield;
        public CropSpacing Spacing;
        /// <summary>Grown for its seed rather than for food.</summary>
        public bool ForSeed;

        public override string ToString()
        {
            return $"{Name}: seed {(Seed != null ? Seed.name : "?")} x{SeedAmount}, yield {Yield}{(ForSeed ? " (for seed)" : "")}, "
                   + $"grow {Spacing.GrowRadius:0.00} m, reach {Spacing.Reach:0.00} m, pitch {CropRoom.Pitch(Spacing):0.00} m";
        }
    }
}
