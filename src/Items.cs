/*
 * Registers two custom items with Jotunn once the vanilla prefabs are available. The seed bag is
 * cloned from BeltStrength and its model is replaced by a pouch. The staff is cloned from
 * StaffGreenRoots, with its attacks rebuilt into a harvest cast and a sowing cast. The first
 * recipe of each comes from the Cfg values through Config. After that, ApplyConfig writes recipe,
 * station and level straight into the matching ObjectDB Recipe objects and passes the staff prefab
 * on to StaffOfPlenty.ApplyConfig. It runs on setting changes, after configuration sync and in a
 * Game.Start postfix.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using FarmingTools.Gameplay;
using FarmingTools.Visual;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FarmingTools
{
    // The two craftable items. The seed bag is a belt item with a pouch model;
    // the staff is the elder staff with both of its attacks swapped for the
    // harvest and the sowing.
    //
    // Recipe changes go back into the recipe objects held by ObjectDB.
    public static class Items
    {
        /// <summary>
        /// The registered prefabs. They stay null if cloning fails or until Add has run.
        /// </summary>
        private static GameObject _bag, _staff;

        /// <summary>
        /// A property that builds a new array on each access. It pairs each item prefab name with
        /// its recipe, station and level entries, and both Init and ApplyConfig loop over it.
        /// </summary>
        private static (string Prefab,
            ConfigEntry<string> Recipe, ConfigEntry<string> Station, ConfigEntry<int> Level)[] Entries =>
            new[]
            {
                ("ft_seedbag", Cfg.BagRecipe, Cfg.BagStation, Cfg.BagStationLevel),
                ("ft_staffofplenty", Cfg.StaffRecipe, Cfg.StaffStation, Cfg.StaffStationLevel)
            };

        public static void Init()
        {
            // Settings are re-applied after a configuration sync and whenever one changes.
            PrefabManager.OnVanillaPrefabsAvailable += Add;
            SynchronizationManager.OnConfigurationSynchronized += (_, e) => ApplyConfig();
            foreach (var e in Entries)
            {
                // Any single change reapplies everything for both items, not only the entry that
                // changed.
                e.Recipe.SettingChanged += (_, __) => ApplyConfig();
                e.Station.SettingChanged += (_, __) => ApplyConfig();
                e.Level.SettingChanged += (_, __) => ApplyConfig();
            }
            // Eitr changes only matter for the staff, but they go through the same full
            // ApplyConfig.
            Cfg.StaffEitr.SettingChanged += (_, __) => ApplyConfig();
            Cfg.StaffSowEitr.SettingChanged += (_, __) => ApplyConfig();
        }

        // The staff applies its own settings; the recipes are written into
        // the ObjectDB recipes.
        public static void ApplyConfig()
        {
            // Any exception is logged as a warning with its message only. Recipe entries already
            // written before the failure keep their new values.
            try
            {
                StaffOfPlenty.ApplyConfig(_staff);
                // Without ObjectDB, for example before a world is loaded, only the staff part
                // runs. The Game.Start postfix writes the recipes later.
                if (ObjectDB.instance == null) return;
                foreach (var (prefab, recipe, station, level) in Entries)
                {
                    // The recipe is found by the name of its crafted item's prefab. If no recipe
                    // crafts that prefab, the entry is skipped.
                    var data = ObjectDB.instance.m_recipes.Find(x => x != null && x.m_item != null && x.m_item.name == prefab);
                    if (data == null) continue;
                    // Unresolvable items are dropped with a warning. For example, "Gold:6,Foo:2"
                    // yields a single Gold requirement of 6. Each kept requirement has m_recover
                    // set.
                    var resources = new List<Piece.Requirement>();
                    foreach (var req in Pieces.ParseRecipe(recipe.Value))
                    {
                        var item = Pieces.FindPrefab(req.Item)?.GetComponent<ItemDrop>();
                        if (item != null)
                            resources.Add(new Piece.Requirement { m_resItem = item, m_amount = req.Amount, m_recover = true });
                        else
                            FarmingToolsPlugin.Log.LogWarning($"{prefab} recipe: unknown item '{req.Item}'.");
                    }
                    // If no item resolved at all, the old requirements are kept instead of leaving
                    // the recipe free.
                    if (resources.Count > 0)
                        data.m_resources = resources.ToArray();
                    // A blank or whitespace-only value removes the station requirement.
                    if (string.IsNullOrWhiteSpace(station.Value))
                        data.m_craftingStation = null;
                    else
                    {
                        // The name is trimmed before lookup. An unknown station logs a warning and
                        // leaves the previous station in place.
                        var st = Pieces.FindPrefab(station.Value.Trim())?.GetComponent<CraftingStation>();
                        if (st != null)
                            data.m_craftingStation = st;
                        else
                            FarmingToolsPlugin.Log.LogWarning($"{prefab} station: unknown crafting station '{station.Value}'.");
                    }
                    // Clamped to at least 1, even though the config range already starts at 1.
                    data.m_minStationLevel = Math.Max(1, level.Value);
                }
            }
            catch (Exception ex)
            {
                FarmingToolsPlugin.Log.LogWarning("Could not apply the item recipes: " + ex.Message);
            }
        }

        private static void Add()
        {
            try
            {
                // Runs before either item is built.
                Mats.Init();
                AddBag();
                AddStaff();
            }
            catch (Exception ex)
            {
                // The full exception is logged. A throw in AddBag also stops AddStaff.
                FarmingToolsPlugin.Log.LogError("Could not register the items: " + ex);
            }
            finally
            {
                // Unsubscribes even after a failure, so registration is not retried on a later
                // event.
                PrefabManager.OnVanillaPrefabsAvailable -= Add;
            }
        }

        /// <summary>
        /// The name and description become "$ft_seedbag" and "$ft_seedbag_desc" style tokens,
        /// matching the tokens in Lang. A null station becomes "", the level is at least 1, and
        /// each craft yields one item.
        /// </summary>
        private static ItemConfig Config(string prefab, string recipe, string station, int level)
        {
            var config = new ItemConfig
            {
                Name = "$" + prefab,
                Description = "$" + prefab + "_desc",
                CraftingStation = station ?? "",
                MinStationLevel = Math.Max(1, level),
                Amount = 1
            };
            foreach (var req in Pieces.ParseRecipe(recipe))
                config.AddRequirement(req);
            return config;
        }

        private static void AddBag()
        {
            var pouch = ItemModels.SeedPouch();
            // The icon is rendered from the pouch before it is moved under the prefab. If
            // rendering gives null, the config and the shared icons keep what the clone had.
            var icon = Pieces.RenderIcon(pouch, Quaternion.Euler(18f, -35f, 0f));
            var config = Config("ft_seedbag", Cfg.BagRecipe.Value, Cfg.BagStation.Value, Cfg.BagStationLevel.Value);
            if (icon != null) config.Icon = icon;

            var item = new CustomItem("ft_seedbag", "BeltStrength", config);
            // A failed clone returns before anything is changed or added, so _bag stays null.
            if (item.ItemPrefab == null)
            {
                FarmingToolsPlugin.Log.LogError("Cloning BeltStrength failed; no seed bag.");
                return;
            }

            // The pouch replaces the original model: one model child and one
            // hip mount.
            var prefab = item.ItemPrefab;
            var tr = prefab.transform;
            // Goes backwards because DestroyImmediate removes a child at once and shifts the later
            // indices. A forward loop would skip every other child.
            for (var i = tr.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(tr.GetChild(i).gameObject);
            // The root's colliders are removed and replaced by a single box fitted to the pouch
            // below.
            foreach (var col in prefab.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(col);
            pouch.name = "model";
            pouch.transform.SetParent(tr, false);
            pouch.SetActive(true);
            // The pouch and all of its children get the prefab's layer.
            SetLayer(pouch, prefab.layer);
            var box = prefab.AddComponent<BoxCollider>();
            // The centre is at half the 0.22 height, so the box spans from the pivot up to 0.22.
            box.center = new Vector3(0f, 0.11f, 0f);
            box.size = new Vector3(0.24f, 0.22f, 0.2f);

            // A second pouch under a child named attach_Hips, carrying the HipPouch component. The
            // attach object is left inactive on the prefab.
            var hip = ItemModels.SeedPouch();
            var hipAttach = new GameObject("attach_Hips");
            hipAttach.transform.SetParent(tr, false);
            hip.transform.SetParent(hipAttach.transform, false);
            hip.AddComponent<HipPouch>();
            hip.SetActive(true);
            hipAttach.SetActive(false);

            // The shared item data has the cloned belt's equip effect and set bonus cleared, a
            // weight of 1 and is teleportable.
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_equipStatusEffect = null;
            shared.m_weight = 1f;
            shared.m_teleportable = true;
            shared.m_setStatusEffect = null;
            shared.m_setName = "";
            if (icon != null) shared.m_icons = new[] { icon };

            // _bag is set only after Jotunn has accepted the item.
            ItemManager.Instance.AddItem(item);
            _bag = prefab;
        }

        private static void AddStaff()
        {
            // The elder staff with its attacks turned into the harvest and the sowing cast.
            var config = Config("ft_staffofplenty", Cfg.StaffRecipe.Value,
                Cfg.StaffStation.Value, Cfg.StaffStationLevel.Value);
            var item = new CustomItem("ft_staffofplenty", "StaffGreenRoots", config);
            if (item.ItemPrefab == null)
            {
                FarmingToolsPlugin.Log.LogError("Cloning StaffGreenRoots failed; no Staff of Plenty.");
                return;
            }
            var prefab = item.ItemPrefab;

            // Gold dress for the head.
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are left untouched. Only the other renderers are tinted.
                if (r is ParticleSystemRenderer) continue;
                var mats = r.sharedMaterials;
                for (var i = 0; i < mats.Length; i++)
                {
                    // Null slots and materials without a _Color property keep their original
                    // material.
                    if (mats[i] == null || !mats[i].HasProperty("_Color")) continue;
                    // The tint goes on a copy, because sharedMaterials points at shared assets.
                    // Red is raised, blue lowered: a grey of 0.4 becomes (0.5, 0.42, 0.22).
                    var m = new Material(mats[i]) { name = mats[i].name + "_plenty" };
                    var c = m.color;
                    m.color = new Color(c.r * 1.25f, c.g * 1.05f, c.b * 0.55f, c.a);
                    mats[i] = m;
                }
                // The getter returns an array, so the edited array has to be assigned back to take
                // effect.
                r.sharedMaterials = mats;
            }

            var shared = item.ItemDrop.m_itemData.m_shared;
            // Primary attack: harvest. No projectile; it costs eitr, no stamina.
            var harvest = shared.m_attack.Clone();
            // AttackType.None with a null projectile, so no bolt is fired. Stamina is set to 0,
            // and only eitr is spent.
            harvest.m_attackType = Attack.AttackType.None;
            harvest.m_attackProjectile = null;
            harvest.m_attackAnimation = StaffOfPlenty.CastAnim;
            // The eitr cost is read from config once here. Later changes have to come through
            // StaffOfPlenty.ApplyConfig.
            harvest.m_attackEitr = Cfg.StaffEitr.Value;
            harvest.m_attackStamina = 0f;
            harvest.m_triggerEffect = Effects("fx_greenroots_projectile_hit", "sfx_staff_elder_grow");
            harvest.m_startEffect = Effects("sfx_staff_elder_cast");
            // Sowing: the secondary attack sows the radius around you and uses
            // its own eitr cost.
            var sow = harvest.Clone();
            sow.m_attackAnimation = StaffOfPlenty.CastAnim;
            sow.m_attackEitr = Cfg.StaffSowEitr.Value;
            sow.m_triggerEffect = Effects("vfx_Place_replant", "sfx_staff_elder_grow");

            shared.m_attack = harvest;
            shared.m_secondaryAttack = sow;
            // The item-level trigger effect is emptied and damages are reset to zero.
            shared.m_triggerEffect = new EffectList();
            shared.m_damages = new HitData.DamageTypes();

            var icon = RenderStaffIcon(prefab);
            if (icon != null) shared.m_icons = new[] { icon };

            ItemManager.Instance.AddItem(item);
            _staff = prefab;
        }

        /// <summary>
        /// Builds an effect list from prefab names. Names that cannot be found are skipped with a
        /// warning, so the list can be empty.
        /// </summary>
        private static EffectList Effects(params string[] names)
        {
            var list = new List<EffectList.EffectData>();
            foreach (var n in names)
            {
                var pf = Pieces.FindPrefab(n);
                if (pf != null) list.Add(new EffectList.EffectData { m_prefab = pf, m_enabled = true, m_variant = -1 });
                else FarmingToolsPlugin.Log.LogWarning($"Staff of Plenty: no effect {n}");
            }
            return new EffectList { m_effectPrefabs = list.ToArray() };
        }

        private static Sprite RenderStaffIcon(GameObject pf)
        {
            // Prefers the child named "attach", else the first child. A prefab without children
            // gets no rendered icon.
            var attach = pf.transform.Find("attach") ?? (pf.transform.childCount > 0 ? pf.transform.GetChild(0) : null);
            if (attach == null) return null;
            return Pieces.RenderIcon(attach.gameObject, Quaternion.Euler(0f, 90f, -45f));
        }

        private static void SetLayer(GameObject go, int layer)
        {
            go.layer = layer;
            // Recurses through the whole hierarchy, so nested children take the layer too.
            foreach (Transform child in go.transform) SetLayer(child.gameObject, layer);
        }

        /// <summary>
        /// A Harmony postfix on Game.Start reapplies the recipes once a world starts, when ObjectDB
        /// is expected to be filled.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class ApplyOnWorldStart
        {
            private static void Postfix() => Items.ApplyConfig();
        }
    }
}
