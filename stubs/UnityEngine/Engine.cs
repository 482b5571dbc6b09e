// Stands in for the engine's player loop: scenes, frames (Start, Update, coroutines, OnGUI), the frame thread's
// SynchronizationContext, and the screen kept as text. The start (host/) builds the scenes and calls Frame.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine {
    internal class SceneData {
        internal string name;
        internal bool loaded = true;
        internal readonly List<GameObject> roots = new List<GameObject>();
    }

    public static class Engine {
        internal static readonly List<SceneData> loaded = new List<SceneData>();
        internal static SceneData active;
        internal static SceneData building;
        internal static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        internal static bool quitRequested;
        internal static List<string> guiButtons = new List<string>();
        internal static string guiClick;
        private static int frameCount;
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static readonly FrameContext context = new FrameContext();
        private static readonly List<Routine> routines = new List<Routine>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        private class Routine {
            internal MonoBehaviour owner;
            internal IEnumerator body;
            internal object waitFor;
            internal float waitUntil;
            internal int frame;
        }

        private class FrameContext : SynchronizationContext {
            internal readonly ConcurrentQueue<(SendOrPostCallback, object)> posted = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) { posted.Enqueue((d, state)); }
        }

        internal static SceneData NewObjectScene { get { return building ?? active; } }
        public static bool QuitRequested { get { return quitRequested; } }
        public static IList<string> GuiButtons { get { return guiButtons; } }

        // The start registers how each scene is built, then loads the first one.
        public static void AddScene(string name, Action build) { builders[name] = build; }

        // Calls the static methods marked [RuntimeInitializeOnLoadMethod], as the engine does before the first scene.
        public static void Init(Assembly scripts) {
            foreach (Type t in scripts.GetTypes()) {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)) {
                    if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute))) m.Invoke(null, null);
                }
            }
        }

        public static void ClickGui(string label) { guiClick = label; }

        public static void Frame() {
            SynchronizationContext.SetSynchronizationContext(context);
            // Time.time is wall-clock seconds here, with none of Unity's time scale or
            // frame-length cap.
            Time.time = (float)clock.Elapsed.TotalSeconds;
            frameCount++;
            while (context.posted.TryDequeue(out (SendOrPostCallback d, object state) p)) {
                Run(() => p.d(p.state));
            }
            List<MonoBehaviour> behaviours = ActiveBehaviours();
            foreach (MonoBehaviour b in behaviours) {
                if (!b.started) {
                    b.started = true;
                    Send(b, "Start");
                }
            }
            foreach (MonoBehaviour b in behaviours) {
                if (b.gameObject.activeInHierarchy) Send(b, "Update");
            }
            foreach (Routine r in routines.ToArray()) {
                if (!r.owner.gameObject.activeInHierarchy) {
                    routines.Remove(r);
                } else if (r.frame < frameCount && Ready(r)) {
                    routines.Remove(r);
                    Step(r);
                }
            }
            guiButtons = new List<string>();
            // OnGUI runs once per frame here. Unity calls it at least twice per frame, for layout
            // and repaint.
            foreach (MonoBehaviour b in ActiveBehaviours()) {
                if (b.started) Send(b, "OnGUI");
            }
            if (guiClick != null) Debug.Log("gui: no button " + guiClick);
            guiClick = null;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator body) {
            Step(new Routine { owner = owner, body = body });
            return new Coroutine();
        }

        private static bool Ready(Routine r) {
            if (r.waitFor is WaitForSeconds) return Time.time >= r.waitUntil;
            if (r.waitFor is AsyncOperation op) return op.isDone;
            // Anything else, a yielded Coroutine too, resumes next frame. Unity waits for a
            // yielded coroutine to finish.
            return true;
        }

        private static void Step(Routine r) {
            bool more = false;
            Run(() => more = r.body.MoveNext());
            if (!more) return;
            r.waitFor = r.body.Current;
            r.frame = frameCount;
            if (r.waitFor is WaitForSeconds w) r.waitUntil = (float)clock.Elapsed.TotalSeconds + w.seconds;
            routines.Add(r);
        }

        private static List<MonoBehaviour> ActiveBehaviours() {
            List<MonoBehaviour> list = new List<MonoBehaviour>();
            foreach (SceneData s in loaded.ToArray()) {
                foreach (GameObject root in s.roots.ToArray()) Collect(root, list);
            }
            return list;
        }

        private static void Collect(GameObject go, List<MonoBehaviour> list) {
            if (!go.activeSelf) return;
            foreach (Component c in go.components) {
                if (c is MonoBehaviour b) list.Add(b);
            }
            foreach (Transform child in go.transform.children) Collect(child.gameObject, list);
        }

        private static void Send(MonoBehaviour b, string message) {
            (Type, string) key = (b.GetType(), message);
            if (!messages.TryGetValue(key, out MethodInfo m)) {
                m = key.Item1.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            if (m != null && !b.gameObject.destroyed) Run(() => m.Invoke(b, null));
        }

        // Runs script code as the engine does: an exception in it is logged and the frame goes on.
        public static void Run(Action action) {
            try {
                action();
            } catch (Exception e) {
                Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Debug.Log(inner.GetType().Name + ": " + inner.Message + "\n" + inner.StackTrace);
            }
        }

        // The screen as text: a Text's or an InputField's new value is printed with the object's path.
        internal static void Shown(Component c, string text) {
            if (c.gameObject != null) Debug.Log(PathOf(c.gameObject) + ": " + Escape(text));
        }

        public static string Escape(string text) {
            return text == null ? "" : text.Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");
        }

        public static string PathOf(GameObject go) { return go.Path; }

        // An object by its path in a loaded scene, as Canvas_C/InputFieldTargetIP; inactive objects too.
        public static GameObject FindPath(string path) {
            string[] parts = path.Split(new[] { '/' }, 2);
            foreach (SceneData s in loaded) {
                foreach (GameObject root in s.roots) {
                    if (root.name != parts[0]) continue;
                    if (parts.Length == 1) return root;
                    Transform t = root.transform.Find(parts[1]);
                    if (t != null) return t.gameObject;
                }
            }
            return null;
        }

        // The Texts and InputFields of the loaded scenes that are on the screen.
        public static IEnumerable<Component> ShownTexts() {
            foreach (MonoBehaviour b in ActiveBehaviours()) {
                if (b is UI.Text || b is UI.InputField) yield return b;
            }
        }

        internal static Scene Load(string name, LoadSceneMode mode) {
            if (mode == LoadSceneMode.Single) {
                foreach (SceneData s in loaded.ToArray()) Unload(s);
            }
            SceneData scene = new SceneData { name = name };
            loaded.Add(scene);
            if (active == null) active = scene;
            building = scene;
            try {
                // An unknown scene name throws KeyNotFoundException here, where Unity only logs an
                // error.
                builders[name]();
            } finally {
                building = null;
            }
            return new Scene { data = scene };
        }

        internal static void Unload(SceneData scene) {
            foreach (GameObject root in scene.roots.ToArray()) root.DestroyTree();
            scene.loaded = false;
            loaded.Remove(scene);
            if (active == scene) active = loaded.Count > 0 ? loaded[0] : null;
        }
    }
}
