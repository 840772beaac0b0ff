// Stand-in for the Unity engine (namespace UnityEngine): a plain replacement with only the members
// that the game's scripts and the start call. Unity runs the frame loop; here the start calls
// Engine.Frame() once a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }
        internal bool destroyed;

        /// <summary>Clones a GameObject with its components and children and places the clone.</summary>
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            // Only GameObjects can be cloned here, and any other Object fails the cast. Unity's
            // Instantiate also accepts a component and clones the object it sits on.
            GameObject clone = ((GameObject)original).Clone(null);
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            return clone;
        }

        public static void Destroy(Object obj)
        {
            // Destruction is immediate here: the object leaves its parent and the scene list at
            // once. Unity destroys only after the current Update loop. Passing a component fails
            // the cast here, whereas Unity would remove just that component.
            GameObject gameObject = (GameObject)obj;
            gameObject.transform.SetParent(null);
            gameObject.Unload();
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Component
        {
            return GameObject.Scene.Where(o => includeInactive || o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToArray();
        }
    }

    public class GameObject : Object
    {
        /// <summary>Every object of the loaded scene, in the order they were made.</summary>
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Scene.Add(this);
        }

        public Transform transform { get; }
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only a flag changes here, and no OnEnable or OnDisable is called, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            Attach(component);
            // Awake runs at once here, even when the object or a parent is inactive. Unity holds
            // Awake back until the object is first active.
            Engine.Call(component, "Awake");
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        internal GameObject Clone(Transform parent)
        {
            GameObject copy = new GameObject(parent == null ? name + "(Clone)" : name) { active = active };
            copy.transform.CopyFrom(transform, parent);
            foreach (Component component in components.Skip(1).Select(c => c.Copy()))
            {
                copy.Attach(component);
                Engine.Call(component, "Awake");
            }
            foreach (Transform child in transform.children.ToList())
            {
                child.gameObject.Clone(copy.transform);
            }
            return copy;
        }

        internal void Unload()
        {
            destroyed = true;
            Scene.Remove(this);
            components.ForEach(c => c.destroyed = true);
            transform.children.ForEach(c => c.gameObject.Unload());
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        internal Component Copy() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        /// <summary>Runs the routine up to its first yield; the frame loop resumes it.</summary>
        public void StartCoroutine(IEnumerator routine) => Engine.Resume(this, routine);
    }

    /// <summary>Position is kept relative to the parent; rotation and scale don't carry to children.</summary>
    public class Transform : Component
    {
        private Vector3 localPosition;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        /// <summary>Keeps the world position, as Unity does by default.</summary>
        public void SetParent(Transform newParent)
        {
            Vector3 world = position;
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
            position = world;
        }

        public Transform FindChild(string childName) => children.FirstOrDefault(c => c.name == childName);

        internal void CopyFrom(Transform source, Transform newParent)
        {
            parent = newParent;
            parent?.children.Add(this);
            localPosition = source.localPosition;
            localScale = source.localScale;
            rotation = source.rotation;
        }
    }

    /// <summary>The frame loop that Unity runs; the start calls Frame.</summary>
    public static class Engine
    {
        private static readonly List<(MonoBehaviour owner, IEnumerator routine, double wake)> Coroutines = new List<(MonoBehaviour, IEnumerator, double)>();

        /// <summary>
        /// One frame: a pending scene load, Start for components not yet started, Update for enabled
        /// components on active objects, then the coroutines whose wait has passed in scaled time.
        /// </summary>
        public static void Frame()
        {
            SceneManagement.SceneManager.LoadPending();
            List<MonoBehaviour> running = Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.enabled).ToList();
            foreach (MonoBehaviour behaviour in running.Where(b => !b.started))
            {
                behaviour.started = true;
                Call(behaviour, "Start");
            }
            // Frame time is fixed here, not measured. At targetFrameRate 30 and timeScale 1, each
            // frame adds exactly 1/30 s, whereas Unity's deltaTime is the scaled real time that
            // the last frame took.
            Time.deltaTime = Time.timeScale / Application.targetFrameRate;
            Time.now += Time.deltaTime;
            running.Where(b => !b.destroyed).ToList().ForEach(b => Call(b, "Update"));
            foreach (var coroutine in Coroutines.Where(c => c.wake <= Time.now).ToList())
            {
                Coroutines.Remove(coroutine);
                if (!coroutine.owner.destroyed)
                {
                    Resume(coroutine.owner, coroutine.routine);
                }
            }
        }

        internal static void Resume(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine.MoveNext())
            {
                // Yielding null or anything but WaitForSeconds sets the wake time to now. A
                // routine started during this frame's Updates is therefore resumed again by the
                // coroutine loop of the same frame. Unity would resume it on the next frame.
                Coroutines.Add((owner, routine, Time.now + ((routine.Current as WaitForSeconds)?.seconds ?? 0)));
            }
        }

        /// <summary>Calls Awake, Start or Update as Unity finds them: by name, private or public.</summary>
        internal static void Call(Component component, string method)
        {
            try
            {
                component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                // An exception from Awake, Start or Update is rethrown with its own stack trace
                // and stops the rest of the frame. Unity logs it and goes on with the other
                // scripts.
                ExceptionDispatchInfo.Throw(e.InnerException);
            }
        }
    }

    public static class Time
    {
        internal static double now;
        public static float timeScale = 1;
        public static float fixedDeltaTime = 0.02f;
        public static float deltaTime { get; internal set; }
    }

    public static class Application
    {
        public static int targetFrameRate = -1;
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public readonly string header;

        public HeaderAttribute(string header) => this.header = header;
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 right => new Vector3(1, 0, 0);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity => new Quaternion { w = 1 };
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1, 1, 1);

        /// <summary>t is clamped to 0..1.</summary>
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp(t, 0, 1);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static int RoundToInt(float f) => (int)Math.Round(f);

        /// <summary>t is clamped to 0..1.</summary>
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp(t, 0, 1);
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        public static float Range(float min, float max) => min + (float)Source.NextDouble() * (max - min);
    }

    /// <summary>The steering axes, which the start sets from its commands.</summary>
    public static class Input
    {
        public static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        public static float GetAxis(string axisName) => axes.GetValueOrDefault(axisName);
    }

    /// <summary>Keeps its keys in a JSON file, so that they last from one run to the next.</summary>
    public static class PlayerPrefs
    {
        public static string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "shard-run", "playerprefs.json");

        public static int GetInt(string key, int defaultValue = 0) => int.TryParse(GetString(key, null), out int value) ? value : defaultValue;
        public static void SetInt(string key, int value) => SetString(key, value.ToString());
        public static string GetString(string key, string defaultValue = "") => Load().GetValueOrDefault(key, defaultValue);

        /// <summary>
        /// Every Set reads and rewrites the whole file at once. Unity keeps changes in memory until
        /// PlayerPrefs.Save or quit.
        /// </summary>
        public static void SetString(string key, string value)
        {
            Dictionary<string, string> keys = Load();
            keys[key] = value;
            Save(keys);
        }

        public static void DeleteAll() => Save(new Dictionary<string, string>());

        private static Dictionary<string, string> Load() => File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();

        private static void Save(Dictionary<string, string> keys)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(keys));
        }
    }

    public class Camera : Behaviour
    {
        public Color backgroundColor { get; set; }
    }

    public class ParticleSystem : Component
    {
        public float startSpeed { get; set; }
    }

    public class AudioClip : Object
    {
    }

    /// <summary>Stands in for the speaker: each sound prints one line.</summary>
    public class AudioSource : Behaviour
    {
        public void PlayOneShot(AudioClip clip, float volumeScale = 1) => Console.WriteLine($"sound: {clip.name}");
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public Color color { get => colors.GetValueOrDefault("_Color", Color.white); set => colors["_Color"] = value; }

        public void SetColor(string propertyName, Color value) => colors[propertyName] = value;
    }

    public class MeshRenderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material material { get; set; } = new Material();
    }

    public class AnimationClip : Object
    {
        public float length { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; }
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex;
    }

    /// <summary>
    /// A load happens at the start of the next frame: the loaded scene's objects are unloaded and
    /// sceneLoaded is raised, whose handler (the start's) builds the new scene's objects.
    /// </summary>
    public static class SceneManager
    {
        private static Scene activeScene;
        private static int? pending;

        public static event Action<Scene> sceneLoaded;

        public static Scene GetActiveScene() => activeScene;

        public static void LoadScene(int sceneBuildIndex) => pending = sceneBuildIndex;

        internal static void LoadPending()
        {
            if (pending == null)
            {
                return;
            }
            GameObject.Scene.ToList().ForEach(o => o.Unload());
            activeScene = new Scene { buildIndex = pending.Value };
            pending = null;
            sceneLoaded?.Invoke(activeScene);
        }
    }
}
