/*
 * Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement): only the members the
 * scripts call, plus the lifecycle they rely on. It draws nothing and lays nothing out; every
 * object's transform is a RectTransform whose rect is (0, 0, sizeDelta). PlayerLoop is the host's
 * side: the player registers its scenes there and runs Frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public class SerializeField : Attribute { }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public static Color white => new Color(1f, 1f, 1f);
        /// <summary>
        /// Unity's Color.ToString prints RGBA with all four channels; this stub prints only r, g
        /// and b, with up to two decimals.
        /// </summary>
        public override string ToString() => $"({r:0.##}, {g:0.##}, {b:0.##})";
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
    }

    public static class PlayerPrefs
    {
        const string file = "PlayerPrefs.json";
        static Dictionary<string, string> prefs;

        /// <summary>
        /// Unity keeps PlayerPrefs in a per-platform store; this stub reads PlayerPrefs.json from
        /// the working directory on first use and rewrites the whole file on every set.
        /// </summary>
        static Dictionary<string, string> Prefs => prefs ??= File.Exists(file)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();

        public static string GetString(string key, string defaultValue) => Prefs.TryGetValue(key, out string v) ? v : defaultValue;
        public static int GetInt(string key, int defaultValue) => int.Parse(GetString(key, defaultValue.ToString()));
        public static void SetInt(string key, int value) => SetString(key, value.ToString());

        public static void SetString(string key, string value)
        {
            Prefs[key] = value;
            File.WriteAllText(file, JsonSerializer.Serialize(prefs));
        }
    }

    public class Object
    {
        public string name;

        /// <summary>
        /// Unity's Destroy accepts components as well; here anything but a GameObject throws
        /// InvalidCastException.
        /// </summary>
        public static void Destroy(Object obj) => PlayerLoop.destroyed.Add((GameObject)obj);
        public static void DontDestroyOnLoad(Object target) => ((GameObject)target).keep = true;

        /// <summary>Copies the whole tree with its components; references into the original tree,
        /// button listeners included, point into the copy.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var map = new Dictionary<object, object>();
            GameObject copy = original.CloneTree(map);
            foreach (Object o in map.Values)
                for (Type t = o.GetType(); t != typeof(object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(o, Remap(f.GetValue(o), map));
            copy.transform.SetParent(parent);
            return copy;
        }

        static object Remap(object value, Dictionary<object, object> map)
        {
            if (value != null && map.TryGetValue(value, out object mapped))
                return mapped;
            if (value is List<Transform> list)
                return list.Select(c => (Transform)map[c]).ToList();
            if (value is Events.UnityEvent ev)
                return new Events.UnityEvent(ev.listeners.Select(a => a.Target != null && map.TryGetValue(a.Target, out object target)
                    ? (Action)Delegate.CreateDelegate(typeof(Action), target, a.Method) : a));
            return value;
        }

        internal Object Copy() => (Object)MemberwiseClone();
    }

    public class GameObject : Object
    {
        public List<Component> components = new List<Component>();
        public bool keep;
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<RectTransform>();
            PlayerLoop.roots.Add(this);
        }

        public RectTransform transform => (RectTransform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null ? PlayerLoop.roots.Contains(this) : transform.parent.gameObject.activeInHierarchy);
        internal bool inScene => transform.parent == null ? PlayerLoop.roots.Contains(this) : transform.parent.gameObject.inScene;
        /// <summary>
        /// Unity runs OnEnable and OnDisable when activation changes; this stub only sets the flag.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            // Unity calls Awake during AddComponent on an active object; here Awake waits for the
            // next Frame.
            T c = new T { gameObject = this };
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        internal GameObject CloneTree(Dictionary<object, object> map)
        {
            var copy = (GameObject)Copy();
            map[this] = copy;
            copy.components = components.Select(c => (Component)(map[c] = c.Copy())).ToList();
            foreach (MonoBehaviour b in copy.components.OfType<MonoBehaviour>())
                b.awoken = b.started = false;
            foreach (Transform child in transform.children)
                child.gameObject.CloneTree(map);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public RectTransform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Transform parent;
        public List<Transform> children = new List<Transform>();
        public Vector3 localPosition;

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetSiblingIndex(int index)
        {
            List<Transform> list = parent.children;
            list.Remove(this);
            // Unity also reorders root objects; here a root has no parent and throws
            // NullReferenceException.
            list.Insert(Math.Min(index, list.Count), this);
        }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            PlayerLoop.roots.Remove(gameObject);
            parent = newParent;
            if (parent == null)
                PlayerLoop.roots.Add(gameObject);
            else
                parent.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        public static void print(object message) => Console.Error.WriteLine(message);

        /// <summary>
        /// Unity counts Invoke delays in scaled game time; this stub uses the wall clock and runs
        /// the call in the first Frame after it is due.
        /// </summary>
        public void Invoke(string methodName, float time) =>
            PlayerLoop.invokes.Add((this, methodName, DateTime.Now.AddSeconds(time)));

        public bool IsInvoking(string methodName) => PlayerLoop.invokes.Any(i => i.target == this && i.method == methodName);
    }

    public class CanvasGroup : Component
    {
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public class Animator : Component
    {
        public readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        public void SetBool(string name, bool value) => parameters[name] = value;
        public void SetTrigger(string name) => parameters[name] = "trigger";
    }

    /// <summary>The host's side of the engine: objects in the scene, frames, scene loading.</summary>
    public static class PlayerLoop
    {
        public static readonly List<GameObject> roots = new List<GameObject>();
        public static readonly List<Action> scenes = new List<Action>();
        internal static readonly List<GameObject> destroyed = new List<GameObject>();
        internal static readonly List<(MonoBehaviour target, string method, DateTime due)> invokes = new List<(MonoBehaviour, string, DateTime)>();
        internal static int sceneToLoad = -1;

        /// <summary>Every active object of the scene, parents before children.</summary>
        public static IEnumerable<GameObject> Active() => roots.ToList().SelectMany(Walk);

        static IEnumerable<GameObject> Walk(GameObject go) =>
            go.activeSelf ? new[] { go }.Concat(go.transform.children.ToList().SelectMany(c => Walk(c.gameObject))) : Enumerable.Empty<GameObject>();

        /// <summary>Calls a script callback; an exception is printed and the frame goes on.</summary>
        public static void Call(object target, string method, params object[] args)
        {
            MethodInfo m = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try { m?.Invoke(target, args); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); }
        }

        public static void Frame()
        {
            List<MonoBehaviour> list = Active().SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
            foreach (MonoBehaviour b in list.Where(b => !b.awoken && b.gameObject.activeInHierarchy))
            {
                b.awoken = true;
                Call(b, "Awake");
            }
            // Unity calls Start only on enabled scripts; here a disabled script still gets Start,
            // and only Update checks enabled.
            foreach (MonoBehaviour b in list.Where(b => !b.started && b.gameObject.activeInHierarchy))
            {
                b.started = true;
                Call(b, "Start");
            }
            foreach (MonoBehaviour b in list.Where(b => b.started && b.enabled && b.gameObject.activeInHierarchy))
                Call(b, "Update");
            foreach (var due in invokes.Where(i => i.due <= DateTime.Now).ToList())
            {
                invokes.Remove(due);
                if (due.target.gameObject.inScene)
                    Call(due.target, due.method);
            }
            foreach (GameObject go in destroyed)
                go.transform.SetParent(null);
            roots.RemoveAll(destroyed.Contains);
            destroyed.Clear();
            if (sceneToLoad >= 0)
            {
                roots.RemoveAll(g => !g.keep);
                int scene = sceneToLoad;
                sceneToLoad = -1;
                scenes[scene]();
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static void LoadScene(int sceneBuildIndex) => PlayerLoop.sceneToLoad = sceneBuildIndex;
    }
}
