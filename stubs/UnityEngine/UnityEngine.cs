// Stand-in for the Unity engine, not the engine itself: only the members the network layer uses,
// behaving as Unity does where the network layer depends on it. PlayerLoop.RunFrame plays Unity's
// player loop; the host calls it once a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        /// <summary>
        /// Unity's check: false for null and once destroyed.
        /// </summary>
        public static implicit operator bool(Object obj)
        {
            return obj != null && !obj.destroyed;
        }

        /// <summary>
        /// Destroys at once. A GameObject takes its components with it; a component's OnDestroy
        /// runs and its coroutines stop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj)
                return;
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                foreach (Component component in gameObject.components)
                    Destroy(component);
            }
            else if (obj is MonoBehaviour behaviour)
            {
                behaviour.StopAllCoroutines();
                Invoke(behaviour, "OnDestroy");
            }
        }

        /// <summary>
        /// There are no scenes here, so nothing is ever unloaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        // Unity calls its messages (Awake, OnDestroy) whatever their access.
        internal static void Invoke(object target, string message)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(target, null);
                    return;
                }
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            Invoke(component, "Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// Runs the routine at once up to its first yield, as Unity does.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            PlayerLoop.Start(this, routine);
        }

        /// <summary>
        /// Stops every routine this behaviour started; a running one ends at its next yield.
        /// </summary>
        public void StopAllCoroutines()
        {
            PlayerLoop.StopAll(this);
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    /// <summary>
    /// Unity's player loop: each RunFrame resumes every routine that is due. Call it from one thread.
    /// </summary>
    public static class PlayerLoop
    {
        private class Routine
        {
            public MonoBehaviour owner;
            public IEnumerator body;
            public DateTime due;
            public bool stopped;
        }

        private static readonly List<Routine> routines = new List<Routine>();

        public static void RunFrame()
        {
            // A routine started during this frame waits for the next one.
            foreach (Routine routine in routines.ToArray())
            {
                if (!routine.stopped && DateTime.UtcNow >= routine.due)
                    Step(routine);
            }
            routines.RemoveAll(routine => routine.stopped);
        }

        internal static void Start(MonoBehaviour owner, IEnumerator body)
        {
            Routine routine = new Routine { owner = owner, body = body };
            routines.Add(routine);
            Step(routine);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Routine routine in routines)
            {
                if (routine.owner == owner)
                    routine.stopped = true;
            }
        }

        // An exception ends this routine only and is written to stderr, as Unity logs it.
        private static void Step(Routine routine)
        {
            try
            {
                if (!routine.body.MoveNext())
                    routine.stopped = true;
                else if (routine.body.Current is WaitForSeconds wait)
                    routine.due = DateTime.UtcNow.AddSeconds(wait.seconds);
            }
            catch (Exception ex)
            {
                routine.stopped = true;
                Console.Error.WriteLine(ex);
            }
        }
    }
}
