// Stand-in for Unity's coroutine types (Coroutine, yield instructions, AsyncOperation) and their scheduler (not Unity's code).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Routine;
        // The running enumerators: the routine and the nested IEnumerators it yielded, innermost last.
        internal readonly List<IEnumerator> m_Stack = new List<IEnumerator>();
        internal CoroutineWait m_Wait;
        internal int m_WaitFrame;
        internal float m_WaitUntil;
        internal AsyncOperation m_WaitOperation;
        internal List<Coroutine> m_Waiters;
        internal bool m_Done;
        internal bool m_Stepping;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Routine = routine;
            m_Stack.Add(routine);
        }
    }

    internal enum CoroutineWait
    {
        None,
        NextFrame,
        Seconds,
        EndOfFrame,
        Coroutine,
        AsyncOperation
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private double m_WaitUntil = -1d;

        private readonly float m_WaitTime;

        public WaitForSecondsRealtime(float time)
        {
            m_WaitTime = time;
        }

        public override bool keepWaiting
        {
            get
            {
                double now = Time.realtimeSinceStartupAsDouble;
                if (m_WaitUntil < 0d)
                {
                    m_WaitUntil = now + m_WaitTime;
                }
                if (now < m_WaitUntil)
                {
                    return true;
                }
                // Done: a kept instance can be yielded again.
                m_WaitUntil = -1d;
                return false;
            }
        }

        public override void Reset()
        {
            m_WaitUntil = -1d;
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;

        public WaitUntil(Func<bool> predicate)
        {
            m_Predicate = predicate;
        }

        public override bool keepWaiting => !m_Predicate();
    }

    /// <summary>An operation that finishes later; other stand-ins (scene loads, web requests) call Complete on the player loop.</summary>
    public class AsyncOperation : YieldInstruction
    {
        public AsyncOperation()
        {
            allowSceneActivation = true;
        }

        /// <summary>
        /// Unity's AsyncOperation also has progress, priority and a completed event; only isDone
        /// and allowSceneActivation exist here.
        /// </summary>
        public bool isDone { get; private set; }

        /// <summary>
        /// Only stored here: nothing in this class holds back Complete when it is false, whereas
        /// Unity stops a scene load short of activation.
        /// </summary>
        public bool allowSceneActivation { get; set; }

        internal void Complete()
        {
            isDone = true;
        }
    }

    /// <summary>Runs coroutines: first step at StartCoroutine, later steps from the player loop.</summary>
    internal static class CoroutineScheduler
    {
        internal static readonly List<Coroutine> s_Running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            s_Running.Add(c);
            if (owner.m_Coroutines == null)
            {
                owner.m_Coroutines = new List<Coroutine>();
            }
            owner.m_Coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void Step(Coroutine c)
        {
            if (c.m_Done || c.m_Stepping)
            {
                return;
            }
            c.m_Stepping = true;
            try
            {
                while (!c.m_Done)
                {
                    if (c.m_Stack.Count == 0)
                    {
                        Finish(c);
                        return;
                    }
                    IEnumerator current = c.m_Stack[c.m_Stack.Count - 1];
                    bool moved;
                    try
                    {
                        moved = current.MoveNext();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                        Kill(c);
                        return;
                    }
                    if (c.m_Done)
                    {
                        return;
                    }
                    if (!moved)
                    {
                        c.m_Stack.RemoveAt(c.m_Stack.Count - 1);
                        continue;
                    }
                    object yielded = current.Current;
                    c.m_WaitFrame = Time.frameCount;
                    switch (yielded)
                    {
                        case null:
                            c.m_Wait = CoroutineWait.NextFrame;
                            return;
                        case WaitForSeconds seconds:
                            c.m_Wait = CoroutineWait.Seconds;
                            c.m_WaitUntil = Time.time + seconds.m_Seconds;
                            return;
                        case WaitForEndOfFrame _:
                            c.m_Wait = CoroutineWait.EndOfFrame;
                            return;
                        case Coroutine other:
                            if (other.m_Done)
                            {
                                continue;
                            }
                            c.m_Wait = CoroutineWait.Coroutine;
                            if (other.m_Waiters == null)
                            {
                                other.m_Waiters = new List<Coroutine>();
                            }
                            other.m_Waiters.Add(c);
                            return;
                        case AsyncOperation operation:
                            c.m_Wait = CoroutineWait.AsyncOperation;
                            c.m_WaitOperation = operation;
                            return;
                        case IEnumerator nested:
                            // Nested routines (and CustomYieldInstruction, handles) run inside this one.
                            c.m_Stack.Add(nested);
                            continue;
                        default:
                            c.m_Wait = CoroutineWait.NextFrame;
                            return;
                    }
                }
            }
            finally
            {
                c.m_Stepping = false;
            }
        }

        // Resumes the coroutines whose wait is over: the Update pass or the end-of-frame pass.
        internal static void Pass(bool endOfFrame)
        {
            int count = s_Running.Count;
            int frame = Time.frameCount;
            for (int i = 0; i < count; i++)
            {
                Coroutine c = s_Running[i];
                if (c.m_Done)
                {
                    continue;
                }
                if (c.m_Owner.m_Destroyed)
                {
                    Kill(c);
                    continue;
                }
                bool ready;
                if (endOfFrame)
                {
                    ready = c.m_Wait == CoroutineWait.EndOfFrame;
                }
                else
                {
                    switch (c.m_Wait)
                    {
                        case CoroutineWait.NextFrame:
                            ready = frame > c.m_WaitFrame;
                            break;
                        case CoroutineWait.Seconds:
                            ready = frame > c.m_WaitFrame && Time.time >= c.m_WaitUntil;
                            break;
                        case CoroutineWait.AsyncOperation:
                            ready = c.m_WaitOperation == null || c.m_WaitOperation.isDone;
                            break;
                        default:
                            ready = false;
                            break;
                    }
                }
                if (ready)
                {
                    c.m_Wait = CoroutineWait.None;
                    c.m_WaitOperation = null;
                    Step(c);
                }
            }
        }

        private static void Finish(Coroutine c)
        {
            Kill(c);
            List<Coroutine> waiters = c.m_Waiters;
            c.m_Waiters = null;
            if (waiters == null)
            {
                return;
            }
            foreach (Coroutine waiter in waiters)
            {
                if (!waiter.m_Done && waiter.m_Wait == CoroutineWait.Coroutine && !waiter.m_Owner.m_Destroyed)
                {
                    waiter.m_Wait = CoroutineWait.None;
                    Step(waiter);
                }
            }
        }

        // Ends a coroutine without resuming the ones that wait for it (as Unity does).
        internal static void Kill(Coroutine c)
        {
            if (c.m_Done)
            {
                return;
            }
            c.m_Done = true;
            c.m_Owner.m_Coroutines?.Remove(c);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            List<Coroutine> list = owner.m_Coroutines;
            if (list == null || list.Count == 0)
            {
                return;
            }
            foreach (Coroutine c in list.ToArray())
            {
                Kill(c);
            }
        }

        internal static void Compact()
        {
            s_Running.RemoveAll(c => c.m_Done);
        }

        internal static void Clear()
        {
            foreach (Coroutine c in s_Running)
            {
                c.m_Done = true;
            }
            s_Running.Clear();
        }
    }
}
