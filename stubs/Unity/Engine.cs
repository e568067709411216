// Stand-in for the Unity engine's runtime: the frame loop, component lifecycle, cloning, coroutines,
// Invoke timers, Time and Application. Engine is the one static API through which the start and the
// tests boot and step it. Plain behaviour: one frame is one fixed step of 0.02 s.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public static class Engine
{
    internal const float Step = 0.02f;
    internal static readonly List<GameObject> Objects = new();
    internal static readonly List<MonoBehaviour> Behaviours = new();
    private static readonly List<MonoBehaviour> pendingStart = new();
    private static readonly List<Coroutine> coroutines = new();
    private static readonly List<Timer> timers = new();
    private static readonly List<Object> destroyQueue = new();
    private static Action sceneLoad;
    internal static int Frame;
    internal static string SceneName = "start";
    internal static bool InFixedStep;

    /// <summary>Where log lines, console answers and centre messages go.</summary>
    public static Action<string> Output = Console.WriteLine;
    /// <summary>Runs at the start of every frame, before any script (input refresh).</summary>
    internal static event Action FrameStarted;
    /// <summary>Runs after bodies moved in the fixed step (attached characters follow).</summary>
    internal static event Action PhysicsStepped;
    public static bool QuitRequested { get; internal set; }

    public static void Print(string line) => Output?.Invoke(line);

    /// <summary>Runs one frame: fixed step, Update, coroutines, timers, LateUpdate, OnGUI, destroys.</summary>
    public static void Tick()
    {
        Frame++;
        FrameStarted?.Invoke();
        RunStarts();
        InFixedStep = true;
        Broadcast(m => m.fixedUpdate);
        Physics.Simulate(Step);
        PhysicsStepped?.Invoke();
        ResumeCoroutines(fixedStep: true);
        InFixedStep = false;
        RunStarts();
        Broadcast(m => m.update);
        ResumeCoroutines(fixedStep: false);
        RunTimers();
        Broadcast(m => m.lateUpdate);
        GUI.BeginFrame();
        Broadcast(m => m.onGUI);
        GUI.EndFrame();
        foreach (var obj in destroyQueue.ToList()) DestroyNow(obj);
        destroyQueue.Clear();
        InputSystem.InputSystem.EndFrame();
        var load = sceneLoad;
        sceneLoad = null;
        load?.Invoke();
    }

    /// <summary>Runs frames for the given game time, or until the game quits.</summary>
    public static void Run(float seconds)
    {
        int frames = (int)MathF.Round(seconds / Step);
        for (int i = 0; i < frames && !QuitRequested; i++) Tick();
    }

    /// <summary>The next scene replaces every root object not kept on load, at the end of this frame.</summary>
    internal static void LoadScene(string name, Action build) => sceneLoad = () =>
    {
        SceneName = name;
        foreach (var root in Objects.Where(go => go && go.transform.parent is null && !go.keepOnLoad).ToList()) DestroyNow(root);
        build();
    };

    internal sealed class Messages
    {
        internal Action update, fixedUpdate, lateUpdate, onGUI;
    }

    private static readonly Dictionary<(Type, string), MethodInfo> methodCache = new();
    internal static MethodInfo FindMethod(Type type, string name)
    {
        if (methodCache.TryGetValue((type, name), out var found)) return found;
        for (var t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
            found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        return methodCache[(type, name)] = found;
    }

    private static Action Bind(MonoBehaviour mb, string name)
    {
        var method = FindMethod(mb.GetType(), name);
        return method == null || method.ReturnType != typeof(void) ? null : (Action)Delegate.CreateDelegate(typeof(Action), mb, method);
    }

    internal static object Send(MonoBehaviour mb, string name)
    {
        var method = FindMethod(mb.GetType(), name);
        if (method == null) return null;
        try { return method.Invoke(mb, null); }
        catch (TargetInvocationException e) { LogException(e.InnerException); return null; }
    }

    internal static void LogException(Exception e) => Print("[Error  : Unity Log] " + e);

    internal static Component Create(Type type, GameObject go)
    {
        var component = (Component)Activator.CreateInstance(type, true);
        component.gameObjectRef = go;
        go.components.Add(component);
        Physics.Track(component);
        return component;
    }

    internal static void Wake(Component component)
    {
        if (component is not MonoBehaviour mb || mb.awoken) return;
        mb.awoken = true;
        mb.messages = new Messages
        {
            update = Bind(mb, "Update"), fixedUpdate = Bind(mb, "FixedUpdate"),
            lateUpdate = Bind(mb, "LateUpdate"), onGUI = Bind(mb, "OnGUI")
        };
        Behaviours.Add(mb);
        pendingStart.Add(mb);
        Send(mb, "Awake");
        if (mb.enabled && !mb.destroyed) Send(mb, "OnEnable");
    }

    /// <summary>Wakes or enables what became active, disables what went inactive.</summary>
    internal static void ActiveChanged(GameObject go, bool wasActive)
    {
        bool now = go.activeInHierarchy;
        if (now == wasActive) return;
        foreach (var child in Subtree(go).Where(g => g.activeInHierarchy == now).ToList())
            foreach (var mb in child.components.OfType<MonoBehaviour>().ToList())
            {
                if (now && !mb.awoken) Wake(mb);
                else if (mb.awoken && mb.enabled) Send(mb, now ? "OnEnable" : "OnDisable");
            }
    }

    internal static IEnumerable<GameObject> Subtree(GameObject go)
    {
        yield return go;
        foreach (var child in go.transform.children.ToList())
            foreach (var g in Subtree(child.gameObject)) yield return g;
    }

    private static void Broadcast(Func<Messages, Action> pick)
    {
        foreach (var mb in Behaviours.ToArray())
        {
            var action = pick(mb.messages);
            if (action == null || !mb.started || !mb.isActiveAndEnabled) continue;
            try { action(); }
            catch (Exception e) { LogException(e); }
        }
    }

    private static void RunStarts()
    {
        foreach (var mb in pendingStart.ToArray())
        {
            if (!mb || !mb.isActiveAndEnabled) continue;
            pendingStart.Remove(mb);
            mb.started = true;
            if (Send(mb, "Start") is IEnumerator routine) StartCoroutine(mb, routine);
        }
    }

    // ---- destruction ----

    internal static void QueueDestroy(Object obj)
    {
        if (!destroyQueue.Contains(obj)) destroyQueue.Add(obj);
    }

    internal static void DestroyNow(Object obj)
    {
        if (!obj) return;
        if (obj is GameObject go)
        {
            var all = Subtree(go).ToList();
            foreach (var g in all)
                foreach (var mb in g.components.OfType<MonoBehaviour>().Where(m => m.awoken).ToList()) Retire(mb);
            foreach (var g in all)
            {
                foreach (var c in g.components) { c.destroyed = true; Physics.Untrack(c); }
                g.destroyed = true;
                Objects.Remove(g);
            }
            go.transform.parentRef?.children.Remove(go.transform);
            go.transform.parentRef = null;
        }
        else if (obj is Component component)
        {
            if (component is MonoBehaviour mb && mb.awoken) Retire(mb);
            component.gameObject.components.Remove(component);
            component.destroyed = true;
            Physics.Untrack(component);
        }
        else obj.destroyed = true;
    }

    private static void Retire(MonoBehaviour mb)
    {
        if (mb.enabled && mb.gameObject.activeInHierarchy) Send(mb, "OnDisable");
        Send(mb, "OnDestroy");
        Behaviours.Remove(mb);
        pendingStart.Remove(mb);
    }

    // ---- cloning ----

    /// <summary>
    /// Clones the hierarchy of the original: every component is a new instance whose field
    /// initialisers ran; engine components copy all their state, scripts their public and
    /// [SerializeField] fields (deep for [Serializable] classes, arrays and lists). References into
    /// the cloned hierarchy point at the clones.
    /// </summary>
    internal static T Instantiate<T>(T original, Transform parent, bool worldPositionStays, (Vector3 position, Quaternion rotation)? pose) where T : Object
    {
        // Only GameObjects and components clone here; any other object, such as a Material or
        // Mesh, throws, while Unity's Instantiate clones any Object.
        var source = original as GameObject ?? (original as Component)?.gameObject
            ?? throw new ArgumentException("Only GameObjects and components can be instantiated here.");
        var map = new Dictionary<Object, Object>();
        var clone = CloneTree(source, map);
        foreach (var pair in map.ToList())
            if (pair.Key is Component from && from is not Transform) CopyFields(from, (Component)pair.Value, map);
        clone.name = source.name + "(Clone)";
        if (parent != null)
        {
            clone.transform.parentRef = parent;
            parent.children.Add(clone.transform);
            if (worldPositionStays) clone.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
        }
        if (pose is { } p) clone.transform.SetPositionAndRotation(p.position, p.rotation);
        if (clone.activeInHierarchy) ActiveChanged(clone, false);
        return original is GameObject ? (T)(Object)clone : (T)map[original];
    }

    private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
    {
        var go = new GameObject(source.name) { layer = source.layer, active = source.active };
        map[source] = go;
        map[source.transform] = go.transform;
        go.transform.localPos = source.transform.localPos;
        go.transform.localRot = source.transform.localRot;
        go.transform.localScl = source.transform.localScl;
        foreach (var component in source.components.Where(c => c is not Transform && c))
            map[component] = Create(component.GetType(), go);
        foreach (var child in source.transform.children)
        {
            var copy = CloneTree(child.gameObject, map);
            copy.transform.parentRef = go.transform;
            go.transform.children.Add(copy.transform);
        }
        return go;
    }

    private static readonly Type[] scriptBases = { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour) };

    private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
    {
        if (from is Behaviour b) ((Behaviour)to).enabledField = b.enabled;
        bool script = from is MonoBehaviour;
        for (var type = from.GetType(); !scriptBases.Contains(type); type = type.BaseType)
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (script && !Serialized(field)) continue;
                field.SetValue(to, CopyValue(field.GetValue(from), map, script, 0));
            }
    }

    private static bool Serialized(FieldInfo field) =>
        !field.IsInitOnly && !field.IsNotSerialized && (field.IsPublic || field.IsDefined(typeof(SerializeField))) && Serializable(field.FieldType);

    private static bool Serializable(Type t)
    {
        if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
        if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
        if (t.IsGenericType) return t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0]);
        if (t.IsValueType) return t.Namespace?.StartsWith("UnityEngine") == true || t.IsSerializable;
        return t.IsSerializable && !t.IsAbstract && !typeof(Delegate).IsAssignableFrom(t) && t.Namespace?.StartsWith("System") != true;
    }

    private static object CopyValue(object value, Dictionary<Object, Object> map, bool deep, int depth)
    {
        switch (value)
        {
            case null: return null;
            case Object o: return map.TryGetValue(o, out var clone) ? clone : o;
            case string: return value;
            case Array array:
                var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, deep, depth + 1), i);
                return copy;
            case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                var newList = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list) newList.Add(CopyValue(item, map, deep, depth + 1));
                return newList;
        }
        var type = value.GetType();
        if (!deep || type.IsValueType || !Serializable(type) || depth > 8) return value;
        var instance = Activator.CreateInstance(type, true);
        for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (Serialized(field)) field.SetValue(instance, CopyValue(field.GetValue(value), map, deep, depth + 1));
        return instance;
    }

    // ---- coroutines and timers ----

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
        var coroutine = new Coroutine { owner = owner };
        coroutine.stack.Push(routine);
        Advance(coroutine);
        if (!coroutine.done) coroutines.Add(coroutine);
        return coroutine;
    }

    private static void Advance(Coroutine co)
    {
        while (true)
        {
            var top = co.stack.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception e) { LogException(e); co.done = true; return; }
            if (!more)
            {
                co.stack.Pop();
                if (co.stack.Count == 0) { co.done = true; return; }
                continue;
            }
            if (top.Current is IEnumerator nested) { co.stack.Push(nested); continue; }
            co.wait = top.Current;
            co.waitFrame = Frame;
            co.until = top.Current switch
            {
                WaitForSeconds w => Time.time + w.seconds,
                WaitForSecondsRealtime w => Time.time + w.waitTime,
                _ => 0f
            };
            return;
        }
    }

    private static void ResumeCoroutines(bool fixedStep)
    {
        foreach (var co in coroutines.ToArray())
        {
            if (co.done || co.waitFrame >= Frame || (co.wait is WaitForFixedUpdate) != fixedStep) continue;
            if (!co.owner || !co.owner.gameObject.activeInHierarchy) { co.done = true; continue; }
            if (co.wait is Coroutine other && !other.done) continue;
            if (Time.time + 1e-4f < co.until) continue;
            Advance(co);
        }
        coroutines.RemoveAll(c => c.done);
    }

    private sealed class Timer
    {
        internal MonoBehaviour owner;
        internal MethodInfo method;
        internal float due, repeat;
    }

    internal static void AddTimer(MonoBehaviour owner, string name, float time, float repeat) =>
        timers.Add(new Timer { owner = owner, method = FindMethod(owner.GetType(), name), due = Time.time + time, repeat = repeat });

    private static void RunTimers()
    {
        foreach (var timer in timers.ToArray())
        {
            if (!timer.owner) { timers.Remove(timer); continue; }
            if (Time.time + 1e-4f < timer.due || !timer.owner.gameObject.activeInHierarchy) continue;
            if (timer.repeat >= 0f) timer.due += timer.repeat;
            else timers.Remove(timer);
            try { timer.method.Invoke(timer.owner, null); }
            catch (TargetInvocationException e) { LogException(e.InnerException); }
        }
    }
}

public sealed class Coroutine
{
    internal MonoBehaviour owner;
    internal readonly Stack<IEnumerator> stack = new();
    internal object wait;
    internal int waitFrame;
    internal float until;
    internal bool done;
}

public class YieldInstruction { }
public sealed class WaitForFixedUpdate : YieldInstruction { }
public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float seconds;
    public WaitForSeconds(float seconds) => this.seconds = seconds;
}
public sealed class WaitForSecondsRealtime : YieldInstruction
{
    public float waitTime { get; set; }
    public WaitForSecondsRealtime(float time) => waitTime = time;
}

public static class Time
{
    public static float time => Engine.Frame * Engine.Step;
    /// <summary>
    /// deltaTime is the fixed 0.02 s step in every phase here, whereas Unity's deltaTime follows
    /// the real frame length outside the fixed step.
    /// </summary>
    public static float deltaTime => Engine.Step;
    public static float fixedDeltaTime => Engine.Step;
    /// <summary>Real time here is game time: frames are stepped, not waited for.</summary>
    public static float realtimeSinceStartup => time;
    public static int frameCount => Engine.Frame;
    public static bool inFixedTimeStep => Engine.InFixedStep;
}

public static class Application
{
    public static bool runInBackground { get; set; }
    /// <summary>
    /// Quit only raises QuitRequested, which the host loop and Run check before the next frame,
    /// while Unity's Quit ends the player.
    /// </summary>
    public static void Quit() => Engine.QuitRequested = true;
}

public static class Debug
{
    public static void Log(object message) => Engine.Print("[Info   : Unity Log] " + message);
    public static void LogError(object message) => Engine.Print("[Error  : Unity Log] " + message);
}
