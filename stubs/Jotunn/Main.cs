// Stand-in for the Jotunn library: its plugin, which raises the prefab event once the game's prefabs exist, and the
// configuration manager's ConfigurationManagerAttributes.
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        internal static readonly ManualLogSource Log = new ManualLogSource("Jotunn");

        private void Awake()
        {
            // The title screen fills ObjectDB and ZNetScene in SetupObjectDB; right after it the
            // vanilla prefabs can be cloned.
            new Harmony(ModGuid).Patch(AccessTools.Method(typeof(FejdStartup), nameof(FejdStartup.SetupObjectDB)),
                postfix: new HarmonyMethod(typeof(Main), nameof(AfterSetupObjectDB)));
        }

        private static void AfterSetupObjectDB()
        {
            PrefabManager.RaiseVanillaPrefabsAvailable();
        }
    }
}

namespace Jotunn.Extensions
{
    internal static class PrefabManagerExtensions
    {
        // The component T of the prefab of that name (Jotunn's own, the scene's or an item), or null.
        internal static T FindComponent<T>(this PrefabManager manager, string prefabName) where T : Component
        {
            GameObject go = string.IsNullOrWhiteSpace(prefabName) ? null : manager.GetPrefab(prefabName.Trim());
            return go != null ? go.GetComponent<T>() : null;
        }
    }
}

// Tags for the configuration manager window, carried in ConfigDescription tags.
public sealed class ConfigurationManagerAttributes
{
    public bool IsAdminOnly { get; set; }
}
