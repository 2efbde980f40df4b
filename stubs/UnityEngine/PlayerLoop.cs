// Stand-in for Unity's player loop (not Unity): runs the scene's scripts frame after frame as
// Unity does. Each frame: Start once before the first Update of an active script (as a coroutine
// when it returns IEnumerator), Update, then the coroutines that are due; objects destroyed
// during the frame go at its end. An exception in a script is logged and the loop goes on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<GameObject> destroyQueue = new List<GameObject>();
        static readonly List<Routine> routines = new List<Routine>();
        static readonly Dictionary<Type, (MethodInfo start, MethodInfo update)> messages = new Dictionary<Type, (MethodInfo, MethodInfo)>();
        static float lastFrame = -1;

        const float FRAME_SECONDS = 1f / 60f;

        sealed class Routine
        {
            public MonoBehaviour owner;
            public readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
            public Func<bool> due;
        }

        /// <summary>
        /// Runs frames at about 60 per second until Application.Quit.
        /// </summary>
        public static void Run()
        {
            while (!Application.quitRequested)
            {
                Frame();
                Thread.Sleep(TimeSpan.FromSeconds(FRAME_SECONDS));
            }
        }

        /// <summary>
        /// Runs frames until the condition holds, true, or the time runs out, false; at least one
        /// frame runs.
        /// </summary>
        public static bool RunUntil(Func<bool> condition, float timeoutSeconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            do
            {
                Frame();
                if (condition()) return true;
                Thread.Sleep(TimeSpan.FromSeconds(FRAME_SECONDS));
            } while (watch.Elapsed.TotalSeconds < timeoutSeconds && !Application.quitRequested);
            return condition();
        }

        public static void Frame()
        {
            float now = Time.realtimeSinceStartup;
            Time.deltaTime = lastFrame < 0 ? FRAME_SECONDS : Math.Min(now - lastFrame, 1f / 3f);
            lastFrame = now;
            Time.time += Time.deltaTime;
            Time.frameCount++;

            List<MonoBehaviour> scripts = objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList();
            foreach (MonoBehaviour script in scripts.Where(s => !s.started))
            {
                if (!script.gameObject.activeInHierarchy) continue;
                script.started = true;
                MethodInfo start = Messages(script.GetType()).start;
                if (start == null) continue;
                object result = Call(script, start);
                if (result is IEnumerator routine) StartCoroutine(script, routine);
            }
            foreach (MonoBehaviour script in scripts)
            {
                MethodInfo update = Messages(script.GetType()).update;
                if (update != null && script.started && !script.destroyed && script.gameObject.activeInHierarchy) Call(script, update);
            }
            foreach (Routine routine in routines.ToList())
            {
                if (routines.Contains(routine) && routine.due()) Step(routine);
            }

            foreach (GameObject gameObject in destroyQueue.ToList()) DestroyNow(gameObject);
            destroyQueue.Clear();
            Input.EndFrame();
        }

        /// <summary>
        /// Destroys the whole scene, so that another can be built: objects, coroutines, input
        /// and a pending quit.
        /// </summary>
        public static void Reset()
        {
            foreach (GameObject gameObject in objects.ToList()) DestroyNow(gameObject);
            destroyQueue.Clear();
            routines.Clear();
            Input.Clear();
            Application.quitRequested = false;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator enumerator)
        {
            var routine = new Routine { owner = owner };
            routine.stack.Push(enumerator);
            routines.Add(routine);
            Step(routine);
            return new Coroutine();
        }

        internal static void StopInactiveCoroutines()
        {
            routines.RemoveAll(r => r.owner.destroyed || !r.owner.gameObject.activeInHierarchy);
        }

        // Runs the coroutine up to its next yield and sets when it is due again: the next frame
        // for null or a number, game time for WaitForSeconds, completion for an AsyncOperation;
        // a nested IEnumerator runs in its place until it ends.
        static void Step(Routine routine)
        {
            while (true)
            {
                IEnumerator top = routine.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    routines.Remove(routine);
                    return;
                }
                if (!more)
                {
                    routine.stack.Pop();
                    if (routine.stack.Count == 0)
                    {
                        routines.Remove(routine);
                        return;
                    }
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    routine.stack.Push(nested);
                    continue;
                }
                int frame = Time.frameCount;
                if (yielded is WaitForSeconds wait)
                {
                    float until = Time.time + wait.seconds;
                    routine.due = () => Time.time >= until;
                }
                else if (yielded is AsyncOperation operation)
                {
                    routine.due = () => operation.isDone;
                }
                else
                {
                    routine.due = () => Time.frameCount > frame;
                }
                return;
            }
        }

        static object Call(MonoBehaviour script, MethodInfo method)
        {
            try
            {
                return method.Invoke(script, null);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException);
                return null;
            }
        }

        static (MethodInfo start, MethodInfo update) Messages(Type type)
        {
            if (!messages.TryGetValue(type, out var found))
            {
                found = (Find(type, "Start"), Find(type, "Update"));
                messages[type] = found;
            }
            return found;
        }

        static MethodInfo Find(Type type, string name)
        {
            for (; type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) return method;
            }
            return null;
        }

        static void DestroyNow(GameObject gameObject)
        {
            foreach (Transform child in gameObject.transform) DestroyNow(child.gameObject);
            gameObject.transform.SetParent(null);
            gameObject.destroyed = true;
            foreach (Component component in gameObject.components) component.destroyed = true;
            objects.Remove(gameObject);
            StopInactiveCoroutines();
        }
    }
}
