// Stand-in for the Unity engine: the player loop (messages, coroutines, OnGUI), Time and Screen, driven by the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here; Unity reports the real window or screen size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class EngineHost
    {
        private sealed class Messages
        {
            public MethodInfo Awake, Start, OnEnable, OnDisable, OnDestroy, Update, OnGUI;
        }

        private static readonly Dictionary<Type, Messages> s_messages = new Dictionary<Type, Messages>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<string> s_guiText = new List<string>();
        private static readonly List<Exception> s_exceptions = new List<Exception>();

        public static IReadOnlyList<string> GuiText => s_guiText;

        // Exceptions thrown by messages and coroutines; Unity logs them and carries on, and so does this loop.
        public static IReadOnlyList<Exception> Exceptions => s_exceptions;

        public static void Reset()
        {
            Object.DestroyAll();
            s_behaviours.Clear();
            s_coroutines.Clear();
            s_guiText.Clear();
            s_exceptions.Clear();
            Input.ResetState();
            Event.current = null;
            GUI.ResetSkin();
            Shader.ClearCache();
            Time.time = Time.unscaledTime = Time.realtimeSinceStartup = 0f;
            Time.deltaTime = Time.unscaledDeltaTime = 0f;
            Time.frameCount = 0;
            RenderSettings.ResetDefaults();
        }

        public static void Frame(float deltaTime = 1f / 30f)
        {
            Time.frameCount++;
            // Frame moves game time, unscaled time and real time by the same step; Unity scales
            // game time by Time.timeScale and reads realtimeSinceStartup from the wall clock.
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.deltaTime = deltaTime;
            Time.unscaledDeltaTime = deltaTime;
            Input.BeginFrame();

            foreach (MonoBehaviour mb in s_behaviours.ToList())
            {
                if (!mb.isActiveAndEnabled) continue;
                Messages m = MessagesOf(mb.GetType());
                if (!mb.m_Started)
                {
                    mb.m_Started = true;
                    Invoke(mb, m.Start);
                    if (!mb.isActiveAndEnabled) continue;
                }
                Invoke(mb, m.Update);
            }

            foreach (Coroutine c in s_coroutines.ToList())
            {
                if (c.m_Done || c.m_LastStepFrame == Time.frameCount) continue;
                if (c.m_WaitFor != null && !c.m_WaitFor.m_Done) continue;
                Step(c);
            }
            s_coroutines.RemoveAll(c => c.m_Done);

            s_guiText.Clear();
            // OnGUI runs once per frame, with a Repaint event only; Unity also calls it for Layout
            // and input events.
            Event.current = new Event { type = EventType.Repaint };
            foreach (MonoBehaviour mb in s_behaviours.ToList())
            {
                if (mb.isActiveAndEnabled) Invoke(mb, MessagesOf(mb.GetType()).OnGUI);
            }
            Event.current = null;

            Input.EndFrame();
        }

        public static void PressKey(KeyCode key) => Input.Press(key);

        public static void HoldKey(KeyCode key, bool held) => Input.Hold(key, held);

        internal static void RecordGui(string text) => s_guiText.Add(text ?? "");

        internal static void Register(MonoBehaviour behaviour) => s_behaviours.Add(behaviour);

        internal static void Activate(Behaviour behaviour)
        {
            MonoBehaviour mb = behaviour as MonoBehaviour;
            if (!behaviour.m_Awoken)
            {
                behaviour.m_Awoken = true;
                if (mb != null) Invoke(mb, MessagesOf(mb.GetType()).Awake);
            }
            if (behaviour.enabled && !behaviour.m_EnabledCalled && !behaviour.m_Destroyed && behaviour.gameObject.activeInHierarchy)
            {
                behaviour.m_EnabledCalled = true;
                if (mb != null) Invoke(mb, MessagesOf(mb.GetType()).OnEnable);
            }
        }

        internal static void Deactivate(Behaviour behaviour)
        {
            if (!behaviour.m_EnabledCalled) return;
            behaviour.m_EnabledCalled = false;
            if (behaviour is MonoBehaviour mb) Invoke(mb, MessagesOf(mb.GetType()).OnDisable);
        }

        internal static void Destroyed(MonoBehaviour behaviour)
        {
            StopCoroutines(behaviour);
            if (behaviour.m_Awoken) Invoke(behaviour, MessagesOf(behaviour.GetType()).OnDestroy);
            s_behaviours.Remove(behaviour);
        }

        internal static void StartCoroutine(Coroutine coroutine)
        {
            s_coroutines.Add(coroutine);
            Step(coroutine);
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_coroutines)
            {
                if (ReferenceEquals(c.m_Owner, owner)) c.m_Done = true;
            }
        }

        private static void Step(Coroutine c)
        {
            c.m_LastStepFrame = Time.frameCount;
            c.m_WaitFor = null;
            while (c.m_Stack.Count > 0 && !c.m_Done)
            {
                if (c.m_Owner.m_Destroyed) { c.m_Done = true; return; }
                IEnumerator top = c.m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Report(c.m_Owner, "coroutine", e);
                    c.m_Done = true;
                    return;
                }
                if (!moved)
                {
                    c.m_Stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    c.m_Stack.Push(nested);
                    continue;
                }
                // Any yielded object other than an IEnumerator or Coroutine resumes on the next
                // Frame; Unity would wait out a WaitForSeconds for its full time.
                if (current is Coroutine other) c.m_WaitFor = other;
                return;
            }
            c.m_Done = true;
        }

        private static Messages MessagesOf(Type type)
        {
            if (s_messages.TryGetValue(type, out Messages m)) return m;
            m = new Messages
            {
                Awake = Find(type, "Awake"),
                Start = Find(type, "Start"),
                OnEnable = Find(type, "OnEnable"),
                OnDisable = Find(type, "OnDisable"),
                OnDestroy = Find(type, "OnDestroy"),
                Update = Find(type, "Update"),
                OnGUI = Find(type, "OnGUI")
            };
            s_messages[type] = m;
            return m;
        }

        private static MethodInfo Find(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (method != null) return method;
            }
            return null;
        }

        private static void Invoke(MonoBehaviour target, MethodInfo method)
        {
            if (method == null || target.m_Destroyed) return;
            try
            {
                object result = method.Invoke(target, null);
                // Every message that returns an IEnumerator is run as a coroutine here; Unity does
                // this for Start, but not for Awake or Update.
                if (result is IEnumerator routine && target.isActiveAndEnabled) target.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Report(target, method.Name, e.InnerException ?? e);
            }
        }

        private static void Report(MonoBehaviour target, string where, Exception e)
        {
            s_exceptions.Add(e);
            Console.Error.WriteLine("[Unity] Exception in " + target.GetType().Name + "." + where + ": " + e);
        }
    }
}
