// The host example: does the game's and BepInEx's part around the plugin through the stand-ins in stubs/:
// it shows the title screen, loads Jotunn and the plugin the way BepInEx does, enters a new world and runs frames.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

namespace FarmingTools.Example
{
    public static class Host
    {
        private static bool _started;

        /// <summary>The title screen with Jotunn and the plugin loaded; once per process.</summary>
        public static void Start()
        {
            if (_started) return;
            _started = true;
            Chainloader.LoadPlugin(typeof(Jotunn.Main));
            Chainloader.LoadPlugin(typeof(FarmingToolsPlugin));
            FejdStartup.ShowTitleScreen();
            EngineLoop.Run(0.1f);
        }

        /// <summary>A new world hosted here, entered the way the menu does it; returns the local player.</summary>
        public static Player NewWorld(string name)
        {
            Start();
            if (Player.m_localPlayer != null) return Player.m_localPlayer;
            var profile = new PlayerProfile("example", FileHelpers.FileSource.Local);
            profile.SetName("Farmer");
            profile.m_firstSpawn = false;
            profile.Save();
            Game.SetProfile("example", FileHelpers.FileSource.Local);
            var world = new World(name, "FarmSeed") { m_fileSource = FileHelpers.FileSource.Local };
            world.SaveWorldFWLData(DateTime.Now);
            FejdStartup fejd = FejdStartup.instance;
            fejd.m_world = world;
            fejd.m_startingWorld = true;
            ZNet.SetServer(true, false, false, world.m_name, "", world);
            ZNet.ResetServerHost();
            fejd.TransitionToMainScene();
            EngineLoop.RunUntil(() => Player.m_localPlayer != null, 60f);
            EngineLoop.Run(0.5f);
            return Player.m_localPlayer;
        }

        public static int Main(string[] args)
        {
            int lang = Array.IndexOf(args, "-language");
            if (lang >= 0 && lang + 1 < args.Length) Localization.instance.SetLanguage(args[lang + 1]);
            Start();
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("FARM_SELFTEST")))
            {
                // The plugin's self test drives the world and quits the game when it is done.
                EngineLoop.RunUntil(() => EngineLoop.QuitRequested, 3600f);
                return 0;
            }
            if (NewWorld("Example") == null)
            {
                Console.WriteLine("The player never spawned.");
                return 1;
            }
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            foreach (var go in hammer.m_pieces.Where(g => g != null && g.name.StartsWith("ft_")))
            {
                var piece = go.GetComponent<Piece>();
                Console.WriteLine($"piece {go.name}: {Localization.instance.Localize(piece.m_name)}, cost {Cost(piece.m_resources)}, "
                                  + $"station {(piece.m_craftingStation != null ? piece.m_craftingStation.name : "none")}");
            }
            foreach (var r in ObjectDB.instance.m_recipes.Where(r => r != null && r.m_item != null && r.m_item.name.StartsWith("ft_")))
            {
                Console.WriteLine($"recipe {r.m_item.name}: {Localization.instance.Localize(r.m_item.m_itemData.m_shared.m_name)}, "
                                  + $"cost {Cost(r.m_resources)}, station {(r.m_craftingStation != null ? r.m_craftingStation.name : "none")}, "
                                  + $"level {r.m_minStationLevel}");
            }
            Application.Quit();
            EngineLoop.Frame();
            return 0;
        }

        private static string Cost(Piece.Requirement[] resources)
        {
            return string.Join(", ", (resources ?? new Piece.Requirement[0]).Select(r => $"{r.m_resItem.name} x{r.m_amount}"));
        }
    }
}
