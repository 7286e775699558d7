// Stand-in for MelonLoader's MelonCoroutines. The host calls Tick once per frame. Start runs the
// routine up to its first yield at once, as Unity's StartCoroutine does, so the mod's
// "for (i < 3) yield return null" waits three frames (three Ticks) before its work runs.
// yield return null (or any other value) waits one frame; a yielded IEnumerator is run as a
// sub-routine starting the same frame, and its parent resumes as soon as it ends.
using System;
using System.Collections;
using System.Collections.Generic;

namespace MelonLoader
{
    public static class MelonCoroutines
    {
        // One started routine: the top of the stack is the innermost sub-routine running.
        private sealed class Routine
        {
            public readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
            public bool Stopped;
        }

        private static readonly List<Routine> _running = new List<Routine>();

        // The returned object stands for the running routine.
        public static object Start(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new ArgumentNullException(nameof(routine));
            }
            var r = new Routine();
            r.Stack.Push(routine);
            _running.Add(r);
            if (!Step(r))
            {
                _running.Remove(r);
            }
            return r;
        }

        // For the host: advance every running routine by one frame. Routines started during this
        // Tick already took their first step, so they wait for the next one.
        public static void Tick()
        {
            Routine[] now = _running.ToArray();
            foreach (Routine r in now)
            {
                if (!r.Stopped && !Step(r))
                {
                    _running.Remove(r);
                }
            }
        }

        // For hosts and tests: drop every routine without running it further.
        public static void Clear()
        {
            foreach (Routine r in _running)
            {
                r.Stopped = true;
            }
            _running.Clear();
        }

        // Runs until the routine waits for a frame (true) or is over (false). An exception ends
        // the routine and is logged, as MelonLoader does.
        private static bool Step(Routine r)
        {
            while (!r.Stopped && r.Stack.Count > 0)
            {
                IEnumerator top = r.Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    MelonLogger.Error("Coroutine failed: " + e);
                    return false;
                }
                if (!more)
                {
                    r.Stack.Pop();
                    continue;
                }
                if (top.Current is IEnumerator sub)
                {
                    r.Stack.Push(sub);
                    continue;
                }
                return true;
            }
            return false;
        }
    }
}
