// Stands in for Unity's player loop: Frames runs frames (Start, FixedUpdate, physics, Update, coroutines, LateUpdate,
// deferred Destroy); also Time, coroutines and their yield instructions, and Debug's console log.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Frames
    {
        /// <summary>
        /// deltaTime and fixedDeltaTime are both this constant. Each frame therefore runs exactly
        /// one FixedUpdate. In Unity, deltaTime follows the real frame time, and FixedUpdate may
        /// run zero or several times in a frame.
        /// </summary>
        public const float Step = 0.02f;
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float due)> pendingDestroys = new List<(Object, float)>();

        internal static bool InFrame { get; private set; }
        // Exceptions thrown by messages and coroutines: logged and kept here while the engine carries on, as Unity does.
        public static readonly List<Exception> Errors = new List<Exception>();

        public static void Run(int count = 1)
        {
            for (int i = 0; i < count; i++) RunOne();
        }
        public static void RunSeconds(float seconds) => Run(Math.Max(0, (int)Math.Ceiling(seconds / Step - 1e-4)));

        // Destroys every scene object (no messages), clears coroutines and pending destroys, resets Time and Random.
        public static void Reset()
        {
            foreach (GameObject go in Lifecycle.Scene.ToArray()) Lifecycle.DestroyNow(go, false);
            Lifecycle.Scene.Clear();
            coroutines.Clear();
            pendingDestroys.Clear();
            Errors.Clear();
            InFrame = false;
            Time.frameCount = 0;
            Time.time = 0f;
            Random.InitState(0);
            Physics.ResetFromFrames();
        }

        private static void RunOne()
        {
            Time.frameCount++;
            Time.time = (float)(Time.frameCount * (double)Step);
            InFrame = true;
            try
            {
                foreach (Component c in Tickable()) EnsureStarted(c);
                foreach (Component c in Tickable()) Tick(c, "FixedUpdate");
                Physics.RunFixedStep(Step);
                foreach (Component c in Tickable()) Tick(c, "Update");
                ResumeCoroutines();
                foreach (Component c in Tickable()) Tick(c, "LateUpdate");
            }
            finally
            {
                InFrame = false;
            }
            ApplyDestroys();
        }

        // Components of active scene objects that may receive messages now (Behaviours only when enabled).
        private static List<Component> Tickable()
        {
            var list = new List<Component>();
            foreach (GameObject go in Lifecycle.Scene.ToArray())
            {
                if (go.destroyed || !go.live) continue;
                foreach (Component c in go.components) if (CanTick(c)) list.Add(c);
            }
            return list;
        }
        private static bool CanTick(Component c) =>
            !c.destroyed && c.awoken && !(c is Transform) && (!(c is Behaviour b) || b.enabledField) && c.gameObjectField.live;

        private static void EnsureStarted(Component c)
        {
            if (c.started || !CanTick(c)) return;
            c.started = true;
            if (Lifecycle.Call(c, "Start") is IEnumerator routine && c is MonoBehaviour mb) mb.StartCoroutine(routine);
        }
        private static void Tick(Component c, string message)
        {
            EnsureStarted(c);
            if (CanTick(c)) Lifecycle.Call(c, message);
        }

        internal static void ScheduleDestroy(Object obj, float due) => pendingDestroys.Add((obj, due));
        private static void ApplyDestroys()
        {
            var due = pendingDestroys.FindAll(p => p.due <= Time.time + 1e-5f);
            pendingDestroys.RemoveAll(p => p.due <= Time.time + 1e-5f);
            foreach (var p in due) Lifecycle.DestroyNow(p.obj, true);
        }

        internal static void Report(Exception e, string where)
        {
            Errors.Add(e);
            Debug.LogError($"Exception in {where}: {e}");
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            coroutines.Add(co);
            Advance(co);
            return co;
        }
        internal static void StopCoroutine(Coroutine co) { co.done = true; coroutines.Remove(co); }
        internal static void StopCoroutinesOf(MonoBehaviour owner)
        {
            foreach (Coroutine co in coroutines.ToArray()) if (ReferenceEquals(co.owner, owner)) StopCoroutine(co);
        }

        private static void ResumeCoroutines()
        {
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner.destroyed || !co.owner.gameObjectField.live) { StopCoroutine(co); continue; }
                if (co.lastStepFrame == Time.frameCount || Time.time + 1e-5f < co.waitUntil) continue;
                Advance(co);
            }
        }

        // Steps the routine to its next yield: WaitForSeconds waits that long, anything else (null) a frame.
        private static void Advance(Coroutine co)
        {
            co.lastStepFrame = Time.frameCount;
            bool more;
            try { more = co.routine.MoveNext(); }
            catch (Exception e) { Report(e, $"coroutine of {co.owner}"); StopCoroutine(co); return; }
            if (co.done) return;   // stopped from inside
            if (!more) { StopCoroutine(co); return; }
            // Only WaitForSeconds delays longer than a frame. A yielded Coroutine or any other
            // yield instruction resumes on the next frame. Unity instead waits for a yielded
            // Coroutine to finish, and for instructions such as WaitForFixedUpdate to reach their
            // point in the loop.
            co.waitUntil = co.routine.Current is WaitForSeconds w ? Time.time + w.seconds : 0f;
        }
    }

    public static partial class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime => Frames.Step;
        public static float fixedDeltaTime => Frames.Step;
        /// <summary>
        /// This is the simulated frame time here, not the wall-clock time Unity reports.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static int frameCount { get; internal set; }
    }

    public partial class YieldInstruction { }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal bool done;
        internal float waitUntil;
        internal int lastStepFrame;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static partial class Physics
    {
        // Implemented by the physics stand-in: one fixed step of the simulation, and forgetting state on Frames.Reset.
        static partial void OnFixedStep(float dt);
        static partial void OnReset();
        internal static void RunFixedStep(float dt) => OnFixedStep(dt);
        internal static void ResetFromFrames() => OnReset();
    }

    public static partial class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }
}
