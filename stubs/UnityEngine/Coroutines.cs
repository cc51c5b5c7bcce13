// Stand-in for the Unity engine: coroutines and the yield instructions they wait on.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float _seconds;
        public WaitForSeconds(float seconds) { _seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float _until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f) _until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup + 1e-4f < _until) return true;
                _until = -1f;
                return false;
            }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour _owner;
        internal readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal object _wait;
        internal double _resumeAt;
        internal int _stepFrame = -1;
        internal bool _done;
        internal Coroutine _waiter;
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> Active = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { _owner = owner };
            c._stack.Push(routine);
            Active.Add(c);
            Step(c);
            return c;
        }

        // Runs the coroutine until its next yield, then records what it waits on.
        static void Step(Coroutine c)
        {
            c._stepFrame = Time.frameCount;
            c._wait = null;
            while (!c._done)
            {
                if (c._stack.Count == 0) { Finish(c); return; }
                var top = c._stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(c);
                    return;
                }
                if (!more) { c._stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { c._stack.Push(nested); continue; }
                if (y is WaitForSeconds w) c._resumeAt = Time._time + w._seconds;
                if (y is Coroutine inner && !inner._done) inner._waiter = c;
                c._wait = y;
                return;
            }
        }

        static void Finish(Coroutine c)
        {
            if (c._done) return;
            c._done = true;
            c._stack.Clear();
            var w = c._waiter;
            c._waiter = null;
            if (w != null && !w._done && ReferenceEquals(w._wait, c) && Alive(w)) Step(w);
        }

        static bool Alive(Coroutine c) => !c._owner._destroyed && c._owner.gameObject.activeInHierarchy;

        internal static void Resume(bool endOfFrame)
        {
            foreach (var c in Active.ToArray())
            {
                if (c._done) continue;
                if (!Alive(c)) { Finish(c); continue; }
                if (endOfFrame != c._wait is WaitForEndOfFrame) continue;
                if (!endOfFrame && c._stepFrame == Time.frameCount) continue;
                // Any other yielded value waits only one frame here, while Unity holds the
                // coroutine until a yielded AsyncOperation is done.
                bool ready = c._wait switch
                {
                    WaitForSeconds _ => Time._time + 1e-4 >= c._resumeAt,
                    Coroutine inner => inner._done,
                    _ => true
                };
                if (ready) Step(c);
            }
            Active.RemoveAll(c => c._done);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var c in Active.ToArray())
                if (ReferenceEquals(c._owner, owner)) Finish(c);
        }
    }
}
