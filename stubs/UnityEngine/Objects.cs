// Stand-in for the game engine (Unity): objects (with the engine's null rule), game objects, components, behaviours.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine;

[Flags]
public enum HideFlags
{
    DontSaveInEditor = 4, DontSave = 52, HideAndDontSave = 61
}

public enum FindObjectsSortMode { None, InstanceID }
public enum FindObjectsInactive { Exclude, Include }

public class Object
{
    internal static readonly List<Object> live = new();
    static readonly List<(Object obj, float due)> pendingDestroy = new();
    static int lastId;

    int id;
    internal bool destroyed;
    string objName = "";

    public Object() { id = ++lastId; live.Add(this); }

    public string name { get => GetName(); set => SetName(value); }
    internal virtual string GetName() => objName;
    internal virtual void SetName(string value) => objName = value ?? "";
    public HideFlags hideFlags { get; set; }
    public int GetInstanceID() => id;

    static bool Alive(Object o) => o is not null && !o.destroyed;
    public static implicit operator bool(Object o) => Alive(o);
    public static bool operator ==(Object a, Object b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a is null) return !Alive(b);
        if (b is null) return !Alive(a);
        return false;
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object o ? this == o : other is null && !Alive(this);
    public override int GetHashCode() => id;
    public override string ToString() => $"{name} ({GetType().FullName})";

    // ---- Instantiate ----
    public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, true);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false);
    public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object =>
        (T)Clone(original, parent, instantiateInWorldSpace);
    static Object Clone(Object original, Transform parent, bool worldStays)
    {
        if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
        if (srcGo == null)
        {
            // A plain object is copied field by field, so its lists, arrays and other reference
            // fields stay shared with the original, whereas Unity copies the serialized data.
            var copy = original.ShallowCopy();
            copy.name = original.name + "(Clone)";
            if (copy is ScriptableObject) { Messages.Send(copy, "Awake"); Messages.Send(copy, "OnEnable"); }
            return copy;
        }
        var map = new Dictionary<Object, Object>();
        GameObject clone = CloneTree(srcGo, map);
        clone.name = srcGo.name + "(Clone)";
        foreach (var c in map.Values) c.RemapFields(map);
        if (parent != null) clone.transform.SetParentSilently(parent, worldStays);
        foreach (var c in map.Values) (c as Component)?.OnAdded();
        if (clone.activeInHierarchy) clone.Propagate(true);
        return map[original];
    }

    static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
    {
        var go = new GameObject(src.name, src.transform is RectTransform, false) { layer = src.layer, tag = src.tag };
        go.active = src.active;
        map[src] = go;
        foreach (var c in src.comps)
        {
            var cc = (Component)c.ShallowCopy();
            cc.go = go;
            cc.ResetClone();
            if (cc is Transform t) { go.tr = t; go.comps.Insert(0, t); }
            else go.comps.Add(cc);
            if (cc is MonoBehaviour mb) MonoBehaviour.all.Add(mb);
            map[c] = cc;
        }
        foreach (var child in src.transform.children.ToArray())
        {
            var cg = CloneTree(child.gameObject, map);
            cg.tr.parentT = go.tr;
            go.tr.children.Add(cg.tr);
        }
        return go;
    }

    internal Object ShallowCopy()
    {
        var c = (Object)MemberwiseClone();
        c.id = ++lastId;
        c.destroyed = false;
        live.Add(c);
        return c;
    }

    // Unity points references to objects inside the copied hierarchy at their copies; UnityEvents start fresh.
    void RemapFields(Dictionary<Object, Object> map)
    {
        // Every instance field declared below Object is walked, private and unserialized ones
        // included, while Unity remaps only serialized fields. Readonly fields, struct fields and
        // List fields keep pointing into the source hierarchy, where Unity remaps serialized lists
        // as well.
        for (var t = GetType(); t != null && t != typeof(Object); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (f.IsInitOnly || f.FieldType.IsValueType) continue;
                object v = f.GetValue(this);
                if (v is Object o && map.TryGetValue(o, out var n)) f.SetValue(this, n);
                else if (v is UnityEventBase) f.SetValue(this, Activator.CreateInstance(v.GetType()));
                else if (v is Object[] arr && arr.Any(a => a is not null && map.ContainsKey(a)))
                {
                    var na = (Object[])arr.Clone();
                    for (int i = 0; i < na.Length; i++) if (na[i] is not null && map.TryGetValue(na[i], out var m)) na[i] = m;
                    f.SetValue(this, na);
                }
            }
    }

    // ---- Destroy ----
    public static void Destroy(Object obj, float t = 0f)
    {
        if (!Alive(obj)) return;
        pendingDestroy.Add((obj, Time.time + t));
    }

    /// <summary>
    /// allowDestroyingAssets is ignored here and any live object is destroyed, while Unity refuses
    /// to destroy an asset unless it is true.
    /// </summary>
    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) { if (Alive(obj)) obj.DestroyNow(); }

    internal static void FlushDestroys()
    {
        var due = new List<Object>();
        pendingDestroy.RemoveAll(p => p.due <= Time.time && Add(due, p.obj));
        foreach (var o in due) if (Alive(o)) o.DestroyNow();
    }

    static bool Add(List<Object> list, Object o) { list.Add(o); return true; }

    internal virtual void DestroyNow()
    {
        if (this is ScriptableObject) { Messages.Send(this, "OnDisable"); Messages.Send(this, "OnDestroy"); }
        MarkDestroyed();
    }

    internal void MarkDestroyed() { destroyed = true; live.Remove(this); }

    public static void DontDestroyOnLoad(Object target)
    {
        GameObject go = target as GameObject ?? (target as Component)?.gameObject;
        // The flag goes on the root of the object's hierarchy, so a child keeps its whole root
        // alive, whereas Unity accepts only root objects here and warns for any other.
        if (go != null) go.transform.root.gameObject.ddol = true;
    }

    // ---- Find ----
    // Objects not in a scene (assets, clips...) count as active.
    static IEnumerable<T> Find<T>(bool includeInactive) where T : Object =>
        live.ToArray().OfType<T>().Where(o => Alive(o) && (includeInactive || IsActive(o)));

    static bool IsActive(Object o) => o switch
    {
        GameObject g => g.activeInHierarchy,
        Component c => c.gameObject != null && c.gameObject.activeInHierarchy,
        _ => true
    };

    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
        FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
    public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
    {
        var r = Find<T>(findObjectsInactive == FindObjectsInactive.Include);
        if (sortMode == FindObjectsSortMode.InstanceID) r = r.OrderBy(o => o.id);
        return r.ToArray();
    }
    public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
    public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
        Find<T>(findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();

    internal static T[] FindAll<T>() where T : Object => Find<T>(true).ToArray();
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>();
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type)
    {
        var so = (ScriptableObject)Activator.CreateInstance(type, true);
        Messages.Send(so, "Awake");
        Messages.Send(so, "OnEnable");
        return so;
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> comps = new();
    internal Transform tr;
    internal bool active = true, ddol;

    public GameObject() : this("New Game Object") { }
    public GameObject(string name) : this(name, Type.EmptyTypes) { }
    public GameObject(string name, params Type[] components) : this(name, components.Contains(typeof(RectTransform)), true)
    {
        foreach (var t in components) AddComponent(t);
    }

    internal GameObject(string name, bool rect, bool withTransform)
    {
        this.name = name;
        if (!withTransform) return;
        tr = rect ? new RectTransform() : new Transform();
        tr.go = this;
        comps.Add(tr);
    }

    public Transform transform => tr;
    public GameObject gameObject => this;
    public int layer { get; set; }
    /// <summary>
    /// Any string is accepted as a tag here, while Unity throws when the tag is not defined in the
    /// project.
    /// </summary>
    public string tag { get; set; } = "Untagged";
    public bool activeSelf => active;
    public bool activeInHierarchy => !destroyed && active && (tr?.parentT == null || tr.parentT.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (active == value) return;
        bool was = activeInHierarchy;
        active = value;
        if (activeInHierarchy != was) Propagate(!was);
    }

    // Sends the activation change down the part of the hierarchy that follows this object.
    internal void Propagate(bool nowActive)
    {
        foreach (var c in comps.ToArray()) if (c is Behaviour b && !b.destroyed) b.HierarchyChanged(nowActive);
        foreach (var child in tr.children.ToArray())
            if (child.gameObject.active) child.gameObject.Propagate(nowActive);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        if (typeof(Transform).IsAssignableFrom(type))
        {
            if (type == typeof(RectTransform) && tr is not RectTransform) tr.ReplaceWith(new RectTransform());
            return tr;
        }
        // No RequireComponent dependencies are added and no DisallowMultipleComponent check is
        // made here, while Unity does both before it adds the component.
        var c = (Component)Activator.CreateInstance(type, true);
        c.go = this;
        comps.Add(c);
        if (c is MonoBehaviour mb) MonoBehaviour.all.Add(mb);
        c.OnAdded();
        if (c is Behaviour b && activeInHierarchy) b.HierarchyChanged(true);
        return c;
    }

    public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();
    public Component GetComponent(Type type) => comps.FirstOrDefault(type.IsInstanceOfType);
    public T[] GetComponents<T>() => comps.OfType<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var r = new List<T>();
        Collect(this, includeInactive, r);
        return r.ToArray();
    }
    static void Collect<T>(GameObject g, bool includeInactive, List<T> r)
    {
        if (!includeInactive && !g.activeInHierarchy) return;
        r.AddRange(g.comps.OfType<T>());
        foreach (var child in g.tr.children) Collect(child.gameObject, includeInactive, r);
    }
    public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInParent<T>(bool includeInactive = false)
    {
        var r = new List<T>();
        for (var t = tr; t != null; t = t.parentT)
            if (includeInactive || t.gameObject.activeInHierarchy) r.AddRange(t.gameObject.comps.OfType<T>());
        return r.ToArray();
    }

    internal override void DestroyNow()
    {
        if (destroyed) return;
        if (activeInHierarchy)
            foreach (var c in comps.ToArray()) if (c is Behaviour b) b.HierarchyChanged(false);
        foreach (var child in tr.children.ToArray()) child.gameObject.DestroyNow();
        foreach (var c in comps.ToArray()) c.Teardown();
        tr.parentT?.children.Remove(tr);
        tr.parentT = null;
        MarkDestroyed();
    }
}

public class Component : Object
{
    internal GameObject go;

    public GameObject gameObject => go;
    public Transform transform => go?.tr;
    public string tag { get => go.tag; set => go.tag = value; }
    internal override string GetName() => go != null ? go.name : base.GetName();
    internal override void SetName(string value) { if (go != null) go.name = value; else base.SetName(value); }

    public T GetComponent<T>() => go.GetComponent<T>();
    public Component GetComponent(Type type) => go.GetComponent(type);
    public T[] GetComponents<T>() => go.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);

    internal virtual void OnAdded() { }
    internal virtual void ResetClone() { }

    internal override void DestroyNow()
    {
        if (this is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
        if (this is Behaviour b && b.isActiveAndEnabled) b.HierarchyChanged(false);
        Teardown();
    }

    internal virtual void Teardown()
    {
        go?.comps.Remove(this);
        MarkDestroyed();
    }
}

public class Behaviour : Component
{
    bool on = true;
    public bool enabled
    {
        get => on;
        set
        {
            if (on == value) return;
            on = value;
            if (go != null && go.activeInHierarchy) EnabledChanged(value);
        }
    }
    public bool isActiveAndEnabled => on && go != null && go.activeInHierarchy;
    internal virtual void EnabledChanged(bool value) { }
    internal virtual void HierarchyChanged(bool nowActive) { }
}

public class MonoBehaviour : Behaviour
{
    internal static readonly List<MonoBehaviour> all = new();
    internal bool awoken, started;

    internal override void ResetClone() { awoken = false; started = false; }

    internal override void EnabledChanged(bool value)
    {
        if (!awoken) return;
        Messages.Send(this, value ? "OnEnable" : "OnDisable");
    }

    internal override void HierarchyChanged(bool nowActive)
    {
        if (nowActive)
        {
            if (!awoken) { awoken = true; Messages.Send(this, "Awake"); }
            if (enabled && !destroyed) Messages.Send(this, "OnEnable");
        }
        else
        {
            if (enabled && awoken) Messages.Send(this, "OnDisable");
            StopAllCoroutines();
        }
    }

    internal override void Teardown()
    {
        if (awoken) Messages.Send(this, "OnDestroy");
        StopAllCoroutines();
        all.Remove(this);
        base.Teardown();
    }

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (routine == null) throw new NullReferenceException("routine is null");
        if (go == null || !go.activeInHierarchy)
        {
            Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
            return null;
        }
        return Coroutine.Start(this, routine);
    }

    public void StopAllCoroutines() => Coroutine.StopWhere(c => c.owner == this);
}

// Finds and calls engine messages (Awake, Update, ...) by name, private or public, declared or inherited.
internal static class Messages
{
    static readonly Dictionary<(Type, string), MethodInfo> cache = new();

    internal static MethodInfo Find(Type type, string name)
    {
        lock (cache)
        {
            if (cache.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && !x.IsGenericMethodDefinition);
            return cache[(type, name)] = m;
        }
    }

    internal static object Send(object target, string name, params object[] args)
    {
        var m = Find(target.GetType(), name);
        if (m == null) return null;
        var ps = m.GetParameters();
        if (ps.Length != args.Length) args = ps.Select((p, i) => i < args.Length ? args[i] : p.HasDefaultValue ? p.DefaultValue : null).ToArray();
        try
        {
            object r = m.Invoke(target, args);
            // A coroutine returned from Awake or OnEnable is started too, though among these three
            // Unity runs only Start as a coroutine.
            if (r is IEnumerator e && target is MonoBehaviour mb && (name == "Start" || name == "Awake" || name == "OnEnable"))
                mb.StartCoroutine(e);
            return r;
        }
        catch (TargetInvocationException ex)
        {
            Debug.LogException(ex.InnerException ?? ex);
            return null;
        }
    }
}
