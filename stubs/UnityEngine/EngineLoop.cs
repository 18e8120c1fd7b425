// Stand-in for Unity's player loop and Time. The host calls EngineLoop.Tick(deltaTime) once per
// frame; a frame runs FixedUpdate, Start and Update, the coroutines, the animation (playable
// graphs and animators), LateUpdate, and then the destroys asked for during the frame.
// MonoBehaviour messages are found by name, as Unity does, and run in DefaultExecutionOrder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Playables;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<Object> Doomed = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static bool InFrame { get; private set; }

        /// <summary>Runs one frame of <paramref name="deltaTime"/> seconds.</summary>
        public static void Tick(float deltaTime)
        {
            InFrame = true;
            try
            {
                Time.Advance(deltaTime);
                // FixedUpdate runs exactly once per tick, before Start, whatever the frame's
                // length. Unity runs it at its fixed timestep, zero or more times a frame, and
                // calls Start first.
                Run("FixedUpdate");
                foreach (MonoBehaviour mb in Ordered())
                {
                    if (mb.started || !Runs(mb)) continue;
                    mb.started = true;
                    Send(mb, "Start");
                }
                Run("Update");
                RunCoroutines();
                PlayableGraph.AdvanceAll(deltaTime);
                foreach (Animator a in GameObject.All.ToList().SelectMany(g => g.Components.OfType<Animator>()).ToList())
                    if (a.enabled && a.gameObject.activeInHierarchy) a.Evaluate();
                Run("LateUpdate");
            }
            finally
            {
                InFrame = false;
                foreach (Object o in Doomed.ToList()) Object.DestroyNow(o);
                Doomed.Clear();
            }
        }

        /// <summary>Destroys every object and forgets all frame state (a new scene).</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.All.ToList()) go.DestroyTree();
            Behaviours.Clear();
            Coroutines.Clear();
            Doomed.Clear();
            PlayableGraph.DestroyAll();
        }

        internal static void Register(MonoBehaviour mb) => Behaviours.Add(mb);
        internal static void DestroyLater(Object o) { if (!Doomed.Contains(o)) Doomed.Add(o); }

        private static bool Runs(MonoBehaviour mb) => mb.enabled && mb.Live;

        private static List<MonoBehaviour> Ordered()
        {
            Behaviours.RemoveAll(b => b.destroyed);
            return Behaviours.OrderBy(b => b.order).ThenBy(b => b.Sequence).ToList();
        }

        private static void Run(string message)
        {
            foreach (MonoBehaviour mb in Ordered())
            {
                if (!Runs(mb)) continue;
                mb.AwakeIfActive();
                Send(mb, message);
            }
        }

        internal static void Send(MonoBehaviour mb, string message)
        {
            Type type = mb.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = m;
            }
            m?.Invoke(mb, null);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine) { StartedFrame = Time.frameCount };
            if (Step(c)) Coroutines.Add(c);
            return c;
        }

        private static bool Step(Coroutine c)
        {
            if (!c.Routine.MoveNext()) return false;
            // Every other yielded value resumes on the next frame. Unity resumes WaitForEndOfFrame
            // later in the same frame and waits for a yielded coroutine to finish.
            c.ResumeAt = c.Routine.Current is WaitForSeconds w ? Time.time + w.Seconds : 0f;
            return true;
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine c in Coroutines.ToList())
            {
                if (c.Owner.destroyed || !c.Owner.Live) { Coroutines.Remove(c); continue; }
                if (c.StartedFrame == Time.frameCount || Time.time < c.ResumeAt) continue;
                if (!Step(c)) Coroutines.Remove(c);
            }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            time += dt;
            deltaTime = unscaledDeltaTime = dt;
            // Follows the ticked time, not the real clock as in Unity.
            realtimeSinceStartup += dt;
        }
    }
}
