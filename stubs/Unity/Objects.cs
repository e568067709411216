// Stand-in for the Unity engine's objects: Object, GameObject, Component, Transform, Behaviour and
// MonoBehaviour. A destroyed object compares equal to null, as in the engine; components wake on
// active objects only, and Instantiate clones a hierarchy (see Engine.Clone).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine;

/// <summary>
/// Each GameObject adds itself to Engine.Objects when built and holds its Transform as its first
/// component, while other components come from Engine.Create and are woken only while the object is
/// active in the hierarchy. SetActive and SetParent record activeInHierarchy first and hand that
/// old value to Engine.ActiveChanged. The bool conversion counts a destroyed object as false, and
/// == builds on it. Transform works out world values by recursing up parentRef.
/// </summary>
public enum FindObjectsSortMode { None, InstanceID }
public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
public enum Space { World, Self }

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute { }

public class Object
{
    private string objectName = "";
    internal bool destroyed;
    public virtual string name { get => objectName; set => objectName = value; }

    public static implicit operator bool(Object o) => o is not null && !o.destroyed;
    public static bool operator ==(Object a, Object b)
    {
        bool aLive = a, bLive = b;
        return aLive && bLive ? ReferenceEquals(a, b) : !aLive && !bLive;
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
    public int GetInstanceID() => RuntimeHelpers.GetHashCode(this);
    public override string ToString() => name + " (" + GetType().FullName + ")";

    public static T Instantiate<T>(T original) where T : Object => Engine.Instantiate(original, null, false, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => Engine.Instantiate(original, parent, false, null);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
        Engine.Instantiate(original, parent, worldPositionStays, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        Engine.Instantiate(original, null, false, (position, rotation));

    /// <summary>Takes effect at the end of the frame.</summary>
    public static void Destroy(Object obj) { if (obj) Engine.QueueDestroy(obj); }
    public static void DestroyImmediate(Object obj) { if (obj) Engine.DestroyNow(obj); }
    public static void DontDestroyOnLoad(Object target)
    {
        var go = target as GameObject ?? (target as Component)?.gameObject;
        // This marks the root of whatever it is given, while Unity acts only on root objects and
        // warns for a child.
        if (go) go.transform.root.gameObject.keepOnLoad = true;
    }

    /// <summary>
    /// sortMode is ignored, so InstanceID gives no ordering here, unlike Unity, which sorts by
    /// instance ID for that mode.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
        Engine.Objects.Where(go => go && go.activeInHierarchy).SelectMany(go => go.components.OfType<T>())
            .Where(o => o).ToArray();
    public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    internal bool active = true;
    internal bool keepOnLoad;
    public Transform transform { get; }
    public int layer { get; set; }

    public GameObject() : this("New Game Object") { }
    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform { gameObjectRef = this };
        components.Add(transform);
        Engine.Objects.Add(this);
    }

    public GameObject gameObject => this;
    public bool activeSelf => active;
    public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (active == value) return;
        bool before = activeInHierarchy;
        active = value;
        Engine.ActiveChanged(this, before);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        var component = Engine.Create(type, this);
        if (activeInHierarchy) Engine.Wake(component);
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => c is not Object o || o);
    public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
    public T[] GetComponents<T>() => components.OfType<T>().Where(c => c is not Object o || o).ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    /// <summary>The object itself is always searched; children only while active, unless asked.</summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        void Walk(GameObject go)
        {
            found.AddRange(go.GetComponents<T>());
            foreach (var child in go.transform.children)
                if (includeInactive || child.gameObject.active) Walk(child.gameObject);
        }
        Walk(this);
        return found.ToArray();
    }
    /// <summary>
    /// includeInactive is ignored, and parents are searched whether or not they are active, unlike
    /// Unity, which skips inactive objects unless asked.
    /// </summary>
    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (var t = transform; t is not null; t = t.parent)
        {
            var c = t.gameObject.GetComponent<T>();
            if (c is not null) return c;
        }
        return default;
    }

    /// <summary>A unit cube or cylinder: mesh, renderer and a box collider.</summary>
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        // Every type gets a BoxCollider and a mesh that carries only a name, unlike Unity, which
        // gives a sphere a SphereCollider, a capsule a CapsuleCollider and a plane or quad a
        // MeshCollider.
        var go = new GameObject(type.ToString());
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        go.AddComponent<BoxCollider>();
        return go;
    }
}

public class Component : Object
{
    internal GameObject gameObjectRef;
    public GameObject gameObject => gameObjectRef;
    public Transform transform => gameObjectRef.transform;
    public override string name { get => gameObjectRef.name; set => gameObjectRef.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public Component GetComponent(Type type) => gameObject.GetComponent(type);
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
}

public class Behaviour : Component
{
    internal bool enabledField = true;
    public bool enabled
    {
        get => enabledField;
        set
        {
            if (enabledField == value) return;
            enabledField = value;
            if (this is MonoBehaviour mb && mb.awoken && gameObject.activeInHierarchy) Engine.Send(mb, value ? "OnEnable" : "OnDisable");
        }
    }
    public bool isActiveAndEnabled => enabledField && gameObject && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    internal bool awoken, started;
    internal Engine.Messages messages;

    public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    public void Invoke(string methodName, float time) => Engine.AddTimer(this, methodName, time, -1f);
    public void InvokeRepeating(string methodName, float time, float repeatRate) => Engine.AddTimer(this, methodName, time, repeatRate);
}

public class Transform : Component, IEnumerable
{
    internal Transform parentRef;
    internal readonly List<Transform> children = new();
    internal Vector3 localPos;
    internal Quaternion localRot = Quaternion.identity;
    internal Vector3 localScl = Vector3.one;

    public override string name { get => gameObjectRef.name; set => gameObjectRef.name = value; }
    public Transform parent { get => parentRef; set => SetParent(value, true); }
    public Transform root => parentRef is null ? this : parentRef.root;
    public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

    public void SetParent(Transform newParent) => SetParent(newParent, true);
    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        bool before = gameObject.activeInHierarchy;
        var position = this.position;
        var rotation = this.rotation;
        var scale = lossyScale;
        parentRef?.children.Remove(this);
        parentRef = newParent;
        newParent?.children.Add(this);
        if (worldPositionStays)
        {
            this.position = position;
            this.rotation = rotation;
            var parentScale = newParent is null ? Vector3.one : newParent.lossyScale;
            localScl = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
        }
        Engine.ActiveChanged(gameObject, before);
    }

    public Vector3 localPosition { get => localPos; set => localPos = value; }
    public Quaternion localRotation { get => localRot; set => localRot = value.normalized; }
    public Vector3 localScale { get => localScl; set => localScl = value; }
    public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRot = Quaternion.Euler(value); }
    public Vector3 lossyScale => parentRef is null ? localScl : Vector3.Scale(parentRef.lossyScale, localScl);

    public Vector3 position
    {
        get => parentRef is null ? localPos : parentRef.TransformPoint(localPos);
        set => localPos = parentRef is null ? value : parentRef.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => parentRef is null ? localRot : parentRef.rotation * localRot;
        set => localRot = (parentRef is null ? value : Quaternion.Inverse(parentRef.rotation) * value).normalized;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 right => rotation * Vector3.right;

    public Vector3 TransformPoint(Vector3 point)
    {
        var local = localPos + localRot * Vector3.Scale(localScl, point);
        return parentRef is null ? local : parentRef.TransformPoint(local);
    }
    public Vector3 InverseTransformPoint(Vector3 point)
    {
        var local = parentRef is null ? point : parentRef.InverseTransformPoint(point);
        var unscaled = Quaternion.Inverse(localRot) * (local - localPos);
        return new Vector3(unscaled.x / localScl.x, unscaled.y / localScl.y, unscaled.z / localScl.z);
    }
    public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }
    public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self)
    {
        var turn = Quaternion.Euler(xAngle, yAngle, zAngle);
        if (relativeTo == Space.Self) localRotation = localRot * turn;
        else rotation = turn * rotation;
    }
    public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);

    public Transform Find(string path)
    {
        var current = this;
        foreach (var part in path.Split('/'))
        {
            current = current.children.FirstOrDefault(c => c.name == part);
            if (current is null) return null;
        }
        return current;
    }
    public bool IsChildOf(Transform parent)
    {
        for (var t = this; t is not null; t = t.parentRef)
            if (t == parent) return true;
        return false;
    }
}
