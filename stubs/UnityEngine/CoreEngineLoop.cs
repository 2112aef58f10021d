// Stand-in for the engine's frame loop, frame clock (Time) and coroutines, written from the mod's calls; not the
// engine's code. EngineLoop is the stand-in's own API: the example and the tests call Frame() / Run(n) to step it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        internal static double s_Time, s_UnscaledTime, s_FixedTime;
        internal static bool s_InFixedStep;
        static float s_DeltaTime, s_UnscaledDeltaTime;

        public static float time => (float)s_Time;

        public static float deltaTime => s_InFixedStep ? fixedDeltaTime : s_DeltaTime;

        public static float unscaledTime => (float)s_UnscaledTime;

        public static float unscaledDeltaTime => s_UnscaledDeltaTime;

        public static float fixedTime => (float)s_FixedTime;

        /// <summary>
        /// The default here is one 1/60 s frame, so at a time scale of 1 each frame runs one fixed
        /// step. Unity's default fixed timestep is 0.02 s.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = EngineLoop.FrameTime;

        public static float timeScale { get; set; } = 1f;

        public static int frameCount { get; private set; }

        internal static void Advance()
        {
            frameCount++;
            float scale = Math.Max(0f, timeScale);
            s_UnscaledDeltaTime = EngineLoop.FrameTime;
            s_DeltaTime = EngineLoop.FrameTime * scale;
            s_UnscaledTime += EngineLoop.FrameTime;
            s_Time += (double)EngineLoop.FrameTime * scale;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { Frame, Seconds, Fixed, EndOfFrame, Coroutine }

        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Routine;
        internal Coroutine m_Parent;
        internal bool m_Done;
        internal Wait m_Wait;
        internal int m_ResumeFrame, m_ResumeFixedStep;
        internal double m_ResumeTime;
        internal Coroutine m_WaitingOn;

        internal Coroutine()
        {
        }
    }

    /// <summary>
    /// The stand-in's frame loop. Each Frame() advances Time by 1/60 s (scaled by Time.timeScale) and runs, in order:
    /// Start (once, before a behaviour's first update), FixedUpdate, coroutines waiting for WaitForFixedUpdate, Update,
    /// coroutines waiting a frame / WaitForSeconds / another coroutine, LateUpdate, coroutines waiting for
    /// WaitForEndOfFrame, then the destroys that are due. Exceptions are logged with Debug.LogException.
    /// </summary>
    public static class EngineLoop
    {
        public const float FrameTime = 1f / 60f;

        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<KeyValuePair<Object, double>> s_Destroys = new List<KeyValuePair<Object, double>>();
        static readonly Dictionary<Type, int> s_Order = new Dictionary<Type, int>();
        static int s_FixedStep;
        static bool s_InEndOfFrame;

        public static void Run(int frames)
        {
            for (int i = 0; i < frames; i++) Frame();
        }

        public static void Frame()
        {
            Time.Advance();

            while (Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time + 1e-6 && Time.fixedDeltaTime > 0f)
            {
                Time.s_FixedTime += Time.fixedDeltaTime;
                foreach (MonoBehaviour b in Ordered()) StartIfPending(b);
                s_FixedStep++;
                Time.s_InFixedStep = true;
                try
                {
                    foreach (MonoBehaviour b in Ordered())
                        if (Runs(b) && b.m_Started) Lifecycle.Invoke(b, "FixedUpdate");
                }
                finally
                {
                    Time.s_InFixedStep = false;
                }
                Resume(c => c.m_Wait == Coroutine.Wait.Fixed && s_FixedStep >= c.m_ResumeFixedStep);
            }

            foreach (MonoBehaviour b in Ordered())
            {
                StartIfPending(b);
                if (Runs(b)) Lifecycle.Invoke(b, "Update");
            }

            Resume(c =>
                c.m_Wait == Coroutine.Wait.Frame && Time.frameCount >= c.m_ResumeFrame ||
                c.m_Wait == Coroutine.Wait.Seconds && Time.frameCount >= c.m_ResumeFrame && Time.s_Time + 1e-6 >= c.m_ResumeTime);

            foreach (MonoBehaviour b in Ordered())
                if (Runs(b) && b.m_Started) Lifecycle.Invoke(b, "LateUpdate");

            // Before drawing, the canvases run their queued layout and willRenderCanvases handlers.
            Canvas.SendWillRenderCanvases();

            s_InEndOfFrame = true;
            try
            {
                Resume(c => c.m_Wait == Coroutine.Wait.EndOfFrame && Time.frameCount >= c.m_ResumeFrame);
            }
            finally
            {
                s_InEndOfFrame = false;
            }

            // This stub carries out due destroys after the end-of-frame coroutines. Unity does
            // them after the update loop but before rendering, so before WaitForEndOfFrame
            // resumes.
            FinishDestroys();
        }

        // ----- Behaviours -----

        internal static void Register(MonoBehaviour b) => s_Behaviours.Add(b);

        internal static void Unregister(MonoBehaviour b) => s_Behaviours.Remove(b);

        static bool Runs(MonoBehaviour b) => !b.m_Destroyed && b.m_OnEnableCalled && b.isActiveAndEnabled;

        static IEnumerable<MonoBehaviour> Ordered() => s_Behaviours.ToArray().OrderBy(b => OrderOf(b.GetType())).ToArray();

        static int OrderOf(Type type)
        {
            if (!s_Order.TryGetValue(type, out int order))
                s_Order[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>(false)?.order ?? 0;
            return order;
        }

        static void StartIfPending(MonoBehaviour b)
        {
            if (b.m_Started || !Runs(b)) return;
            b.m_Started = true;
            if (Lifecycle.Invoke(b, "Start") is IEnumerator routine) b.StartCoroutine(routine);
        }

        // ----- Coroutines -----

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, Coroutine parent)
        {
            var c = new Coroutine { m_Owner = owner, m_Routine = routine, m_Parent = parent };
            s_Coroutines.Add(c);
            Advance(c);
            return c;
        }

        internal static void Stop(Coroutine c)
        {
            if (c == null || c.m_Done) return;
            c.m_Done = true;
            s_Coroutines.Remove(c);
            foreach (Coroutine child in s_Coroutines.Where(x => x.m_Parent == c).ToArray()) Stop(child);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_Coroutines.Where(x => ReferenceEquals(x.m_Owner, owner)).ToArray()) Stop(c);
        }

        static void Resume(Func<Coroutine, bool> ready)
        {
            foreach (Coroutine c in s_Coroutines.ToArray())
            {
                if (c.m_Done) continue;
                MonoBehaviour owner = c.m_Owner;
                if (owner.m_Destroyed || ReferenceEquals(owner.m_GameObject, null) || !owner.m_GameObject.activeInHierarchy)
                {
                    Stop(c);
                    continue;
                }
                if (c.m_Wait != Coroutine.Wait.Coroutine && ready(c)) Advance(c);
            }
        }

        // Runs the routine up to its next wait; a finished routine wakes whatever waits on it.
        static void Advance(Coroutine c)
        {
            while (!c.m_Done)
            {
                bool more;
                try
                {
                    more = c.m_Routine.MoveNext();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex);
                    more = false;
                }
                if (c.m_Done) return;
                if (!more)
                {
                    Finish(c);
                    return;
                }
                if (WaitFor(c, c.m_Routine.Current)) return;
            }
        }

        static void Finish(Coroutine c)
        {
            c.m_Done = true;
            s_Coroutines.Remove(c);
            foreach (Coroutine waiter in s_Coroutines.Where(x => x.m_WaitingOn == c).ToArray())
            {
                if (waiter.m_Done) continue;
                waiter.m_WaitingOn = null;
                waiter.m_Wait = Coroutine.Wait.Frame;
                Advance(waiter);
            }
        }

        // Records what the routine waits for; false when that is already over and the routine goes straight on.
        static bool WaitFor(Coroutine c, object yielded)
        {
            c.m_WaitingOn = null;
            c.m_ResumeFrame = Time.frameCount + 1;
            switch (yielded)
            {
                case WaitForSeconds seconds:
                    c.m_Wait = Coroutine.Wait.Seconds;
                    c.m_ResumeTime = Time.s_Time + seconds.m_Seconds;
                    return true;
                case WaitForFixedUpdate _:
                    c.m_Wait = Coroutine.Wait.Fixed;
                    c.m_ResumeFixedStep = Time.s_InFixedStep ? s_FixedStep : s_FixedStep + 1;
                    return true;
                case WaitForEndOfFrame _:
                    c.m_Wait = Coroutine.Wait.EndOfFrame;
                    c.m_ResumeFrame = s_InEndOfFrame ? Time.frameCount + 1 : Time.frameCount;
                    return true;
                case Coroutine other:
                    if (other.m_Done) return false;
                    c.m_Wait = Coroutine.Wait.Coroutine;
                    c.m_WaitingOn = other;
                    return true;
                case IEnumerator nested:
                    Coroutine child = Start(c.m_Owner, nested, c);
                    if (child.m_Done) return false;
                    c.m_Wait = Coroutine.Wait.Coroutine;
                    c.m_WaitingOn = child;
                    return true;
                default:
                    c.m_Wait = Coroutine.Wait.Frame;
                    return true;
            }
        }

        // ----- Destroy -----

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            double at = delay > 0f ? Time.s_Time + delay : double.NegativeInfinity;
            for (int i = 0; i < s_Destroys.Count; i++)
            {
                if (!ReferenceEquals(s_Destroys[i].Key, obj)) continue;
                if (at < s_Destroys[i].Value) s_Destroys[i] = new KeyValuePair<Object, double>(obj, at);
                return;
            }
            obj.m_DestroyPending = true;
            s_Destroys.Add(new KeyValuePair<Object, double>(obj, at));
        }

        internal static void DestroyNow(Object obj)
        {
            s_Destroys.RemoveAll(p => ReferenceEquals(p.Key, obj));
            Lifecycle.Destroy(obj);
        }

        static void FinishDestroys()
        {
            // OnDestroy may destroy more; those go in the same pass.
            for (int pass = 0; pass < 100; pass++)
            {
                var due = s_Destroys.Where(p => p.Value <= Time.s_Time + 1e-6).ToArray();
                if (due.Length == 0) return;
                s_Destroys.RemoveAll(p => p.Value <= Time.s_Time + 1e-6);
                foreach (var p in due) Lifecycle.Destroy(p.Key);
            }
        }
    }
}
