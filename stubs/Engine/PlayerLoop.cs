// Stand-in for the engine's player loop: runs Start, Update, coroutines, tweens, LateUpdate and
// the deferred destroys once a frame, catches script exceptions and reports them as the engine
// does. The example and the tests drive it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        private static readonly List<Behaviour> behaviours = new List<Behaviour>();
        private static readonly List<KeyValuePair<Object, float>> pendingDestroys = new List<KeyValuePair<Object, float>>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static int mainThreadId = Thread.CurrentThread.ManagedThreadId;
        private static bool handlerSet;

        public static int frameCount { get; private set; }
        private static int quitFrame = int.MaxValue;

        /// <summary>True once a frame has ended after Application.Quit, as the engine quits at a frame's end.</summary>
        public static bool quitRequested { get { return frameCount > quitFrame; } }

        internal static void requestQuit() { quitFrame = Math.Min(quitFrame, frameCount); }

        internal static bool onMainThread { get { return Thread.CurrentThread.ManagedThreadId == mainThreadId; } }
        internal static float now { get { return (float) clock.Elapsed.TotalSeconds; } }

        /// <summary>
        /// Starts a new scene on the calling thread: clears objects, statics of the engine and the
        /// exception policy (exceptions on other threads are printed and swallowed).
        /// </summary>
        public static void reset()
        {
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            behaviours.Clear();
            pendingDestroys.Clear();
            Coroutine.running.Clear();
            Scene.roots.Clear();
            DG.Tweening.DOTween.KillAll();
            frameCount = 0;
            quitFrame = int.MaxValue;
            Time.reset();
            Input.reset();
            Application.resetEvents();
            Application.targetFrameRate = -1;
            AudioListener.volume = 1;
            QualitySettings.SetQualityLevel(0);
            UnityEngine.EventSystems.EventSystem.reset();
            UnityEngine.Purchasing.UnityPurchasing.answerPaid(false);
            if (!handlerSet)
            {
                handlerSet = true;
                ExceptionHandling.SetUnhandledExceptionHandler(e =>
                {
                    Console.WriteLine(e.ToString());
                    return true;
                });
            }
        }

        internal static void register(Behaviour behaviour) { behaviours.Add(behaviour); }

        internal static void reportException(Exception e)
        {
            Debug.logMessage(e.GetType().Name + ": " + e.Message, e.StackTrace ?? "", LogType.Exception);
        }

        /// <summary>One frame: Start, Update, coroutines, tweens, LateUpdate, destroys.</summary>
        public static void runFrame()
        {
            frameCount++;
            Time.beginFrame(now);
            Input.beginFrame();
            Behaviour[] snapshot = behaviours.ToArray();
            foreach (Behaviour behaviour in snapshot)
            {
                if (!behaviour.started && behaviour.isActiveAndEnabled)
                {
                    behaviour.started = true;
                    Lifecycle.call(behaviour, "Start");
                }
            }
            foreach (Behaviour behaviour in snapshot)
            {
                if (behaviour.started && behaviour.isActiveAndEnabled) { Lifecycle.call(behaviour, "Update"); }
            }
            Coroutine.stepAll();
            try
            {
                DG.Tweening.DOTween.update(Time.deltaTime);
            }
            catch (Exception e)
            {
                reportException(e);
            }
            foreach (Behaviour behaviour in behaviours.ToArray())
            {
                if (behaviour.started && behaviour.isActiveAndEnabled && Lifecycle.has(behaviour, "LateUpdate")) { Lifecycle.call(behaviour, "LateUpdate"); }
            }
            runDestroys();
            behaviours.RemoveAll(b => b.destroyed);
        }

        internal static void scheduleDestroy(Object obj, float delay)
        {
            pendingDestroys.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
        }

        private static void runDestroys()
        {
            foreach (KeyValuePair<Object, float> pending in pendingDestroys.ToArray())
            {
                if (pending.Value <= Time.time)
                {
                    pendingDestroys.Remove(pending);
                    destroyNow(pending.Key);
                }
            }
        }

        internal static void destroyNow(Object obj)
        {
            if (obj.destroyed) { return; }
            GameObject gameObject = obj as GameObject;
            // Destroying a Transform takes its whole GameObject down in this stub; the engine
            // refuses that call and logs an error instead.
            if (obj is Transform) { gameObject = ((Transform) obj).gameObject; }
            if (gameObject != null)
            {
                bool active = gameObject.activeInHierarchy;
                if (active) { Lifecycle.deactivate(gameObject); }
                destroyTree(gameObject);
                Transform parent = gameObject.transform.parentTransform;
                if (parent != null) { parent.children.Remove(gameObject.transform); } else { Scene.roots.Remove(gameObject); }
                return;
            }
            Component component = obj as Component;
            if (component == null) { obj.destroyed = true; return; } // an asset, such as a mesh
            Behaviour behaviour = component as Behaviour;
            if (behaviour != null && behaviour.enableCalled) { behaviour.enableCalled = false; Lifecycle.call(behaviour, "OnDisable"); }
            if (behaviour != null && behaviour.awoken) { Lifecycle.call(behaviour, "OnDestroy"); }
            component.destroyed = true;
            component.gameObject.components.Remove(component);
        }

        private static void destroyTree(GameObject gameObject)
        {
            foreach (Transform child in gameObject.transform.children.ToArray()) { destroyTree(child.gameObject); }
            foreach (Component component in gameObject.components.ToArray())
            {
                Behaviour behaviour = component as Behaviour;
                if (behaviour != null && behaviour.awoken) { Lifecycle.call(behaviour, "OnDestroy"); }
                component.destroyed = true;
            }
            gameObject.destroyed = true;
        }
    }
}
