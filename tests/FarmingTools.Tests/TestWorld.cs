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
