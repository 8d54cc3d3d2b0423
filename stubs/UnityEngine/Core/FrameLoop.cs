/* Stand-in for Unity's engine loop, and the one stand-in-only class (Unity has no FrameLoop): it
 * does what the engine does by itself, driven by the host (the start and the tests). Frame runs
 * one frame (time, keys, Update, LateUpdate, each camera's render events, then OnGUI through the
 * IMGUI part); the host also presses keys, sets batch mode and resets everything between tests.
 * Messages (Awake, Update, LateUpdate, OnGUI, OnDestroy) are private methods found by reflection,
 * as Unity finds them. Part files: Rendering/FrameLoop.Rendering.cs (ResetRendering),
 * IMGUI/FrameLoop.GUI.cs (RunGUI, ResetGUI and the mouse). */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class FrameLoop
    {
        private const BindingFlags Declared =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();

        static partial void RunGUI(List<MonoBehaviour> behaviours);
        static partial void ResetRendering();
        static partial void ResetGUI();

        public static void Frame(float seconds)
        {
            Time.Advance(seconds);
            Input.BeginFrame();

            // One snapshot per frame, so objects made or destroyed by a message don't upset the
            // loop; each behaviour is checked again before each message.
            List<MonoBehaviour> behaviours = Running(Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None));
            foreach (MonoBehaviour b in behaviours) if (b != null && b.isActiveAndEnabled) Send(b, "Update");
            foreach (MonoBehaviour b in behaviours) if (b != null && b.isActiveAndEnabled) Send(b, "LateUpdate");

            // The render itself draws nothing; the pipeline's begin and end events are what scripts see.
            foreach (Camera camera in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
            {
                if (camera == null || !camera.isActiveAndEnabled) continue;
                RenderPipelineManager.InvokeBeginCameraRendering(camera);
                RenderPipelineManager.InvokeEndCameraRendering(camera);
            }

            RunGUI(Running(behaviours.ToArray()));
        }

        private static List<MonoBehaviour> Running(MonoBehaviour[] all)
        {
            var running = new List<MonoBehaviour>();
            foreach (MonoBehaviour b in all) if (b != null && b.isActiveAndEnabled) running.Add(b);
            return running;
        }

        // Calls the named parameterless instance method, public or private, declared by the
        // behaviour's type or the nearest base type that has it. A throw reaches the host as
        // itself, so a test sees the real error rather than Unity's logged one.
        internal static void Send(MonoBehaviour behaviour, string message)
        {
            // Behaviours destroyed since the caller's snapshot get nothing.
            if (behaviour == null) return;
            MethodInfo method = Message(behaviour.GetType(), message);
            if (method == null) return;
            try
            {
                method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        private static MethodInfo Message(Type type, string message)
        {
            if (_messages.TryGetValue((type, message), out MethodInfo cached)) return cached;
            MethodInfo method = null;
            for (Type t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                method = t.GetMethod(message, Declared, null, Type.EmptyTypes, null);
            _messages[(type, message)] = method;
            return method;
        }

        public static void PressKey(KeyCode key) => Input.PressKey(key);

        public static void SetBatchMode(bool on) => Application.isBatchMode = on;

        // Back to an empty engine for the next test. Root objects are destroyed so behaviours get
        // OnDestroy as in a scene unload; a throw there belongs to the test before and must not
        // leave its world behind, so it is dropped. Assets have nothing to call and are simply
        // forgotten (they read as destroyed).
        public static void Reset()
        {
            foreach (Object o in new List<Object>(Object.Live))
            {
                if (o is GameObject go && go.transform.parent is null)
                {
                    try { Object.Destroy(go); } catch (Exception) { }
                }
            }
            Object.ForgetAll();
            Time.Reset();
            Input.ResetKeys();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Application.isBatchMode = false;
            SceneManager.Reset();
            Random.InitState(0);
            ResetRendering();
            ResetGUI();
        }
    }
}
