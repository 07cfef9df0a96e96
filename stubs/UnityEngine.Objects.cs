// Stand-in for Unity's scene objects (GameObject, Component, Transform, MonoBehaviour, coroutines,
// Time, Debug, attributes) and for the engine's own loop (Simulation). Rotation is about the
// vertical axis only; a Transform's parent keeps the child's local pose as it is set.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class GameObject
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool mActiveSelf = true;

        public string name;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            scene.Add(this);
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get { return mActiveSelf; } }

        /// <summary>Adds the component, then sends it Awake and OnEnable, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            // Awake goes out here even on an inactive object, and Start is never sent. Unity
            // delays Awake until the object is active and calls Start before a behaviour's first
            // update.
            Send(component, "Awake");
            if (mActiveSelf)
            {
                Send(component, "OnEnable");
            }
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component component in components)
            {
                if (component is T found) return found;
            }
            return null;
        }

        public void SetActive(bool value)
        {
            if (value == mActiveSelf) return;
            mActiveSelf = value;
            // Sent to every component here, disabled behaviours too, whereas Unity sends these
            // only to enabled ones.
            foreach (Component component in components.ToArray())
            {
                Send(component, value ? "OnEnable" : "OnDisable");
            }
        }

        /// <summary>
        /// A name that no component handles is ignored here, whereas Unity's SendMessage logs an
        /// error for that by default.
        /// </summary>
        public void SendMessage(string methodName, object value)
        {
            foreach (Component component in components.ToArray())
            {
                Send(component, methodName, value);
            }
        }

        /// <summary>Calls a message method (public or private, declared anywhere up the hierarchy) if the component has one.</summary>
        internal static void Send(Component component, string methodName, params object[] args)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, flags);
                if (method != null)
                {
                    object[] parameters = method.GetParameters().Length == 0 ? null : args;
                    method.Invoke(component, BindingFlags.DoNotWrapExceptions, null, parameters, null);
                    return;
                }
            }
        }
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
    }

    public class Transform : Component
    {
        public Vector3 localPosition;
        public Vector3 localEulerAngles;
        public Transform parent;

        public Transform root { get { return parent == null ? this : parent.root; } }
        private float yaw { get { return localEulerAngles.y + (parent == null ? 0f : parent.yaw); } }

        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.position + Turn(localPosition, parent.yaw); }
            set { localPosition = parent == null ? value : Turn(value - parent.position, -parent.yaw); }
        }

        public Vector3 eulerAngles
        {
            // Yaw is a plain sum here and may fall outside 0 to 360, whereas Unity's eulerAngles
            // stays within that range.
            get { return new Vector3(localEulerAngles.x, yaw, localEulerAngles.z); }
            set { localEulerAngles = new Vector3(value.x, value.y - (parent == null ? 0f : parent.yaw), value.z); }
        }

        public Vector3 forward { get { return Turn(new Vector3(0, 0, 1), yaw); } }
        public Vector3 right { get { return Turn(new Vector3(1, 0, 0), yaw); } }

        /// <summary>Turns v about the vertical axis by degrees, clockwise seen from above.</summary>
        private static Vector3 Turn(Vector3 v, float degrees)
        {
            float sin = Mathf.Sin(degrees * Mathf.Deg2Rad);
            float cos = Mathf.Cos(degrees * Mathf.Deg2Rad);
            return new Vector3(v.x * cos + v.z * sin, v.y, -v.x * sin + v.z * cos);
        }
    }

    public class MonoBehaviour : Component
    {
        public bool enabled = true;

        /// <summary>Starts the named IEnumerator method; it runs to its first yield before this returns.</summary>
        public void StartCoroutine(string methodName)
        {
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            Simulation.StartCoroutine(this, methodName, (IEnumerator)method.Invoke(this, null));
        }

        public void StopCoroutine(string methodName)
        {
            Simulation.StopCoroutine(this, methodName);
        }
    }

    /// <summary>
    /// The engine's loop: each Step advances time by Time.fixedDeltaTime, sends FixedUpdate to the
    /// enabled behaviours of active objects, then resumes each coroutine whose wait is over.
    /// </summary>
    public static class Simulation
    {
        private class Coroutine
        {
            public MonoBehaviour owner;
            public string name;
            public IEnumerator body;
            public double resumeAt;
        }

        private static readonly List<Coroutine> sCoroutines = new List<Coroutine>();
        private static double sTime;

        public static void Step()
        {
            sTime += Time.fixedDeltaTime;
            foreach (GameObject gameObject in GameObject.scene.ToArray())
            {
                // A child of an inactive parent still gets FixedUpdate here, unlike in Unity.
                if (!gameObject.activeSelf) continue;
                foreach (Component component in gameObject.components.ToArray())
                {
                    if (component is MonoBehaviour behaviour && behaviour.enabled)
                    {
                        GameObject.Send(component, "FixedUpdate");
                    }
                }
            }
            // Coroutines resume here even after their owner's object is deactivated, which in
            // Unity stops them.
            foreach (Coroutine coroutine in sCoroutines.ToArray())
            {
                if (sCoroutines.Contains(coroutine) && coroutine.resumeAt <= sTime + 1e-6)
                {
                    Resume(coroutine);
                }
            }
        }

        /// <summary>Unloads the scene: its objects are disabled and dropped, with their coroutines.</summary>
        public static void Reset()
        {
            foreach (GameObject gameObject in GameObject.scene.ToArray())
            {
                gameObject.SetActive(false);
            }
            GameObject.scene.Clear();
            sCoroutines.Clear();
        }

        internal static void StartCoroutine(MonoBehaviour owner, string name, IEnumerator body)
        {
            Coroutine coroutine = new Coroutine { owner = owner, name = name, body = body };
            sCoroutines.Add(coroutine);
            Resume(coroutine);
        }

        internal static void StopCoroutine(MonoBehaviour owner, string name)
        {
            sCoroutines.RemoveAll(c => c.owner == owner && c.name == name);
        }

        private static void Resume(Coroutine coroutine)
        {
            if (!coroutine.body.MoveNext())
            {
                sCoroutines.Remove(coroutine);
                return;
            }
            WaitForSeconds wait = coroutine.body.Current as WaitForSeconds;
            coroutine.resumeAt = sTime + (wait == null ? 0f : wait.seconds);
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static class Time
    {
        public static float fixedDeltaTime = 0.02f;
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        /// <summary>
        /// Does nothing here, whereas Unity adds the required component along with this one.
        /// </summary>
        public RequireComponent(Type requiredComponent) { }
    }

    public class HideInInspector : Attribute { }
}
