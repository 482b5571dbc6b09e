// Stands in for the engine (UnityEngine): objects, components, the plain value types and the small services
// that the scripts call, each in its plainest form. Engine.cs runs the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        private string objectName;
        public virtual string name { get { return objectName; } set { objectName = value; } }

        public static void Destroy(Object obj) {
            if (obj is GameObject go) {
                go.DestroyTree();
            } else if (obj is Component c && c.gameObject != null) {
                c.gameObject.components.Remove(c);
            }
        }
    }

    public class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        internal SceneData scene;
        internal bool destroyed;
        private bool active = true;
        public Transform transform { get; private set; }

        public GameObject(string name) {
            this.name = name;
            transform = AddComponent<RectTransform>();
            scene = Engine.NewObjectScene;
            scene?.roots.Add(this);
        }

        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy {
            get { return active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value) { active = value; }

        public T AddComponent<T>() where T : Component, new() {
            T c = new T();
            c.owner = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() {
            foreach (Component c in components) {
                if (c is T t) return t;
            }
            return default(T);
        }

        public T[] GetComponents<T>() {
            return components.FindAll(c => c is T).ConvertAll(c => (T)(object)c).ToArray();
        }

        // Inactive children are searched too, as the scripts need for the hidden command buttons.
        public T GetComponentInChildren<T>() {
            T t = GetComponent<T>();
            if (t != null) return t;
            foreach (Transform child in transform.children) {
                t = child.gameObject.GetComponentInChildren<T>();
                if (t != null) return t;
            }
            return default(T);
        }

        public static GameObject Find(string name) {
            foreach (SceneData s in Engine.loaded) {
                foreach (GameObject root in s.roots.ToArray()) {
                    GameObject found = root.FindActive(name);
                    if (found != null) return found;
                }
            }
            return null;
        }

        private GameObject FindActive(string wanted) {
            if (!activeSelf) return null;
            if (name == wanted) return this;
            foreach (Transform child in transform.children) {
                GameObject found = child.gameObject.FindActive(wanted);
                if (found != null) return found;
            }
            return null;
        }

        internal void DestroyTree() {
            destroyed = true;
            transform.Detach();
            foreach (Transform child in transform.children.ToArray()) {
                child.gameObject.DestroyTree();
            }
        }

        internal string Path {
            get { return transform.parent == null ? name : transform.parent.gameObject.Path + "/" + name; }
        }
    }

    public class Component : Object {
        internal GameObject owner;
        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner.transform; } }
        public override string name { get { return owner.name; } set { owner.name = value; } }
        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public T GetComponentInChildren<T>() { return owner.GetComponentInChildren<T>(); }
    }

    public class MonoBehaviour : Component {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) {
            return Engine.StartCoroutine(this, routine);
        }

        public Coroutine StartCoroutine(string methodName) {
            MethodInfo m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return StartCoroutine((IEnumerator)m.Invoke(this, null));
        }
    }

    public class Transform : Component {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 position { get; set; }
        public Transform parent { get; private set; }
        public Transform root { get { return parent == null ? this : parent.root; } }

        // A child by name, inactive too; a path such as "a/b" goes down several levels.
        public Transform Find(string path) {
            Transform t = this;
            foreach (string part in path.Split('/')) {
                t = t.children.Find(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true) {
            Detach();
            parent = newParent;
            if (newParent == null) {
                gameObject.scene?.roots.Add(gameObject);
            } else {
                newParent.children.Add(this);
                gameObject.scene = newParent.gameObject.scene;
            }
        }

        internal void Detach() {
            if (parent != null) {
                parent.children.Remove(this);
            } else {
                gameObject.scene?.roots.Remove(gameObject);
            }
        }
    }

    public class RectTransform : Transform {
        public enum Axis { Horizontal, Vertical }
        public Vector2 sizeDelta = new Vector2(100, 100);
        public Rect rect { get { return new Rect(0, 0, sizeDelta.x, sizeDelta.y); } }

        public void SetSizeWithCurrentAnchors(Axis axis, float size) {
            if (axis == Axis.Horizontal) sizeDelta.x = size; else sizeDelta.y = size;
        }
    }

    public struct Vector2 {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0, 0); } }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
    }

    public struct Vector3 {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
    }

    public struct Rect {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color cyan { get { return new Color(0, 1, 1, 1); } }
    }

    public struct Color32 {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
    }

    public static class Debug {
        public static void Log(object message) { Console.WriteLine(message); }
    }

    public static class Application {
        private static string dataPath;

        // The setting UNITY_DATA_PATH, else data/ in the working directory; created when first asked for.
        public static string persistentDataPath {
            get {
                if (dataPath == null) {
                    string path = Environment.GetEnvironmentVariable("UNITY_DATA_PATH");
                    dataPath = Directory.CreateDirectory(string.IsNullOrEmpty(path) ? "data" : path).FullName;
                }
                return dataPath;
            }
        }

        public static void Quit() { Engine.quitRequested = true; }
    }

    public static class Time {
        public static float time;
        public static float fixedDeltaTime = 0.02f;
    }

    public static class Screen {
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Input {
        public static Vector3 mousePosition;
    }

    public class GUIStyleState {
        public Color textColor;
    }

    public class GUIStyle {
        public GUIStyleState normal = new GUIStyleState();
        public int fontSize;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { normal.textColor = other.normal.textColor; fontSize = other.fontSize; }
    }

    public class GUISkin {
        public GUIStyle button = new GUIStyle();
        public GUIStyle label = new GUIStyle();
    }

    // What OnGUI draws is kept as text: the buttons of the frame, and the one the start clicks.
    public static class GUI {
        public static GUISkin skin = new GUISkin();

        public static bool Button(Rect position, string text, GUIStyle style) {
            Engine.guiButtons.Add(text);
            if (Engine.guiClick != text) return false;
            Engine.guiClick = null;
            return true;
        }

        public static void Label(Rect position, string text, GUIStyle style) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute { }

    public class Coroutine { }

    public class WaitForSeconds {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class AsyncOperation {
        public virtual bool isDone { get { return true; } }
    }
}
