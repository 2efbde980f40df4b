// Stand-in for the Unity engine (not Unity): the scene objects and components that this
// project's scripts use. PlayerLoop runs them as Unity's player loop would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; } = "";

        [NonSerialized] internal bool destroyed;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            if (b is null) return a is null || a.destroyed;
            if (a is null) return b.destroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Copies a GameObject and its children with their components. References that point
        /// inside the copied hierarchy are pointed at the copies; listeners added at run time
        /// are not copied.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var copies = new Dictionary<Object, Object>();
            // Only a GameObject can be copied in this stub: a component passed as original fails
            // the cast, while Unity copies that component's object and returns the matching
            // component.
            GameObject copy = CopyHierarchy((GameObject)(Object)original, copies);
            foreach (var pair in copies)
                if (pair.Key is Component source) CopyFields(source, (Component)pair.Value, copies);
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent);
            return (T)(Object)copy;
        }

        static GameObject CopyHierarchy(GameObject original, Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(original.name);
            copy.activeSelf = original.activeSelf;
            if (original.transform is RectTransform) copy.AddComponent<RectTransform>();
            copies[original] = copy;
            copies[original.transform] = copy.transform;
            foreach (Component component in original.components)
            {
                if (component is Transform) continue;
                Component added = copy.AddComponent(component.GetType());
                copies[component] = added;
            }
            foreach (Transform child in original.transform)
                CopyHierarchy(child.gameObject, copies).transform.SetParent(copy.transform);
            return copy;
        }

        static void CopyFields(Component source, Component target, Dictionary<Object, Object> copies)
        {
            for (Type type = source.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsNotSerialized) continue;
                    object value = field.GetValue(source);
                    if (value is Object unityObject && copies.TryGetValue(unityObject, out Object inside))
                        value = inside;
                    else if (value is UnityEventBase)
                        value = Activator.CreateInstance(value.GetType());
                    field.SetValue(target, value);
                }
            }
        }

        /// <summary>
        /// Takes effect at the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Only a GameObject can be destroyed here, and a component fails the cast, while Unity
            // destroys just that component.
            PlayerLoop.destroyQueue.Add((GameObject)obj);
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            PlayerLoop.objects.Add(this);
        }

        public Transform transform { get; private set; }

        public bool activeSelf { get; internal set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Deactivating stops the coroutines of every script below this object.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (!value) PlayerLoop.StopInactiveCoroutines();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            if (component is Transform rect)
            {
                // A RectTransform takes the place of the plain Transform.
                if (transform.parent != null) rect.SetParent(transform.parent);
                foreach (Transform child in transform) child.SetParent(rect);
                transform.SetParent(null);
                components.Remove(transform);
                transform = rect;
            }
            Attach(component);
            return component;
        }

        void Attach(Component component)
        {
            component.gameObject = this;
            component.name = name;
            components.Add(component);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
    }

    public class Component : Object
    {
        [NonSerialized] GameObject owner;

        public GameObject gameObject { get => owner; internal set => owner = value; }

        public Transform transform => owner.transform;

        public T GetComponent<T>() => owner.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        [NonSerialized] internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.StartCoroutine(this, routine);
    }

    public class ScriptableObject : Object
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }

    /// <summary>
    /// Placeholder art: the stand-in draws nothing.
    /// </summary>
    public class Sprite : Object
    {
    }

    public enum Space
    {
        World,
        Self
    }

    /// <summary>
    /// A position and a rotation; the stand-in lays nothing out, so position is kept as given.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] Transform parentTransform;
        [NonSerialized] readonly List<Transform> children = new List<Transform>();

        public Vector3 position { get; set; }
        public Vector3 eulerAngles { get; set; }

        public Transform parent => parentTransform;

        public void SetParent(Transform newParent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            Vector3 angles = eulerAngles;
            // The angles simply add up, each reduced modulo 360, and relativeTo is ignored, unlike
            // Unity, which composes the rotation through a quaternion in the given space.
            eulerAngles = new Vector3((angles.x + xAngle) % 360f, (angles.y + yAngle) % 360f, (angles.z + zAngle) % 360f);
        }

        // A copy, so children may be destroyed or added while it is walked.
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// There is no layout to run in the stand-in.
        /// </summary>
        public void ForceUpdateRectTransforms()
        {
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
    }

    public class AsyncOperation : YieldInstruction
    {
        volatile bool done;

        public bool isDone { get => done; internal set => done = value; }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    /// <summary>
    /// Waits in real time, whatever the game time does.
    /// </summary>
    public sealed class WaitForSecondsRealtime : IEnumerator
    {
        readonly float seconds;
        float until = -1;

        public WaitForSecondsRealtime(float time) => seconds = time;

        public object Current => null;

        public bool MoveNext()
        {
            if (until < 0) until = Time.realtimeSinceStartup + seconds;
            return Time.realtimeSinceStartup < until;
        }

        public void Reset() => until = -1;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToList()) call();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in listeners.ToList()) call(arg0);
        }
    }
}
