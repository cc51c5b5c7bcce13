using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using FarmingTools.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FarmingTools.Tests
{
    /// <summary>The plugin started once per test run, as the example starts it, with its console log kept.</summary>
    internal static class TestWorld
    {
        private static readonly Tee Output = new Tee(Console.Out);
        private static Player _player;

        /// <summary>The title screen with the plugin loaded, as before a world is entered.</summary>
        public static void Title()
        {
            if (Console.Out != Output) Console.SetOut(Output);
            Host.Start();
        }

        /// <summary>The local player of the one test world.</summary>
        public static Player Player
        {
            get
            {
                Title();
                if (_player == null) _player = Host.NewWorld("TestWorld");
                return _player;
            }
        }

        /// <summary>Console lines written while the action runs.</summary>
        public static List<string> LogOf(Action action)
        {
            int from = Output.Lines.Count;
            action();
            return Output.Lines.Skip(from).ToList();
        }

        public static void Run(float seconds) => EngineLoop.Run(seconds);

        /// <summary>An implement placed by the player on the ground at this spot, facing +z, the player beside it with full stamina.</summary>
        public static (T Implement, Vagon Vagon) Place<T>(string piece, Vector3 at) where T : Component
        {
            Player p = Player;
            p.TeleportTo(at + new Vector3(3f, 0f, 0f), Quaternion.identity, false);
            Run(0.2f);
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.15f;
            p.PlacePiece(StartTests.PieceOf(piece), at, Quaternion.identity, false, false);
            Run(0.1f);
            T implement = UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None)
                .Single(x => Utils.DistanceXZ(x.transform.position, at) < 0.1f);
            p.AddStamina(999f);
            return (implement, implement.GetComponent<Vagon>());
        }

        /// <summary>Stands the player at the drawbar facing forward and uses the implement, as pressing the use key does.</summary>
        public static void Hitch(Vagon v)
        {
            Player.TeleportTo(v.m_attachPoint.position - v.m_attachOffset, Quaternion.LookRotation(v.transform.forward), false);
            Run(0.1f);
            v.Interact(Player, false, false);
            Run(0.1f);
        }

        /// <summary>Walks the player forward (or back, with a negative forward) for so long, then stops.</summary>
        public static void Walk(float seconds, float forward = 1f)
        {
            Player.SetControls(new Vector3(0f, 0f, forward), false, false, false, false, false, false, false, false, false, false, false);
            Run(seconds);
            Player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            Run(0.1f);
        }

        /// <summary>
        /// Ploughs a 3 m wide strip northwards for so long with a plough placed at this spot, as a player does, and
        /// takes the plough away. Gives the strip's centre line, from where the shares went down to where they stopped.
        /// </summary>
        public static (Vector3 From, Vector3 To) Plough(Vector3 at, float seconds)
        {
            var (plough, v) = Place<FarmingTools.Gameplay.Plough>("ft_plough", at);
            Hitch(v);
            plough.SwitchMode();
            Vector3 from = plough.WorkCenter;
            Walk(seconds);
            Vector3 to = plough.WorkCenter;
            v.Interact(Player, false, false);
            UnityEngine.Object.Destroy(plough.gameObject);
            Run(0.1f);
            return (from, to);
        }

        public static bool Cultivated(Vector3 p)
        {
            Heightmap h = Heightmap.FindHeightmap(p);
            return h != null && h.IsCultivated(p);
        }

        /// <summary>A ward of another player's, of the given radius.</summary>
        public static GameObject Ward(Vector3 at, float radius)
        {
            GameObject ward = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("guard_stone"), at, Quaternion.identity);
            ward.GetComponent<Piece>().SetCreator(424242L, default);
            ward.GetComponent<PrivateArea>().m_radius = radius;
            return ward;
        }

        /// <summary>Sets a setting for the length of a test and puts its old value back after it.</summary>
        public static IDisposable Set<T>(BepInEx.Configuration.ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            entry.Value = value;
            return new Undo(() => entry.Value = old);
        }

        private sealed class Undo : IDisposable
        {
            private readonly Action _undo;
            public Undo(Action undo) { _undo = undo; }
            public void Dispose() => _undo();
        }

        private sealed class Tee : TextWriter
        {
            private readonly TextWriter _to;
            private readonly StringBuilder _line = new StringBuilder();
            public readonly List<string> Lines = new List<string>();
            public Tee(TextWriter to) { _to = to; }
            public override Encoding Encoding => _to.Encoding;

            public override void Write(char value)
            {
                _to.Write(value);
                if (value == '\n') { Lines.Add(_line.ToString().TrimEnd('\r')); _line.Clear(); }
                else _line.Append(value);
            }
        }
    }
}
