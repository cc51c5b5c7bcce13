// Stand-in for the Jotunn library: configurations of custom pieces, items and their requirements.
using System;
using System.Collections.Generic;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        // Game requirements for the item prefab names; unknown items are left out.
        internal static Piece.Requirement[] Resolve(IEnumerable<RequirementConfig> requirements, string owner)
        {
            var list = new List<Piece.Requirement>();
            foreach (RequirementConfig r in requirements)
            {
                ItemDrop item = PrefabManager.Instance.FindComponent<ItemDrop>(r.Item);
                if (item == null)
                {
                    Main.Log.LogWarning(owner + ": unknown requirement item '" + r.Item + "'.");
                    continue;
                }
                list.Add(new Piece.Requirement
                {
                    m_resItem = item, m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover
                });
            }
            return list.ToArray();
        }

        // The crafting station of that prefab name; null for none or an unknown one.
        internal static CraftingStation Station(string station, string owner)
        {
            if (string.IsNullOrWhiteSpace(station)) return null;
            CraftingStation cs = PrefabManager.Instance.FindComponent<CraftingStation>(station);
            if (cs == null) Main.Log.LogWarning(owner + ": unknown crafting station '" + station + "'.");
            return cs;
        }
    }

    public class PieceConfig
    {
        private readonly List<RequirementConfig> _requirements = new List<RequirementConfig>();

        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public Sprite Icon { get; set; }

        public void AddRequirement(RequirementConfig requirement) => _requirements.Add(requirement);


        internal void Apply(Piece piece)
        {
            if (Name != null) piece.m_name = Name;
            if (Description != null) piece.m_description = Description;
            if (Icon != null) piece.m_icon = Icon;
            if (!string.IsNullOrEmpty(Category)) SetCategory(piece);
            piece.m_resources = RequirementConfig.Resolve(_requirements, piece.name);
            piece.m_craftingStation = RequirementConfig.Station(CraftingStation, piece.name);
        }

        private void SetCategory(Piece piece)
        {
            // Only the game's own category names are taken here, while Jotunn creates a custom
            // category for any other name.
            if (Enum.TryParse(Category, true, out Piece.PieceCategory category)) piece.m_category = category;
            else Main.Log.LogWarning(piece.name + ": unknown piece category '" + Category + "'.");
        }
    }

    public class ItemConfig
    {
        private readonly List<RequirementConfig> _requirements = new List<RequirementConfig>();

        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public int Amount { get; set; } = 1;
        public Sprite Icon { get; set; }

        public void AddRequirement(RequirementConfig requirement) => _requirements.Add(requirement);

        internal void Apply(GameObject prefab, ItemDrop drop)
        {
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            if (Name != null) shared.m_name = Name;
            if (Description != null) shared.m_description = Description;
            if (Icon != null) shared.m_icons = new[] { Icon };
            drop.m_itemData.m_dropPrefab = prefab;
        }

        internal Recipe CreateRecipe(ItemDrop item)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.name;
            recipe.m_item = item;
            recipe.m_amount = Amount;
            recipe.m_enabled = true;
            recipe.m_craftingStation = RequirementConfig.Station(CraftingStation, item.name);
            recipe.m_minStationLevel = MinStationLevel;
            recipe.m_resources = RequirementConfig.Resolve(_requirements, item.name);
            return recipe;
        }
    }
}
