// Stand-in for the Unity engine: Behaviour and MonoBehaviour with the script messages (found by name,
// public or private, parameterless) and coroutines, stepped once a frame after Update; a coroutine
// honours WaitForSeconds and waits on a nested IEnumerator or Coroutine until it ends.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class Behaviour
    {
        internal bool enabledSelf = true;

        public bool enabled
        {
            get { return enabledSelf; }
            set
            {
                if (enabledSelf == value) return;
                enabledSelf = value;
                if (this is MonoBehaviour behaviour && behaviour.awoken && !destroyed && owner != null && owner.activeInHierarchy)
                    behaviour.SendLifeCycle(value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => enabledSelf && !destroyed && owner != null && owner.activeInHierarchy;
    }

    public sealed partial class Coroutine
    {
        internal readonly MonoBehaviour runner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float resumeAt;
        internal Coroutine waitingFor;
        internal int steppedFrame = -1;
        internal bool done;

        internal Coroutine(MonoBehaviour runner, IEnumerator routine)
        {
            this.runner = runner;
            stack.Push(routine);
        }

        internal bool Ready => !done && (waitingFor == null || waitingFor.done) && Time.time >= resumeAt;

        // Runs the routine to its next yield and reads what it waits for.
        internal void Step()
        {
            steppedFrame = Time.frameCount;
            waitingFor = null;
            while (stack.Count > 0 && !done)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    done = true;
                    break;
                }
                if (!more)
                {
                    stack.Pop();
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                if (yielded is Coroutine other && other.done) continue;
                if (yielded is Coroutine pending) waitingFor = pending;
                if (yielded is WaitForSeconds wait) resumeAt = Time.time + wait.seconds;
                // Any other yielded value, such as null, WaitForEndOfFrame, WaitForFixedUpdate or
                // a CustomYieldInstruction, only waits for the next frame's step in this stub.
                // Unity instead waits for the end of the frame, for the next physics step, or
                // until keepWaiting turns false.
                return;
            }
            done = true;
            foreach (Coroutine waiting in MonoBehaviour.coroutines.ToArray())
            {
                if (waiting.waitingFor == this && waiting.Ready && Time.inFrame) waiting.Step();
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public partial class MonoBehaviour
    {
        private static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> messages = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal bool awoken;
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine coroutine = new Coroutine(this, routine);
            coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.runner == this) routine.done = true;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine coroutine in coroutines)
            {
                if (coroutine.runner == (object)this) coroutine.done = true;
            }
        }

        // Awake on first activation, then OnEnable when enabled.
        internal void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                SendLifeCycle("Awake");
                if (destroyed || !owner.activeInHierarchy) return;
            }
            if (enabledSelf) SendLifeCycle("OnEnable");
        }

        internal void SendLifeCycle(string method)
        {
            MethodInfo message = FindMessage(GetType(), method);
            if (message == null) return;
            try
            {
                // The return value is discarded, so a Start declared as IEnumerator is never run
                // as a coroutine in this stub, unlike Unity, which starts it as one.
                message.Invoke(this, null);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException ?? exception);
            }
        }

        private static MethodInfo FindMessage(Type type, string method)
        {
            KeyValuePair<Type, string> key = new KeyValuePair<Type, string>(type, method);
            if (messages.TryGetValue(key, out MethodInfo found)) return found;
            for (Type current = type; found == null && current != null && current != typeof(MonoBehaviour); current = current.BaseType)
            {
                found = current.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            messages[key] = found;
            return found;
        }

        // One frame of scripts: Start for behaviours not yet started, Update, coroutines, LateUpdate.
        internal static void RunFrame()
        {
            foreach (MonoBehaviour behaviour in Live<MonoBehaviour>())
            {
                if (!behaviour.started && behaviour.awoken && behaviour.isActiveAndEnabled)
                {
                    behaviour.started = true;
                    behaviour.SendLifeCycle("Start");
                }
            }
            RunMessage("Update");
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (coroutine.steppedFrame != Time.frameCount && coroutine.Ready) coroutine.Step();
            }
            coroutines.RemoveAll(coroutine => coroutine.done);
            RunMessage("LateUpdate");
        }

        private static void RunMessage(string method)
        {
            foreach (MonoBehaviour behaviour in Live<MonoBehaviour>())
            {
                if (behaviour.started && behaviour.isActiveAndEnabled) behaviour.SendLifeCycle(method);
            }
        }
    }
}
