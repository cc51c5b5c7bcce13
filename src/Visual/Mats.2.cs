using System;
using Jotunn.Managers;
using UnityEngine;

namespace FarmingTools.Visual
{
    /// <summary>Materials reused from the game's own prefabs, with plain standard-shader fallbacks
    /// when a prefab or material cannot be found.</summary>
    internal static class Mats
    {
        public static Material Wood, DarkWood, Iron, BlackMetal, Copper, DvergrWood, DvergrMetal;
        public static Material Rope, Leather, Ashwood, Flametal, Seed;
        public static Material Hide;

        /// <summary>
        /// Once true, Init returns at once, because every lookup would give the same result again.
        /// </summary>
        private static bool _vanilla;   // every part resolved to a game prefab

        public static void Init()
        {
            if (_vanilla) return;

            // Each Find result can be null; the assignments below fall back in turn to the
            // material found on an earlier call, then to a plain standard material.
            Material wood    = FindMat("wood_beam", "woodwall");
            Material dark    = FindMat("darkwood_beam", "DarkWood_mat");
            Material iron    = FindMat("iron_grate", "metalwall");
            Material copper  = FirstMat("Copper");
            Material dvergr  = MatLike("piece_dvergr_metal_wall_2x2", "metal")
                ?? FirstMat("piece_dvergr_metal_wall_2x2");
            Material rope    = FindMat("Cart", "cart_rope");
            Material leather = FindMat("LeatherScraps", "leatherscraps");

            // Std fallbacks below keep the colour right when the find fails.
            Wood      = wood    ?? Wood      ?? Std("Wood",      new Color(0.55f, 0.40f, 0.26f), 0f, 0.1f);
            // The earlier value is kept when a later lookup fails, so a material that was found
            // once is not replaced by a fallback.
            DarkWood  = dark    ?? DarkWood  ?? Std("DarkWood",  new Color(0.30f, 0.22f, 0.16f), 0f, 0.1f);
            Iron      = iron    ?? Iron      ?? Std("Iron",      new Color(0.32f, 0.32f, 0.33f), 0.8f, 0.4f);
            Copper    = copper  ?? Copper    ?? Std("Copper",    new Color(0.72f, 0.42f, 0.25f), 0.85f, 0.5f);
            // Tints instead of straight swaps keep the source material's grain and shading.
            DvergrWood  = Tinted(wood, "DvergrWood", new Color(1.00f, 0.74f, 0.52f), DvergrWood)
                       ?? DvergrWood ?? Std("DvergrWood", new Color(0.62f, 0.38f, 0.22f), 0f, 0.1f);
            DvergrMetal = dvergr  ?? DvergrMetal ?? Std("DvergrMetal", new Color(0.25f, 0.27f, 0.30f), 0.7f, 0.4f);
            Rope      = rope    ?? Rope      ?? Std("Rope",      new Color(0.62f, 0.52f, 0.36f), 0f, 0.05f);
            // Leather found in the game is always turned into an opaque standard copy rather than
            // used directly.
            Leather   = leather == null ? (Leather ?? Std("Leather", new Color(0.36f, 0.22f, 0.12f), 0f, 0.2f))
                                        : Opaque(leather, "Leather", Color.white, Leather);
            // Tinted returns the copy cached from the earlier call when its name still matches, so
            // repeated Init calls make no new material.
            Ashwood   = Tinted(dark, "Ashwood", new Color(0.50f, 0.42f, 0.40f), Ashwood)
                     ?? Ashwood ?? Std("Ashwood", new Color(0.18f, 0.14f, 0.13f), 0f, 0.1f);
            Flametal  = Tinted(iron, "Flametal", new Color(1.25f, 0.62f, 0.40f), Flametal)
                     ?? Flametal ?? Std("Flametal", new Color(0.55f, 0.30f, 0.20f), 0.85f, 0.5f);
            // Seed is never looked up in the game and is made once.
            if (Seed == null) Seed = Std("Seed", new Color(0.78f, 0.64f, 0.36f), 0f, 0.25f);

            // BlackMetal is a darkened clone of the iron material.
            if (iron != null)
            {
                // The name check makes sure only this method's own clone is reused; anything else
                // in the field is replaced.
                if (BlackMetal == null || BlackMetal.name != "FT_BlackMetal_v")
                    BlackMetal = new Material(iron) { name = "FT_BlackMetal_v", hideFlags = HideFlags.DontUnloadUnusedAsset };
                BlackMetal.color = new Color(0.22f, 0.23f, 0.25f, 1f);
            }
            else if (BlackMetal == null) BlackMetal = Std("BlackMetal", new Color(0.16f, 0.17f, 0.18f), 0.7f, 0.35f);

            // Hide and the tints are left out of the check, since they are derived only from these
            // seven.
            _vanilla = wood != null && dark != null && iron != null && copper != null
                    && dvergr != null && rope != null && leather != null;

            // Opaque, warmer-tinted twin of the leather.
            if (leather != null)
                Hide = Opaque(leather, "Hide", new Color(1.35f, 1.20f, 1f), Hide);
            else if (Hide == null) Hide = Std("Hide", new Color(0.55f, 0.40f, 0.26f), 0f, 0.15f);

            // Only logged on the call that completes the set, so the message appears once.
            if (_vanilla)
                FarmingToolsPlugin.Log.LogInfo($"Materials: copper {copper.name} [{copper.shader.name}], "
                    + $"dvergr metal {dvergr.name} [{dvergr.shader.name}]");
        }

        private static GameObject Prefab(string name)
        {
            // Any exception from the prefab lookup, for example when the manager is not ready,
            // counts as not found.
            try { return PrefabManager.Instance.GetPrefab(name); }
            catch (Exception) { return null; }
        }

        private static Material FindMat(string prefabName, string matName)
        {
            GameObject p = Prefab(prefabName);
            if (p == null) return null;
            foreach (var r in p.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped, so a particle material is never taken for a
                // surface material.
                if (r == null || r is ParticleSystemRenderer) continue;
                foreach (var m in r.sharedMaterials)
                    if (m != null && (m.name == matName || m.name.StartsWith(matName + " ", StringComparison.Ordinal))) return m;
            }
            return null;
        }

        /// <summary>Shared material of the first mesh renderer in a prefab that has one.</summary>
        private static Material FirstMat(string prefabName)
        {
            GameObject p = Prefab(prefabName);
            if (p == null) return null;
            foreach (var r in p.GetComponentsInChildren<MeshRenderer>(true))
                if (r != null && r.sharedMaterial != null) return r.sharedMaterial;
            return null;
        }

        /// <summary>First material of a prefab whose name contains `word`, skipping snow (by name or
        /// shader), moss and vine variants.</summary>
        private static Material MatLike(string prefabName, string word)
        {
            GameObject p = Prefab(prefabName);
            if (p == null) return null;
            foreach (var r in p.GetComponentsInChildren<MeshRenderer>(true))
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null || m.shader == null) continue;
                    string n = m.name.ToLowerInvariant();
                    string s = m.shader.name.ToLowerInvariant();
                    if (n.Contains("snow") || s.Contains("snow")) continue;
                    if (n.Contains("moss") || n.Contains("vines")) continue;
                    // An empty word accepts the first material that passes the filters.
                    if (word.Length == 0 || n.Contains(word)) return m;
                }
            return null;
        }

        /// <summary>Same pattern and shading as `src`, with its colour multiplied by `tint`.</summary>
        private static Material Tinted(Material src, string name, Color tint, Material made)
        {
            if (src == null) return null;
            if (made != null && made.name == "FT_" + name + "_t") return made;
            var m = new Material(src) { name = "FT_" + name + "_t", hideFlags = HideFlags.DontUnloadUnusedAsset };
            if (m.HasProperty("_Color"))
            {
                Color c = src.color;
                // Alpha is kept from the source, and a tint above 1 such as Flametal's 1.25
                // brightens that channel.
                m.color = new Color(c.r * tint.r, c.g * tint.g, c.b * tint.b, c.a);
            }
            return m;
        }

        /// <summary>Opaque standard material carrying `src`'s texture, tiled twice and tinted.</summary>
        private static Material Opaque(Material src, string name, Color tint, Material made)
        {
            // A cached copy is reused only when its name shows it came from this method.
            if (made != null && made.name == "FT_" + name + "_v") return made;
            Material m = Std(name + "_v", Color.white, 0f, 0.12f);
            m.mainTexture = src.mainTexture;
            m.mainTextureScale = new Vector2(2f, 2f);
            // Alpha is forced to 1 whatever the source alpha is.
            m.color = new Color(tint.r * src.color.r, tint.g * src.color.g, tint.b * src.color.b, 1f);
            return m;
        }

        private static readonly int Metallic = Shader.PropertyToID("_Metallic");
        private static readonly int Glossiness = Shader.PropertyToID("_Glossiness");

        private static Material Std(string name, Color c, float metallic, float gloss)
        {
            // Falls back to a legacy diffuse shader when Standard is not in the build; that shader
            // has no metallic or gloss properties, hence the checks below.
            var m = new Material(Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse"))
            {
                name = "FT_" + name,
                hideFlags = HideFlags.DontUnloadUnusedAsset,
                color = c,
            };
            if (m.HasProperty(Metallic)) m.SetFloat(Metallic, metallic);
            if (m.HasProperty(Glossiness)) m.SetFloat(Glossiness, gloss);
            return m;
        }
    }
}
