// Stand-in for the Jotunn library: custom pieces, items and translations.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        // A copy of the base prefab under the new name, with the config applied to its Piece.
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            PiecePrefab = PrefabManager.Instance.ClonePrefab(name, baseName);
            PieceTable = pieceConfig?.PieceTable;
            if (PiecePrefab == null) return;
            Piece = PiecePrefab.GetComponent<Piece>();
            if (Piece != null && pieceConfig != null) pieceConfig.Apply(Piece);
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        internal string PieceTable { get; }
    }

    public class CustomItem
    {
        // A copy of the base item under the new name, with the config applied to its item data.
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.ClonePrefab(name, basePrefabName);
            ItemConfig = itemConfig ?? new ItemConfig();
            if (ItemPrefab == null) return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop != null) ItemConfig.Apply(ItemPrefab, ItemDrop);
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        internal ItemConfig ItemConfig { get; }
    }

    public class CustomLocalization
    {
        // Words for one language, keys with or without '$'; they reach the game's Localization at once.
        public void AddTranslation(string language, Dictionary<string, string> tokenValue)
        {
            var words = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> kv in tokenValue)
            {
                words[kv.Key.TrimStart('$')] = kv.Value;
            }
            Localization.instance.AddWords(language, words);
        }
    }
}
