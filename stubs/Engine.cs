// Stand-in for the Unity engine's scene, object model and frame loop, written from how the two
// plugin files call them; not the engine. Scene is the stand-in's own: the host's part (the
// example, the tests) starts a fresh scene with it and runs frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Scene
    {
        // Every frame lasts this long; WaitForSeconds counts frames against it.
        public const float frameTime = 0.02f;
        internal static readonly List<GameObject> roots = new List<GameObject>();

        public static void Clear()
        {
            roots.Clear();
            Camera.main = null;
        }

        internal static IEnumerable<Component> Components() => roots.SelectMany(root => root.GetComponentsInChildren<Component>(true));

        // Update, then LateUpdate on the enabled behaviours, then one step of every coroutine.
        public static void RunFrames(int count)
        {
            for (int frame = 0; frame < count; frame++)
            {
                var behaviours = Components().OfType<MonoBehaviour>().ToList();
                foreach (var behaviour in behaviours.Where(b => b.enabled && b.gameObject != null)) behaviour.Send("Update");
                foreach (var behaviour in behaviours.Where(b => b.enabled && b.gameObject != null)) behaviour.Send("LateUpdate");
                foreach (var behaviour in behaviours) behaviour.StepCoroutines();
            }
        }
    }

    public class Object
    {
        public virtual string name { get; set; }

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // A destroyed component counts as false, as in the engine.
        public static implicit operator bool(Object o) => o != null && !(o is Component c && c.gameObject == null);

        public static Object[] FindObjectsOfType(Type type) => Scene.Components().Where(type.IsInstanceOfType).ToArray<Object>();

        public static T[] FindObjectsOfType<T>() where T : Object => Scene.Components().OfType<T>().ToArray();

        // The engine destroys at the end of the frame; the stand-in does so at once.
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            Resources.loaded.Remove(obj);
            if (!(obj is Component component) || component.gameObject == null) return;
            if (component is Behaviour behaviour) behaviour.enabled = false;
            if (component is MonoBehaviour script) script.coroutines.Clear();
            component.gameObject.components.Remove(component);
            component.gameObject = null;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        readonly List<GameObject> children = new List<GameObject>();

        public GameObject(string name, GameObject parent = null)
        {
            this.name = name;
            (parent == null ? Scene.roots : parent.children).Add(this);
        }

        // setup runs before the component is enabled, as the host sets a plugin up before OnEnable.
        public T AddComponent<T>(Action<T> setup = null) where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            setup?.Invoke(component);
            if (component is Behaviour behaviour && behaviour.enabled) component.Send("OnEnable");
            return component;
        }

        // The stand-in's scene has no inactive objects, so includeInactive changes nothing.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return components.OfType<T>().Concat(children.SelectMany(child => child.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponentInChildren<T>() => gameObject.GetComponentsInChildren<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        public void BroadcastMessage(string methodName, object parameter)
        {
            foreach (var component in gameObject.GetComponentsInChildren<Component>()) component.Send(methodName, parameter);
        }

        // Calls the named method, private or public, when the component has one, as the engine's messages do.
        internal void Send(string methodName, object parameter = null)
        {
            var method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null) return;
            var arguments = method.GetParameters().Length == 0 ? null : new[] { parameter };
            method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, arguments, null);
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                Send(value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        // The routine runs at once up to its first yield, then one step a frame.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            coroutines.Add(coroutine);
            if (!coroutine.Step()) coroutines.Remove(coroutine);
            return coroutine;
        }

        internal void StepCoroutines()
        {
            foreach (var coroutine in coroutines.ToArray())
                if (!coroutine.Step()) coroutines.Remove(coroutine);
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public void Reset()
        {
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        // A yielded IEnumerator runs nested on top of the one that yielded it.
        readonly Stack<IEnumerator> routines = new Stack<IEnumerator>();
        Coroutine waitingFor;
        int framesToWait;

        internal Coroutine(IEnumerator routine)
        {
            routines.Push(routine);
        }

        // Runs to the next yield; false once the routine has ended.
        internal bool Step()
        {
            if (framesToWait > 0)
            {
                framesToWait--;
                return true;
            }
            if (waitingFor != null && waitingFor.routines.Count > 0) return true;
            waitingFor = null;
            while (routines.Count > 0)
            {
                var routine = routines.Peek();
                if (!routine.MoveNext())
                {
                    routines.Pop();
                    continue;
                }
                switch (routine.Current)
                {
                    case IEnumerator nested:
                        routines.Push(nested);
                        continue;
                    case Coroutine other:
                        waitingFor = other;
                        break;
                    case WaitForSeconds wait:
                        framesToWait = (int)Math.Round(wait.seconds / Scene.frameTime) - 1;
                        break;
                }
                return true;
            }
            return false;
        }
    }
}
