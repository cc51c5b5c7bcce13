/*
 * Builds three drawn implements by cloning the base cart prefab, stripping its model and putting
 * in a generated implement model, colliders, an optional cargo box and a work component, then
 * registers them in the hammer's build menu. Registration runs once, when vanilla prefabs become
 * available, and each finished prefab is stored by name in a shared dictionary. Recipe and
 * workbench strings come from config and are parsed into requirements. They are applied again to
 * the stored prefabs whenever those options change, the server synchronizes its config, or a world
 * starts. Item and station names are resolved through the item database, then the scene, then
 * Jotunn's registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using FarmingTools.Visual;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FarmingTools
{
    /// <summary>
    ///     The three implements: a plough, a seed drill, a reaper. Each is the Valheim Cart
    ///     with its model replaced by the implement and a role component that does the work.
    ///
    ///     The whole model is bolted onto the cart's own root so the wheels and the attach
    ///     point stay where the base prefab put them.
    /// </summary>
    public static class Pieces
    {
        /// <summary>
        /// Rebuild depends on this prefab having a Vagon with wheels and an attach point, and
        /// optionally a Container.
        /// </summary>
        private const string BasePrefab = "Cart";
        public const string PloughPrefab = "ft_plough";
        public const string DrillPrefab = "ft_seeddrill";
        public const string ReaperPrefab = "ft_reaper";

        /// <summary>
        /// Filled by AddImplement only after a piece is registered, so config changes before
        /// registration find nothing here and have no effect.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        // ---------------------------------------------------------------- registration

        public static void Init()
        {
            // Add removes itself from this event when it finishes, so registration runs once.
            PrefabManager.OnVanillaPrefabsAvailable += Add;

            // The server sends its recipe settings to every joining client.
            SynchronizationManager.OnConfigurationSynchronized += (_, __) => ApplyConfig();
            // Any recipe or station edit applies all three implements again, not only the one that
            // was edited.
            foreach (var e in Entries)
            {
                e.Recipe.SettingChanged += (_, __) => ApplyConfig();
                e.Station.SettingChanged += (_, __) => ApplyConfig();
            }
        }

        /// <summary>The three implements: prefab name, recipe entry, station entry.</summary>
        private static (string Prefab, ConfigEntry<string> Recipe, ConfigEntry<string> Station)[] Entries =>
            new[]
            {
                (PloughPrefab, Cfg.PloughRecipe, Cfg.PloughStation),
                (DrillPrefab, Cfg.DrillRecipe, Cfg.DrillStation),
                (ReaperPrefab, Cfg.ReaperRecipe, Cfg.ReaperStation)
            };

        /// <summary>Re-reads the recipe and workbench options and puts them on the pieces.</summary>
        public static void ApplyConfig()
        {
            // Entries builds a fresh array on each access, so the config entries are read as they
            // stand at this call.
            foreach ((string Prefab, ConfigEntry<string> Recipe, ConfigEntry<string> Station) in Entries)
            {
                // go != null uses Unity's null check, so a prefab that has been destroyed since
                // registration is skipped.
                if (Prefabs.TryGetValue(Prefab, out GameObject go) && go != null)
                {
                    Apply(go, Recipe.Value, Station.Value);
                }
            }
        }

        /// <summary>
        ///     Looks a prefab up by name: first in the item database, then in the scene's
        ///     registrations, then in Jotunn's own prefab registry.
        /// </summary>
        internal static GameObject FindPrefab(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            GameObject prefab = null;
            if (ObjectDB.instance != null)
            {
                prefab = ObjectDB.instance.GetItemPrefab(name);
            }

            // The scene lookup also covers prefabs that are not items, such as the crafting
            // stations Apply asks for.
            if (prefab == null && ZNetScene.instance != null)
            {
                prefab = ZNetScene.instance.GetPrefab(name);
            }

            if (prefab == null)
            {
                // Any exception from Jotunn's registry is swallowed and the method returns null.
                try
                {
                    prefab = PrefabManager.Instance.GetPrefab(name);
                }
                catch (Exception)
                {
                    // not registered this side
                }
            }

            return prefab;
        }

        /// <summary>
        ///     Puts the recipe and the workbench entry on a clone of the cart. Also runs when
        ///     the config changes.
        /// </summary>
        internal static void Apply(GameObject prefab, string recipe, string station)
        {
            // An exception is logged as a warning, and the piece keeps whatever fields were set
            // before it.
            try
            {
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece == null)
                {
                    return;
                }

                // An entry such as "Wood:10" becomes a requirement only if its name resolves to a
                // prefab with an ItemDrop; unknown names are logged and skipped.
                var req = new List<Piece.Requirement>();
                foreach (RequirementConfig r in ParseRecipe(recipe))
                {
                    ItemDrop item = FindPrefab(r.Item)?.GetComponent<ItemDrop>();
                    if (item == null)
                    {
                        FarmingToolsPlugin.Log.LogWarning(
                            prefab.name + " recipe: unknown item '" + r.Item + "'.");
                        continue;
                    }

                    req.Add(new Piece.Requirement { m_resItem = item, m_amount = r.Amount, m_recover = true });
                }

                // With no valid entries, for example an empty recipe or only unknown items, the
                // existing resources stay instead of the piece becoming free.
                if (req.Count > 0)
                {
                    piece.m_resources = req.ToArray();
                }

                if (string.IsNullOrWhiteSpace(station))
                {
                    // Empty means buildable from the hand.
                    piece.m_craftingStation = null;
                }
                else
                {
                    // The name is trimmed before lookup; an unknown station is logged and the
                    // previous station stays.
                    CraftingStation cs = FindPrefab(station.Trim())?.GetComponent<CraftingStation>();
                    if (cs != null)
                    {
                        piece.m_craftingStation = cs;
                    }
                    else
                    {
                        FarmingToolsPlugin.Log.LogWarning(
                            prefab.name + " station: unknown crafting station '" + station + "'.");
                    }
                }
            }
            catch (Exception e)
            {
                FarmingToolsPlugin.Log.LogWarning(
                    "Could not apply the recipe of " + prefab?.name + ": " + e.Message);
            }
        }

        /// <summary>
        /// An exception in one implement skips the ones after it and is logged instead of escaping
        /// the event; finally unsubscribes whether or not registration succeeded.
        /// </summary>
        private static void Add()
        {
            try
            {
                // Shared assets for all effects; must be ready before the implements that use them.
                Visual.Mats.Init();

                // Mass, health and box differ per implement; box decides whether the cart's
                // container survives as a hopper or a crop bin, and the plough gets none.
                AddImplement(PloughPrefab, ImplementModels.Plough(), typeof(Gameplay.Plough),
                    Cfg.PloughRecipe.Value, Cfg.PloughStation.Value,
                    mass: 60f, health: 400f, box: false);

                AddImplement(DrillPrefab, ImplementModels.SeedDrill(), typeof(Gameplay.SeedDrill),
                    Cfg.DrillRecipe.Value, Cfg.DrillStation.Value,
                    mass: 80f, health: 600f, box: true);

                AddImplement(ReaperPrefab, ImplementModels.Reaper(), typeof(Gameplay.Reaper),
                    Cfg.ReaperRecipe.Value, Cfg.ReaperStation.Value,
                    mass: 70f, health: 800f, box: true);
            }
            catch (Exception e)
            {
                FarmingToolsPlugin.Log.LogError("Could not register the implements: " + e);
            }
            finally
            {
                PrefabManager.OnVanillaPrefabsAvailable -= Add;
            }
        }

        private static void AddImplement(string prefabName, ImplementLayout layout, Type behaviour,
            string recipe, string station, float mass, float health, bool box)
        {
            // The icon is rendered from the model before Rebuild moves it under the clone; it is
            // null on a headless server or when rendering fails.
            Sprite icon = RenderIcon(layout.Root, Quaternion.Euler(-24, 138, 0));

            // Name and description are localization tokens built from the prefab name, for example
            // "$ft_plough" and "$ft_plough_desc"; a null station becomes "", the no-workbench
            // case.
            var config = new PieceConfig
            {
                Name = "$" + prefabName,
                Description = "$" + prefabName + "_desc",
                PieceTable = "Hammer",
                Category = "Misc",
                CraftingStation = station ?? "",
                Icon = icon
            };
            foreach (RequirementConfig item in ParseRecipe(recipe))
            {
                config.AddRequirement(item);
            }

            var piece = new CustomPiece(prefabName, BasePrefab, config);

            // When cloning fails, the unused model is destroyed so it does not stay in the scene.
            if (piece.PiecePrefab == null)
            {
                FarmingToolsPlugin.Log.LogError("Cloning Cart failed; no " + prefabName + ".");
                UnityEngine.Object.Destroy(layout.Root);
                return;
            }

            // An empty station means the piece needs no workbench.
            if (string.IsNullOrWhiteSpace(station))
            {
                // Cleared on the prefab itself, so an empty station setting removes any station
                // the clone took over from the cart.
                Piece p = piece.PiecePrefab.GetComponent<Piece>();
                if (p != null)
                {
                    p.m_craftingStation = null;
                }
            }

            // Rebuild runs before AddPiece, so the registered prefab already has its final shape.
            Rebuild(piece.PiecePrefab, prefabName, layout, behaviour, mass, health, box);

            PieceManager.Instance.AddPiece(piece);
            // Stored only after registration, which is what makes the prefab visible to
            // ApplyConfig.
            Prefabs[prefabName] = piece.PiecePrefab;
        }

        /// <summary>
        ///     Swaps the cart's model for the implement. Wheels, the attach point and, where
        ///     wanted, the cargo box stay; everything else the cart had is replaced.
        /// </summary>
        private static void Rebuild(GameObject prefab, string prefabName, ImplementLayout layout,
            Type behaviour, float mass, float health, bool box)
        {
            Transform root = prefab.transform;
            int vehicleLayer = LayerMask.NameToLayer("vehicle");

            // Used below without a null check, so the base prefab must carry a Vagon.
            Vagon vagon = prefab.GetComponent<Vagon>();
            // Passing true also finds a container on an inactive child.
            Container container = prefab.GetComponentInChildren<Container>(true);

            // Things that stay: wheels, attach points, the cargo box transform.
            var keep = new HashSet<Transform>();
            foreach (Rigidbody wheel in vagon.m_wheels)
            {
                if (wheel != null)
                {
                    keep.Add(wheel.transform);
                }
            }

            if (vagon.m_attachPoint != null)
            {
                keep.Add(vagon.m_attachPoint);
            }

            if (box && container != null)
            {
                keep.Add(container.transform);
            }

            // The loop runs backward because DestroyImmediate removes a child at once and would
            // shift the later indexes. Only direct children of the root are checked, so a kept
            // transform that sits deeper goes with its parent.
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                if (!keep.Contains(root.GetChild(i)))
                {
                    // DestroyImmediate so the CustomPiece snapshot picks up the final shape.
                    UnityEngine.Object.DestroyImmediate(root.GetChild(i).gameObject);
                }
            }

            // The cart's LOD groups go with its model.
            foreach (LODGroup lod in prefab.GetComponents<LODGroup>())
            {
                UnityEngine.Object.DestroyImmediate(lod);
            }

            // Replaced below by a set that fits the model.
            foreach (Collider c in prefab.GetComponents<Collider>())
            {
                // Only colliders on the root object are removed; colliders on the kept wheels
                // stay.
                UnityEngine.Object.DestroyImmediate(c);
            }

            GameObject model = layout.Root;
            // With worldPositionStays false, the model's own local layout is read in cart-root
            // coordinates, and its position and rotation are then zeroed.
            model.transform.SetParent(root, false);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            model.SetActive(true);
            // Sets the layer on every descendant to match the cart prefab.
            SetLayer(model, prefab.layer);

            // The colliders the model is built from, on the vehicle layer like the cart.
            var colliders = new GameObject("colliders");
            colliders.transform.SetParent(root, false);
            colliders.layer = vehicleLayer;
            // Adds one BoxCollider per Solids entry, all on the single "colliders" child; an empty
            // list leaves that child with no colliders.
            foreach ((Vector3 center, Vector3 size) in layout.Solids)
            {
                var col = colliders.AddComponent<BoxCollider>();
                col.center = center;
                col.size = size;
            }

            // Set the wheel track to the implement's width.
            foreach (Rigidbody wheel in vagon.m_wheels)
            {
                if (wheel == null)
                {
                    continue;
                }

                // Each wheel keeps its side, height and fore-aft place and only changes its
                // distance from the center. A wheel at x = -0.7 with WheelX 0.8 moves to -0.8.
                // Mathf.Sign returns 1 for zero, so a centered wheel would go to +WheelX.
                Vector3 p = wheel.transform.localPosition;
                wheel.transform.localPosition =
                    new Vector3(Mathf.Sign(p.x) * layout.WheelX, p.y, p.z);
            }

            // Bring the haul lines in to the tool, and the attach point with them.
            vagon.m_attachPoint.localPosition = layout.Attach;
            // Line0 and Line1 are positions in cart-root coordinates, and the rope points are made
            // as children of the root at those positions.
            vagon.m_lineAttachPoints0 = MeshKit.Child(root, "rope0", layout.Line0, Quaternion.identity);
            vagon.m_lineAttachPoints1 = MeshKit.Child(root, "rope1", layout.Line1, Quaternion.identity);

            // The cart's load visuals are dropped and replaced by an empty list, not null.
            vagon.m_loadVis = new List<Vagon.LoadData>();
            vagon.m_slipperyCollider = null;
            // Sound loops whose objects were destroyed above compare equal to null under Unity's
            // check and are filtered out; a null array becomes an empty one.
            vagon.m_wheelLoops = (vagon.m_wheelLoops ?? new ZSFX[0]).Where(z => z != null).ToArray();
            vagon.m_baseMass = mass;
            vagon.m_name = "$" + prefabName;

            if (box && container != null)
            {
                // Move the cargo box onto the hopper or the crop bin, and give it its own
                // trigger and size.
                Transform ct = container.transform;
                // Runs backward for the same index reason as the root loop above.
                for (int i = ct.childCount - 1; i >= 0; i--)
                {
                    UnityEngine.Object.DestroyImmediate(ct.GetChild(i).gameObject);
                }

                // Colliders, renderers and mesh filters are removed; other components, including
                // the Container, stay.
                foreach (Component c in ct.GetComponents<Component>())
                {
                    // Only the trigger added below stays.
                    if (c is Collider || c is MeshRenderer || c is MeshFilter)
                    {
                        UnityEngine.Object.DestroyImmediate(c);
                    }
                }

                // An identity local transform makes BoxCenter and BoxSize, which are given in
                // cart-root coordinates, correct because the kept container sits directly under
                // the root.
                ct.localPosition = Vector3.zero;
                ct.localRotation = Quaternion.identity;
                ct.localScale = Vector3.one;
                var trigger = ct.gameObject.AddComponent<BoxCollider>();
                trigger.center = layout.BoxCenter;
                trigger.size = layout.BoxSize;

                // The reaper gets a 6 × 3 = 18-slot crop bin; any other implement with a box, here
                // the seed drill, gets a 4 × 2 = 8-slot hopper.
                bool crops = behaviour == typeof(Gameplay.Reaper);
                container.m_name = crops ? "$ft_cropbox" : "$ft_hopper";
                container.m_width = crops ? 6 : 4;
                container.m_height = crops ? 3 : 2;
                vagon.m_container = container;
            }
            else
            {
                // Without a box, for example the plough, the vagon has no container even if the
                // cart had one.
                vagon.m_container = null;
            }

            WearNTear wnt = prefab.GetComponent<WearNTear>();
            if (wnt != null)
            {
                // All three wear states point at the same model, so damage never swaps the
                // visuals; the cart's health is replaced by the value passed in.
                wnt.m_new = model;
                wnt.m_worn = model;
                wnt.m_broken = model;
                wnt.m_health = health;
                wnt.m_fragmentRoots = null;
            }

            // behaviour must derive from Gameplay.Implement, or this cast throws and Add's catch
            // logs the error.
            var implement = (Gameplay.Implement)prefab.AddComponent(behaviour);
            implement.m_workBack = layout.WorkBack;
            implement.m_halfWidth = layout.HalfWidth;
            implement.m_centerOfMass = layout.CenterOfMass;
            // The same work frame goes into the field that each role uses; the reaper also gets
            // its reel.
            if (implement is Gameplay.Plough plough)
            {
                plough.m_shareFrame = layout.WorkFrame;
            }

            if (implement is Gameplay.SeedDrill drill)
            {
                drill.m_coulterFrame = layout.WorkFrame;
            }

            if (implement is Gameplay.Reaper reaper)
            {
                reaper.m_cutterFrame = layout.WorkFrame;
                reaper.m_reel = layout.Reel;
            }
        }

        /// <summary>
        /// Recurses through the whole hierarchy, so the recursion depth equals the depth of the
        /// model tree.
        /// </summary>
        private static void SetLayer(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform child in go.transform)
            {
                SetLayer(child.gameObject, layer);
            }
        }

        /// <summary>Offscreen render for the build menu. null on the headless server.</summary>
        internal static Sprite RenderIcon(GameObject visual, Quaternion rotation)
        {
            if (GUIManager.IsHeadless())
            {
                return null;
            }

            GameObject clone = null;
            try
            {
                // The render uses a clone so the layout model is left unchanged; the clone is
                // placed at the origin with no rotation, so only the request's Rotation sets the
                // view.
                clone = UnityEngine.Object.Instantiate(visual);
                clone.SetActive(true);
                clone.transform.position = Vector3.zero;
                clone.transform.rotation = Quaternion.identity;

                return RenderManager.Instance.Render(new RenderManager.RenderRequest(clone)
                {
                    Rotation = rotation,
                    Width = 128,
                    Height = 128,
                    ParticleSimulationTime = -1f,
                    UseCache = false
                });
            }
            catch (Exception e)
            {
                FarmingToolsPlugin.Log.LogWarning("Icon rendering failed: " + e.Message);
                return null;
            }
            finally
            {
                // The clone is destroyed on both success and failure, after Render has already
                // returned its sprite.
                if (clone != null)
                {
                    UnityEngine.Object.DestroyImmediate(clone);
                }
            }
        }

        /// <summary>
        /// Parses entries of the form "name:amount" separated by ',' or ';'. For example, "Wood:10,
        /// Stone:5;Bad" yields Wood 10 and Stone 5 and logs "Bad". A null or blank string gives an
        /// empty list.
        /// </summary>
        public static List<RequirementConfig> ParseRecipe(string recipe)
        {
            var parsed = new List<RequirementConfig>();
            if (string.IsNullOrWhiteSpace(recipe))
            {
                return parsed;
            }

            foreach (string entry in recipe.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = entry.Split(':');
                // An entry is rejected if it has more than one colon (e.g. "A:1:2"), an amount
                // that is not a positive integer (e.g. "Wood:0") or a blank name.
                if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out int amount)
                    && amount > 0 && kv[0].Trim().Length > 0)
                {
                    parsed.Add(new RequirementConfig(kv[0].Trim(), amount, 0, true));
                }
                else
                {
                    FarmingToolsPlugin.Log.LogWarning("Ignoring invalid recipe entry '" + entry + "'.");
                }
            }

            return parsed;
        }

        /// <summary>Re-applies the recipe options once a world starts.</summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class ApplyOnWorldStart
        {
            /// <summary>
            /// Runs after Game.Start and applies the recipe options again, so item and station
            /// names are resolved against whatever ObjectDB and ZNetScene hold in the running
            /// world.
            /// </summary>
            private static void Postfix()
            {
                ApplyConfig();
            }
        }
    }
}
