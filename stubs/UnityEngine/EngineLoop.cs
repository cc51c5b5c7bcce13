// Stand-in for the Unity engine: simulated time and the host's frame loop (EngineLoop is a stub-only entry point).
using System;

namespace UnityEngine
{
    public static class Time
    {
        internal const float Step = 0.02f;
        internal static double _time;
        public static float time => (float)_time;
        public static float realtimeSinceStartup => (float)_time;
        public static float deltaTime => Step;
        public static float fixedDeltaTime => Step;
        public static int frameCount { get; internal set; }
    }

    // The host's frame loop: Unity runs it itself, the host example and tests call it here.
    public static class EngineLoop
    {
        static bool _inFrame;

        public static bool QuitRequested { get; internal set; }

        // One frame: time advances 0.02 s, then FixedUpdate, Update, coroutines, LateUpdate,
        // end-of-frame coroutines, and the pending Destroy calls.
        public static void Frame()
        {
            if (_inFrame) throw new InvalidOperationException("EngineLoop.Frame called from inside a frame");
            _inFrame = true;
            try
            {
                Time._time += Time.Step;
                Time.frameCount++;
                var scripts = Lifecycle.Scripts.ToArray();
                foreach (var s in scripts) Tick(s, null);
                foreach (var s in scripts) Tick(s, Messages.Of(s.GetType()).FixedUpdate);
                scripts = Lifecycle.Scripts.ToArray();
                foreach (var s in scripts) Tick(s, Messages.Of(s.GetType()).Update);
                Coroutines.Resume(false);
                foreach (var s in Lifecycle.Scripts.ToArray()) Tick(s, Messages.Of(s.GetType()).LateUpdate);
                Coroutines.Resume(true);
                Lifecycle.ProcessPending();
                Lifecycle.Compact();
            }
            finally
            {
                _inFrame = false;
            }
        }

        // Start once when due, then the given message, on enabled scripts of active objects.
        static void Tick(MonoBehaviour s, System.Reflection.MethodInfo message)
        {
            if (!Runs(s)) return;
            if (!s._started)
            {
                s._started = true;
                Lifecycle.Call(s, Messages.Of(s.GetType()).Start);
                if (!Runs(s)) return;
            }
            Lifecycle.Call(s, message);
        }

        static bool Runs(MonoBehaviour s) => !s._destroyed && s._awoken && s.enabled && s.gameObject.activeInHierarchy;

        // Runs frames until done() holds or maxSeconds of game time have passed; returns done().
        public static bool RunUntil(Func<bool> done, float maxSeconds)
        {
            double end = Time._time + maxSeconds - 1e-6;
            while (!done() && Time._time < end) Frame();
            return done();
        }

        public static void Run(float seconds) => RunUntil(() => false, seconds);
    }
}
