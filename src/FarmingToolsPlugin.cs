using System.IO;
using BepInEx;
using BepInEx.Logging;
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
    /// <summary>
    ///     Farming implements drawn like the cart: a plough, a seed drill and a reaper.
    ///     The pieces are registered in Pieces; the work they do is in Gameplay.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class FarmingToolsPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "zap.farmingtools";
        public const string PluginName = "Farming Tools";
        public const string PluginVersion = "1.0.0";
        public const Skills.SkillType SkillType = Skills.SkillType.Farming;

        /// <summary>The running plugin instance.</summary>
        public static FarmingToolsPlugin Instance { get; private set; }
        public static string PluginDir { get; private set; }
        public static ManualLogSource Log { get; private set; }

        /// <summary>Path to a file in the plugin's Assets folder.</summary>
        public static string AssetPath(string fileName)
        {
            return Path.Combine(PluginDir ?? "", "Assets", fileName);
        }

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            PluginDir = Path.GetDirectoryName(Info.Location);

            // Config is bound before Pieces.Init, whose handlers subscribe to those entries.
            Cfg.Bind(Config);
            Lang.Register();
            Pieces.Init();
            Items.Init();

            _harmony = new Harmony(PluginGuid);
            // Patches the whole assembly, including the world-start patch in Pieces.
            _harmony.PatchAll(typeof(FarmingToolsPlugin).Assembly);

            Dev.SelfTest.TryStart(gameObject);
        }

        private void Update()
        {
            Harvest.Update();
        }

        private void OnDestroy()
        {
            // Harmony is null when Awake threw before creating it.
            _harmony?.UnpatchAll(PluginGuid);
        }
    }
}

namespace FarmingTools.Visual
{
    /// <summary>
    ///     Places the pouch at a fixed offset from the wearer and cancels the scale of the
    ///     slot it hangs in.
    /// </summary>
    public class HipPouch : MonoBehaviour
    {
        public const float Size = 0.85f;

        // Offset from the slot's model, in the wearer's orientation.
        public static readonly Vector3 Offset = new Vector3(0.27f, -0.04f, -0.03f);

        private void Start()
        {
            // The model is the grandparent: the pouch hangs in a slot under it.
            Transform model = transform.parent != null ? transform.parent.parent : null;
            if (model == null)
            {
                return;
            }

            // The wearer's equipment root, or the hierarchy root without one.
            var vis = GetComponentInParent<VisEquipment>();
            Transform host = vis != null ? vis.transform : model.root;

            transform.position = model.position + host.TransformDirection(Offset);
            transform.rotation = host.rotation * Quaternion.Euler(0f, 90f, 4f);

            // Take off the parent slot's own scale so the pouch keeps its size.
            float parent = Mathf.Max(0.0001f, transform.parent.lossyScale.x);
            // With slot scale 0.5, local scale becomes 0.85 / 0.5 = 1.7, giving a world size of
            // 0.85.
            transform.localScale = Vector3.one * (Size / parent);
        }
    }
}
