// Stand-in for UnityEngine's object model: Object lifetime (== null once destroyed), GameObject with
// its components, the Transform hierarchy and its poses, Instantiate, and FindObjectsOfType over the
// live scene, never over prefab assets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    private bool destroyed;
    private string objectName = string.Empty;

    public virtual string name
    {
        get => objectName;
        set => objectName = value;
    }

    internal virtual bool IsAlive => !destroyed;

    // Like Unity, a destroyed object compares equal to null.
    public static bool operator ==(Object a, Object b)
    {
        bool aNull = a is null || !a.IsAlive;
        bool bNull = b is null || !b.IsAlive;
        return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    /// <summary>
    /// Reference identity only: a destroyed object is not Equals to null here, whereas Unity's
    /// Equals treats it as null, as == does.
    /// </summary>
    public override bool Equals(object other) => ReferenceEquals(this, other);

    public override int GetHashCode() => base.GetHashCode();

    /// <summary>
    /// Destruction is immediate here, where Unity waits until the end of the frame; a Transform
    /// takes its whole GameObject with it, while Unity refuses to destroy a Transform and logs an
    /// error.
    /// </summary>
    public static void Destroy(Object target)
    {
        if (target is null || !target.IsAlive) return;
        if (target is GameObject gameObject)
        {
            gameObject.DestroyTree();
        }
        else if (target is Transform transform)
        {
            transform.gameObject.DestroyTree();
        }
        else
        {
            target.destroyed = true;
            if (target is Component component) component.gameObject.components.Remove(component);
        }
    }

    internal void MarkDestroyed() => destroyed = true;

    // There is only one scene and it is never unloaded, so every object already survives.
    public static void DontDestroyOnLoad(Object target)
    {
    }

    public static T[] FindObjectsOfType<T>() where T : Object =>
        GameObject.Live().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

    public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

    /// <summary>
    /// Copies the whole hierarchy with its components; references between the copied objects are
    /// pointed at the copies, and every copied MonoBehaviour gets its Awake.
    /// </summary>
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
    {
        GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
        Dictionary<Object, Object> copies = new Dictionary<Object, Object>();
        GameObject copy = CloneTree(source, copies);
        copy.name = source.name + "(Clone)";
        copy.transform.SetParent(parent, false);
        copy.transform.SetPositionAndRotation(position, rotation);
        List<Component> components = copies.Values.OfType<Component>().Where(c => c is not Transform).ToList();
        foreach (Component component in components) Remap(component, copies);
        // Awake reaches every copy here, even under an inactive root; Unity calls Awake only on
        // active objects and follows it with OnEnable, which this stub never sends.
        foreach (MonoBehaviour behaviour in components.OfType<MonoBehaviour>()) EngineLoop.Call(behaviour, "Awake");
        return (T)copies[original];
    }

    static GameObject CloneTree(GameObject source, Dictionary<Object, Object> copies)
    {
        GameObject copy = new GameObject(source.name) { layer = source.layer };
        copy.SetActive(source.activeSelf);
        copies[source] = copy;
        copies[source.transform] = copy.transform;
        copy.transform.localPosition = source.transform.localPosition;
        copy.transform.localRotation = source.transform.localRotation;
        copy.transform.localScale = source.transform.localScale;
        foreach (Component component in source.components)
        {
            if (component is Transform) continue;
            // MemberwiseClone copies every field, serialized or not, and shares lists with the
            // original; Unity copies only serialized fields and gives the copy its own lists.
            Component clone = component.CloneComponent();
            clone.gameObject = copy;
            copy.components.Add(clone);
            copies[component] = clone;
        }
        foreach (Transform child in source.transform.children)
            CloneTree(child.gameObject, copies).transform.SetParent(copy.transform, false);
        return copy;
    }

    static void Remap(Component component, Dictionary<Object, Object> copies)
    {
        for (Type type = component.GetType(); type != typeof(Component); type = type.BaseType)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                object value = field.GetValue(component);
                // Only single fields and arrays are remapped; references inside a List stay on the
                // originals, which Unity points at the copies.
                if (value is Object reference && copies.TryGetValue(reference, out Object copy))
                {
                    field.SetValue(component, copy);
                }
                else if (value is Object[] array)
                {
                    Array remapped = (Array)array.Clone();
                    for (int i = 0; i < array.Length; i++)
                        if (array[i] is not null && copies.TryGetValue(array[i], out Object element)) remapped.SetValue(element, i);
                    field.SetValue(component, remapped);
                }
            }
        }
    }
}

public sealed class GameObject : Object
{
    private static readonly List<GameObject> All = new List<GameObject>();
    internal readonly List<Component> components = new List<Component>();

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        components.Add(transform);
        All.Add(this);
    }

    public Transform transform { get; }
    public int layer;
    public bool activeSelf { get; private set; } = true;

    /// <summary>
    /// Stand-in only: set on a prefab's root, which makes its whole hierarchy an asset outside the
    /// scene, as a prefab loaded from a bundle is.
    /// </summary>
    public bool isPrefabAsset;

    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    /// <summary>
    /// Only the flag changes here; Unity also sends OnEnable or OnDisable.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;

    internal bool InScene
    {
        get
        {
            Transform root = transform;
            while (root.parent != null) root = root.parent;
            return !root.gameObject.isPrefabAsset;
        }
    }

    // Scene objects that are not destroyed, in the order they were made.
    internal static IEnumerable<GameObject> Live() => All.Where(g => g.InScene).ToList();

    public T AddComponent<T>() where T : Component, new()
    {
        T component = new T { gameObject = this };
        components.Add(component);
        // Sent even on an inactive GameObject, whereas Unity holds Awake back until it is
        // activated.
        if (component is MonoBehaviour behaviour) EngineLoop.Call(behaviour, "Awake");
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    public T[] GetComponents<T>() => components.OfType<T>().ToArray();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        List<T> found = new List<T>();
        Collect(this, includeInactive, found);
        return found.ToArray();
    }

    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    static void Collect<T>(GameObject gameObject, bool includeInactive, List<T> found)
    {
        if (!includeInactive && !gameObject.activeInHierarchy) return;
        found.AddRange(gameObject.components.OfType<T>());
        foreach (Transform child in gameObject.transform.children) Collect(child.gameObject, includeInactive, found);
    }

    internal void DestroyTree()
    {
        foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyTree();
        transform.SetParent(null, false);
        MarkDestroyed();
        All.Remove(this);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public override string name
    {
        get => gameObject.name;
        set => gameObject.name = value;
    }

    internal override bool IsAlive => base.IsAlive && gameObject.IsAlive;

    internal Component CloneComponent() => (Component)MemberwiseClone();

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
}

public class Behaviour : Component
{
    public bool enabled = true;
    public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
}

public sealed class Coroutine
{
}

public sealed class WaitForSeconds
{
    internal readonly float Seconds;

    public WaitForSeconds(float seconds)
    {
        Seconds = seconds;
    }
}

public sealed class Transform : Component
{
    private Transform parentTransform;
    internal readonly List<Transform> children = new List<Transform>();
    public Vector3 localPosition = Vector3.zero;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;

    internal Transform()
    {
    }

    public Transform parent => parentTransform;

    // Every caller keeps the local pose, so the world pose is never carried over.
    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        parentTransform?.children.Remove(this);
        parentTransform = newParent;
        newParent?.children.Add(this);
    }

    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];
    /// <summary>
    /// A root gives 0 here; in Unity it gets its place among the scene's root objects.
    /// </summary>
    public int GetSiblingIndex() => parentTransform == null ? 0 : parentTransform.children.IndexOf(this);

    public Matrix4x4 localToWorldMatrix =>
        parentTransform == null ? Matrix4x4.TRS(localPosition, localRotation, localScale) : parentTransform.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);

    public Matrix4x4 worldToLocalMatrix =>
        parentTransform == null ? Matrix4x4.InverseTRS(localPosition, localRotation, localScale) : Matrix4x4.InverseTRS(localPosition, localRotation, localScale) * parentTransform.worldToLocalMatrix;

    public Vector3 position
    {
        get => parentTransform == null ? localPosition : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPosition);
        set => localPosition = parentTransform == null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value);
    }

    public Quaternion rotation
    {
        get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
        set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
    }

    public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
    public Vector3 eulerAngles => rotation.eulerAngles;
    public Vector3 localEulerAngles => localRotation.eulerAngles;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 forward => rotation * Vector3.forward;

    public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);

    public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
    {
        position = worldPosition;
        rotation = worldRotation;
    }
}

public static class Time
{
    public static float unscaledTime { get; internal set; }
    internal static int frameCount;
}

/// <summary>
/// Stand-in for Unity's player loop. The host runs one frame at a time: the clock moves on, then
/// every active MonoBehaviour gets Update, the coroutines run, then LateUpdate and OnGUI.
/// </summary>
public static class EngineLoop
{
    static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
    static readonly List<Routine> Routines = new List<Routine>();

    /// <summary>
    /// Start, OnEnable and FixedUpdate are never sent by this loop.
    /// </summary>
    public static void RunFrame(float deltaTime)
    {
        Time.unscaledTime += deltaTime;
        Time.frameCount++;
        UnityEngine.InputSystem.InputSystem.BeginFrame();
        List<MonoBehaviour> behaviours = GameObject.Live().SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
        Send(behaviours, "Update");
        foreach (Routine routine in Routines.ToList())
        {
            // A routine whose owner is disabled or inactive waits here and resumes later; in Unity
            // disabling the behaviour lets it run on, and deactivating the GameObject stops it for
            // good.
            if (routine.Owner == null || (routine.Owner.isActiveAndEnabled && routine.Due && !routine.Advance())) Routines.Remove(routine);
        }
        Send(behaviours, "LateUpdate");
        GUI.BeginPass();
        Send(behaviours, "OnGUI");
    }

    static void Send(List<MonoBehaviour> behaviours, string message)
    {
        foreach (MonoBehaviour behaviour in behaviours)
        {
            if (behaviour != null && behaviour.isActiveAndEnabled) Call(behaviour, message);
        }
    }

    // Calls a message method such as Update by name, public or not, as Unity does.
    internal static void Call(MonoBehaviour behaviour, string message)
    {
        Type type = behaviour.GetType();
        if (!Messages.TryGetValue((type, message), out MethodInfo method))
        {
            for (Type t = type; t != null && method == null; t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            Messages[(type, message)] = method;
        }
        try
        {
            method?.Invoke(behaviour, null);
        }
        catch (TargetInvocationException e)
        {
            // Like Unity, an exception is logged and the frame goes on.
            Console.WriteLine("[Error: Unity] " + e.InnerException);
        }
    }

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator body)
    {
        Routine routine = new Routine { Owner = owner, Body = body };
        if (routine.Advance()) Routines.Add(routine);
        return new Coroutine();
    }

    sealed class Routine
    {
        public MonoBehaviour Owner;
        public IEnumerator Body;
        float resumeAt;
        int resumeFrame;

        public bool Due => Time.unscaledTime >= resumeAt && Time.frameCount >= resumeFrame;

        // Runs to the next yield; false once the routine has finished.
        public bool Advance()
        {
            if (!Body.MoveNext()) return false;
            // WaitForSeconds counts unscaled time here, while Unity's counts scaled time; any
            // other yield, a Coroutine from StartCoroutine included, waits one frame instead of
            // until that routine ends.
            resumeAt = Time.unscaledTime + (Body.Current is WaitForSeconds wait ? wait.Seconds : 0f);
            resumeFrame = Time.frameCount + 1;
            return true;
        }
    }
}
