// Stand-in for the Jotunn library: managers for prefabs, pieces, items, translations, renders and sync.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager _instance;
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private GameObject _container;

        public static PrefabManager Instance => _instance ?? (_instance = new PrefabManager());

        public static event Action OnVanillaPrefabsAvailable;

        // Jotunn's own prefabs first, then the scene's, then the items; null when none has the name.
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_prefabs.TryGetValue(name, out GameObject own) && own != null) return own;
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(name);
            return found != null ? found : null;
        }

        // A copy of the named prefab kept in the inactive container, so it never wakes itself.
        internal GameObject ClonePrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null)
            {
                Main.Log.LogWarning("Cannot clone " + name + ": no prefab " + baseName + ".");
                return null;
            }
            if (_container == null)
            {
                _container = new GameObject("JotunnPrefabs");
                _container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_container);
            }
            GameObject clone = UnityEngine.Object.Instantiate(source, _container.transform);
            clone.name = name;
            _prefabs[name] = clone;
            return clone;
        }

        // Networked prefabs are listed in the scene so that they can be spawned by name.
        internal static void AddToScene(GameObject prefab)
        {
            if (ZNetScene.instance != null && !ZNetScene.instance.m_prefabs.Contains(prefab))
            {
                ZNetScene.instance.m_prefabs.Add(prefab);
            }
        }

        // Runs every handler of the moment, each on its own, as handlers take themselves off.
        internal static void RaiseVanillaPrefabsAvailable()
        {
            Action handlers = OnVanillaPrefabsAvailable;
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { Main.Log.LogError("OnVanillaPrefabsAvailable handler failed: " + e); }
            }
        }
    }

    public class PieceManager
    {
        private static PieceManager _instance;

        public static PieceManager Instance => _instance ?? (_instance = new PieceManager());

        // Puts the piece into its build table (named by the tool item, e.g. "Hammer", or by the table itself).
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || customPiece.PiecePrefab == null) return false;
            GameObject prefab = customPiece.PiecePrefab;
            PieceTable table = FindTable(customPiece.PieceTable);
            if (table == null)
            {
                Main.Log.LogWarning("Piece " + prefab.name + ": no piece table '" + customPiece.PieceTable + "'.");
                return false;
            }
            if (!table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
            PrefabManager.AddToScene(prefab);
            return true;
        }

        private static PieceTable FindTable(string name)
        {
            if (string.IsNullOrEmpty(name) || ObjectDB.instance == null) return null;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                PieceTable table = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (table != null && (item.name == name || table.name == name)) return table;
            }
            return null;
        }
    }

    public class ItemManager
    {
        private static ItemManager _instance;

        public static ItemManager Instance => _instance ?? (_instance = new ItemManager());

        // Adds the item to ObjectDB and the scene, with a recipe made from its ItemConfig.
        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || customItem.ItemPrefab == null || customItem.ItemDrop == null) return false;
            ObjectDB db = ObjectDB.instance;
            if (db == null)
            {
                Main.Log.LogWarning("Item " + customItem.ItemPrefab.name + ": there is no ObjectDB yet.");
                return false;
            }
            GameObject prefab = customItem.ItemPrefab;
            if (!db.m_items.Contains(prefab)) db.m_items.Add(prefab);
            PrefabManager.AddToScene(prefab);
            db.m_recipes.RemoveAll(r => r != null && r.m_item == customItem.ItemDrop);
            db.m_recipes.Add(customItem.ItemConfig.CreateRecipe(customItem.ItemDrop));
            db.UpdateRegisters();
            return true;
        }
    }

    public class LocalizationManager
    {
        private static LocalizationManager _instance;
        private readonly CustomLocalization _localization = new CustomLocalization();

        public static LocalizationManager Instance => _instance ?? (_instance = new LocalizationManager());

        public CustomLocalization GetLocalization() => _localization;
    }

    public class RenderManager
    {
        private static RenderManager _instance;

        public static RenderManager Instance => _instance ?? (_instance = new RenderManager());

        // Nothing is drawn here: the sprite is a blank image of the asked size.
        public Sprite Render(RenderRequest renderRequest)
        {
            // The stub draws nothing: it gives a blank texture of the asked size, whereas Jotunn's
            // RenderManager renders the target prefab into the sprite.
            if (renderRequest == null) throw new ArgumentNullException(nameof(renderRequest));
            if (renderRequest.Target == null) throw new ArgumentException("The render request has no target.");
            int w = Math.Max(1, renderRequest.Width), h = Math.Max(1, renderRequest.Height);
            var texture = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = renderRequest.Target.name };
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
            sprite.name = renderRequest.Target.name;
            return sprite;
        }

        public class RenderRequest
        {
            public RenderRequest(GameObject target) { Target = target; }

            public GameObject Target { get; }
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
            public float ParticleSimulationTime { get; set; }
            public bool UseCache { get; set; } = true;
        }
    }

    /// <summary>
    /// IsHeadless gives a fixed false in this stub, whereas Jotunn returns true when the game runs
    /// without graphics, such as on a dedicated server.
    /// </summary>
    public static class GUIManager
    {
        // The host always has a (blank) renderer.
        public static bool IsHeadless() => false;
    }

    public static class SynchronizationManager
    {
#pragma warning disable CS0067 // never raised: there is no server to sync from
        /// <summary>
        /// This event is never raised in this stub, whereas Jotunn raises it after configuration
        /// values have been synchronized from the server.
        /// </summary>
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;
#pragma warning restore CS0067
    }
}
