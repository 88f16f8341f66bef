// Stand-in for the game engine (Unity): Transform and RectTransform with real hierarchy maths.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    internal Transform parentT;
    internal List<Transform> children = new();
    internal Vector3 lpos;
    internal Quaternion lrot = Quaternion.identity;
    internal Vector3 lscale = Vector3.one;

    internal override void ResetClone() { parentT = null; children = new List<Transform>(); }

    public Vector3 localPosition { get => GetLocalPosition(); set => SetLocalPosition(value); }
    internal virtual Vector3 GetLocalPosition() => lpos;
    internal virtual void SetLocalPosition(Vector3 v) => lpos = v;
    public Quaternion localRotation { get => lrot; set => lrot = value; }
    public Vector3 localScale { get => lscale; set => lscale = value; }

    public Transform parent { get => parentT; set => SetParent(value, true); }
    public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            var local = Matrix4x4.TRS(localPosition, lrot, lscale);
            return parentT == null ? local : parentT.localToWorldMatrix * local;
        }
    }
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public Vector3 position
    {
        get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
        set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => parentT == null ? lrot : parentT.rotation * lrot;
        set => lrot = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
    }
    public Vector3 lossyScale => parentT == null ? lscale : Vector3.Scale(parentT.lossyScale, lscale);
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;

    public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
    public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

    public bool IsChildOf(Transform p)
    {
        for (var t = this; t != null; t = t.parentT) if (ReferenceEquals(t, p)) return true;
        return false;
    }

    /// <summary>
    /// With no parent this stub changes nothing, whereas Unity moves a root object to the end of
    /// its scene's root order.
    /// </summary>
    public void SetAsLastSibling()
    {
        if (parentT == null) return;
        parentT.children.Remove(this);
        parentT.children.Add(this);
    }

    public void SetParent(Transform p, bool worldPositionStays)
    {
        bool was = go.activeInHierarchy;
        if (!SetParentSilently(p, worldPositionStays)) return;
        if (go.activeInHierarchy != was) go.Propagate(!was);
    }

    internal bool SetParentSilently(Transform p, bool worldPositionStays)
    {
        if (ReferenceEquals(p, parentT)) return false;
        if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot parent a transform to its own child."); return false; }
        Vector3 wp = position, ws = lossyScale;
        Quaternion wr = rotation;
        parentT?.children.Remove(this);
        parentT = p;
        p?.children.Add(this);
        if (worldPositionStays)
        {
            position = wp;
            rotation = wr;
            Vector3 ps = p == null ? Vector3.one : p.lossyScale;
            lscale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
        }
        return true;
    }

    static float Div(float a, float b) => b == 0f ? a : a / b;

    // AddComponent<RectTransform> on a plain object swaps its transform for a RectTransform.
    internal void ReplaceWith(RectTransform rt)
    {
        rt.go = go;
        rt.parentT = parentT;
        rt.children = children;
        rt.localPosition = lpos;
        rt.lrot = lrot;
        rt.lscale = lscale;
        if (parentT != null) parentT.children[parentT.children.IndexOf(this)] = rt;
        foreach (var c in children) c.parentT = rt;
        go.comps[go.comps.IndexOf(this)] = rt;
        go.tr = rt;
        MarkDestroyed();
    }

    /// <summary>
    /// This walks a snapshot of the child list, so children reparented during a foreach are still
    /// visited; Unity's enumerator reads the live list by index and can skip some.
    /// </summary>
    public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
}

public sealed class RectTransform : Transform
{
    Vector2 amin = new(0.5f, 0.5f), amax = new(0.5f, 0.5f), piv = new(0.5f, 0.5f), size = new(100f, 100f), apos;

    public Vector2 anchorMin { get => amin; set => amin = value; }
    public Vector2 anchorMax { get => amax; set => amax = value; }
    public Vector2 pivot { get => piv; set => piv = value; }
    public Vector2 sizeDelta { get => size; set => size = value; }
    public Vector2 anchoredPosition { get => apos; set => apos = value; }

    public Vector2 offsetMin
    {
        get => apos - Vector2.Scale(size, piv);
        set { Vector2 d = value - offsetMin; size -= d; apos += Vector2.Scale(d, Vector2.one - piv); }
    }
    public Vector2 offsetMax
    {
        get => apos + Vector2.Scale(size, Vector2.one - piv);
        set { Vector2 d = value - offsetMax; size += d; apos += Vector2.Scale(d, piv); }
    }

    Rect ParentRect => parentT is RectTransform p ? p.rect : default;

    // The rectangle in local space (relative to the pivot).
    public Rect rect
    {
        get
        {
            Vector2 s = Vector2.Scale(ParentRect.size, amax - amin) + size;
            return new Rect(-Vector2.Scale(s, piv), s);
        }
    }

    Vector2 AnchorReference
    {
        get
        {
            Rect pr = ParentRect;
            return pr.min + Vector2.Scale(pr.size, amin + Vector2.Scale(amax - amin, piv));
        }
    }

    internal override Vector3 GetLocalPosition()
    {
        Vector2 p = AnchorReference + apos;
        return new Vector3(p.x, p.y, lpos.z);
    }

    internal override void SetLocalPosition(Vector3 v)
    {
        apos = (Vector2)v - AnchorReference;
        lpos.z = v.z;
    }

    void GetLocalCorners(Vector3[] corners)
    {
        Rect r = rect;
        corners[0] = new Vector3(r.xMin, r.yMin);
        corners[1] = new Vector3(r.xMin, r.yMax);
        corners[2] = new Vector3(r.xMax, r.yMax);
        corners[3] = new Vector3(r.xMax, r.yMin);
    }

    public void GetWorldCorners(Vector3[] corners)
    {
        GetLocalCorners(corners);
        Matrix4x4 m = localToWorldMatrix;
        for (int i = 0; i < 4; i++) corners[i] = m.MultiplyPoint3x4(corners[i]);
    }
}
