// Stand-in for the Unity engine (namespace UnityEngine), not the engine itself: only the types and
// members that the mod, the example and the tests call. There is no scene, renderer or physics:
// a GameObject holds its components, AddComponent runs Awake, MonoBehaviour.RunFrame (stand-in
// only) runs one frame, IMGUI writes its text lines to standard output and Debug writes to
// standard error (the game's log).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextInstanceID;
        private readonly int m_instanceID = ++s_nextInstanceID;

        public virtual string name { get; set; }

        public int GetInstanceID()
        {
            return m_instanceID;
        }

        // There is one scene here, so every object already lives across scene loads.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>
        /// Only a null reference gives false in this stub, unlike Unity, where a destroyed object
        /// also converts to false.
        /// </summary>
        public static implicit operator bool(Object obj)
        {
            return !ReferenceEquals(obj, null);
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();

        public readonly Transform transform;

        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            m_components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.Add(behaviour);
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return default;
        }

        /// <summary>
        /// This stub walks up the parents without checking activeSelf, so it also finds components
        /// on inactive GameObjects, which Unity's default overload skips.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        /// <summary>
        /// Only the flag changes in this stub; Unity also calls OnEnable or OnDisable on the
        /// object's behaviours.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation;
        public Transform parent;
    }

    public class Collider : Component
    {
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();

        internal static void Add(MonoBehaviour behaviour)
        {
            s_behaviours.Add(behaviour);
            behaviour.SendMessage("Awake");
        }

        /// <summary>
        /// Stand-in only: one frame of the engine's loop. Sets Time.deltaTime, then runs Update and
        /// then OnGUI of every behaviour whose GameObject is active.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            foreach (string message in new[] { "Update", "OnGUI" })
            {
                foreach (MonoBehaviour behaviour in s_behaviours.ToArray())
                {
                    if (behaviour.gameObject.activeSelf)
                    {
                        behaviour.SendMessage(message);
                    }
                }
            }
        }

        // Calls the nearest method of that name without parameters, private ones included, as the
        // engine does for its messages.
        private void SendMessage(string message)
        {
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(this, null);
                    return;
                }
            }
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero
        {
            get { return new Vector3(0f, 0f, 0f); }
        }

        public static Vector3 down
        {
            get { return new Vector3(0f, -1f, 0f); }
        }

        public static Vector3 operator -(Vector3 a)
        {
            return new Vector3(-a.x, -a.y, -a.z);
        }

        // As in the engine, == is approximate (closer than 1e-5 counts as the same point) while
        // Equals is exact.
        public static bool operator ==(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return dx * dx + dy * dy + dz * dz < 1e-10f;
        }

        public static bool operator !=(Vector3 a, Vector3 b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Vector3 v && x == v.x && y == v.y && z == v.z;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(x, y, z);
        }
    }

    public struct Quaternion
    {
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public class Texture2D : Object
    {
        public readonly int width;
        public readonly int height;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot };
        }
    }

    public static class Time
    {
        public static float deltaTime;
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            System.Console.Error.WriteLine("[Info] " + message);
        }

        public static void LogWarning(object message)
        {
            System.Console.Error.WriteLine("[Warning] " + message);
        }

        public static void LogError(object message)
        {
            System.Console.Error.WriteLine("[Error] " + message);
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        /// <summary>
        /// This stub prints the title, runs the window function at once and hands the rect back
        /// unchanged, with no drawing or input handling as in Unity.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            System.Console.WriteLine("== " + text + " ==");
            func(id);
            return clientRect;
        }
    }

    public static class GUILayout
    {
        /// <summary>
        /// The position comes back as given in this stub, while Unity's returns it moved by the
        /// user's scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition)
        {
            return scrollPosition;
        }

        public static void EndScrollView()
        {
        }

        public static void Label(string text)
        {
            System.Console.WriteLine(text);
        }
    }
}
