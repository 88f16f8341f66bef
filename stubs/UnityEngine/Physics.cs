// Stand-in for the game engine (Unity): rigidbodies, colliders with box bounds, and ray/sphere casts against them.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore }

public class Rigidbody : Component
{
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    public Vector3 linearVelocity { get; set; }
    public Vector3 angularVelocity { get; set; }
    public bool isKinematic { get; set; }
    public bool useGravity { get; set; } = true;
}

public abstract class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }

    // World-space axis-aligned box around the local shape.
    public Bounds bounds
    {
        get
        {
            Bounds local = LocalBounds;
            Matrix4x4 m = transform.localToWorldMatrix;
            var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 e = local.extents;
                b.Encapsulate(m.MultiplyPoint3x4(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            }
            return b;
        }
    }

    internal abstract Bounds LocalBounds { get; }
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    internal override Bounds LocalBounds => new(center, size);
}

public struct RaycastHit
{
    public Collider collider { get; internal set; }
    public float distance { get; set; }
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public Transform transform => collider != null ? collider.transform : null;
}

public static class Physics
{
    public const int DefaultRaycastLayers = -5;

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        hitInfo = Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).FirstOrDefault();
        return hitInfo.collider != null;
    }

    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Fill(Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), results);

    public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
        float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Fill(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);

    /// <summary>
    /// This is empty here because bounds are read from the transform at each cast, unlike Unity,
    /// which copies pending transform changes into the physics scene.
    /// </summary>
    public static void SyncTransforms() { }

    static int Fill(List<RaycastHit> hits, RaycastHit[] results)
    {
        int n = Mathf.Min(hits.Count, results.Length);
        for (int i = 0; i < n; i++) results[i] = hits[i];
        return n;
    }

    // Hits sorted by distance; a collider the cast starts inside is not hit (as in the engine).
    static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
    {
        var hits = new List<RaycastHit>();
        if (direction.sqrMagnitude < 1E-12f) return hits;
        bool triggers = q != QueryTriggerInteraction.Ignore;
        var ray = new Ray(origin, direction);
        foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
        {
            if (!c.enabled || c.isTrigger && !triggers || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
            // Each collider is tested as its world axis-aligned box, and a sphere cast becomes a
            // ray against that box grown by the radius, so a rotated box is hit over a larger area
            // than in Unity, which tests the true shapes.
            Bounds b = c.bounds;
            b.extents += Vector3.one * radius;
            if (b.Contains(origin) || !b.IntersectRay(ray, out float d) || d > maxDistance) continue;
            Vector3 p = ray.GetPoint(d);
            hits.Add(new RaycastHit { collider = c, distance = d, point = radius > 0f ? p + Normal(b, p) * -radius : p, normal = Normal(b, p) });
        }
        return hits.OrderBy(h => h.distance).ToList();
    }

    static Vector3 Normal(Bounds b, Vector3 p)
    {
        Vector3 r = p - b.center, n = Vector3.zero;
        float best = -1f;
        for (int i = 0; i < 3; i++)
        {
            float v = b.extents[i] > 0f ? Mathf.Abs(r[i]) / b.extents[i] : 0f;
            if (v > best) { best = v; n = Vector3.zero; n[i] = Mathf.Sign(r[i]); }
        }
        return n;
    }
}

public sealed class ParticleSystem : Component
{
    public bool isPlaying { get; private set; }
    public void Play() => isPlaying = true;
    public void Stop() => isPlaying = false;
}
