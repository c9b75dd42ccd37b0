// Stand-in for the Unity engine: the members NewtRoutes calls and what the host's part needs. No rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

#pragma warning disable 660, 661 // Equals stays by reference.

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

        public static Vector3 up => new(0f, 1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        /// <summary>
        /// Prints the raw floats, while Unity rounds each component to a fixed number of decimals,
        /// so printed positions differ from the engine's.
        /// </summary>
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct Quaternion
    {
        public static Quaternion identity => new();
    }

    public struct Color
    {
        public float r, g, b, a;
        public static Color cyan => new() { g = 1f, b = 1f, a = 1f };
        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }

    public class Object
    {
        [NonSerialized] internal bool destroyed;
        [NonSerialized] private string objectName;

        public virtual string name { get => objectName; set => objectName = value; }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b) => ReferenceEquals(Alive(a), Alive(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        private static Object Alive(Object target) => target is null || target.destroyed ? null : target;

        /// <summary>
        /// Destruction is immediate here, with OnDestroy called before Destroy returns; Unity
        /// defers it to the end of the current frame.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target == null)
                return;
            if (target is GameObject gameObject)
            {
                foreach (var child in gameObject.transform.children.ToArray())
                    Destroy(child.gameObject);
                gameObject.scene.roots?.Remove(gameObject);
                foreach (var component in gameObject.components.ToArray())
                    Destroy(component);
            }
            else if (target is Component component)
            {
                component.gameObject.components.Remove(component);
                Coroutine.running.RemoveAll(routine => routine.owner == component);
                component.Send("OnDestroy");
            }
            target.destroyed = true;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copies = new Dictionary<Object, Object>();
            var copy = Clone(original, null, copies);
            // Field values are copied once every part exists, so references to parts of the original
            // point at the copy's own parts.
            foreach (var pair in copies)
            {
                foreach (var field in pair.Key.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // Private fields are copied too unless marked NonSerialized, whereas Unity
                    // copies private fields only when they carry SerializeField.
                    if (!field.IsNotSerialized)
                        field.SetValue(pair.Value, Remap(field.GetValue(pair.Key), copies));
                }
            }
            copy.name = original.name + "(Clone)";
            copy.transform.position = position;
            // Unity puts a copy made without a parent into the active scene; this stub uses the
            // last loaded one.
            copy.scene = SceneManager.loaded.LastOrDefault();
            copy.scene.roots?.Add(copy);
            return copy;
        }

        private static GameObject Clone(GameObject original, Transform parent, Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(original.name);
            copy.transform.parent = parent;
            copies[original] = copy;
            copies[original.transform] = copy.transform;
            foreach (var component in original.components.Skip(1))
                copies[component] = copy.AddComponent(component.GetType());
            foreach (var child in original.transform.children)
                Clone(child.gameObject, copy.transform, copies);
            return copy;
        }

        private static object Remap(object value, Dictionary<Object, Object> copies)
        {
            if (value is Object part)
                return copies.TryGetValue(part, out var copy) ? copy : part;
            if (!(value is Object[] parts))
                return value;
            var array = (Object[])parts.Clone();
            for (var index = 0; index < array.Length; index++)
                array[index] = (Object)Remap(array[index], copies);
            return array;
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new();
        [NonSerialized] internal Scene scene;

        public GameObject(string name)
        {
            this.name = name;
            AddComponent(typeof(Transform));
        }

        public bool activeSelf { get; private set; } = true;
        public Transform transform => (Transform)components[0];
        /// <summary>
        /// Only the flag changes here, while Unity also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.owner = this;
            components.Add(component);
            // Awake is sent even on an inactive object, while Unity holds it back until the object
            // first becomes active.
            component.Send("Awake");
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            activeSelf || includeInactive
                ? components.OfType<T>().Concat(transform.children.SelectMany(
                    child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray()
                : new T[0];
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();

        // Awake and OnDestroy are private methods, found by name.
        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public sealed class Transform : Component
    {
        [NonSerialized] internal readonly List<Transform> children = new();
        [NonSerialized] private Transform parentTransform;
        // No parent-relative maths.
        public Vector3 position;
        public Vector3 localScale = new(1f, 1f, 1f);

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here; in Unity, setting enabled calls OnEnable or OnDisable.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = this, routine = routine };
            Coroutine.running.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => Coroutine.running.Remove(routine);

        // Host: steps one frame.
        public static void StepFrame()
        {
            foreach (var coroutine in Coroutine.running.ToArray())
            {
                if (Coroutine.running.Contains(coroutine) && Environment.TickCount >= coroutine.resumeAt)
                    coroutine.Advance();
            }
        }
    }

    public sealed class Coroutine
    {
        internal static readonly List<Coroutine> running = new();
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal int resumeAt;

        internal void Advance()
        {
            if (!routine.MoveNext())
                running.Remove(this);
            // null resumes on the next frame; a real-time wait on the first frame after it.
            resumeAt = Environment.TickCount + (routine.Current is WaitForSecondsRealtime wait ? (int)(wait.seconds * 1000) : 0);
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) => seconds = time;
    }

    public class Sprite : Object
    {
    }

    public class SpriteRenderer : Component
    {
        public Sprite sprite;
        public Color color;
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Additive = 1 }

    public struct Scene
    {
        internal List<GameObject> roots;
        public int handle { get; internal set; }
        public bool IsValid() => roots != null;
        public bool isLoaded => SceneManager.loaded.Contains(this);
        public GameObject[] GetRootGameObjects() => roots.ToArray();
    }

    public static class SceneManager
    {
        internal static readonly List<Scene> loaded = new();
        private static int lastHandle;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static int sceneCount => loaded.Count;
        public static Scene GetSceneAt(int index) => loaded[index];

        // Host: a new handle each load.
        public static Scene LoadScene(params GameObject[] roots)
        {
            var scene = new Scene { roots = new(roots), handle = ++lastHandle };
            foreach (var root in roots)
                root.scene = scene;
            loaded.Add(scene);
            sceneLoaded?.Invoke(scene, LoadSceneMode.Additive);
            return scene;
        }

        // Host: objects go first, then the listeners are told.
        public static void UnloadScene(Scene scene)
        {
            loaded.Remove(scene);
            foreach (var root in scene.roots.ToArray())
                Object.Destroy(root);
            sceneUnloaded?.Invoke(scene);
        }
    }
}
