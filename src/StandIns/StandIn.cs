using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace SelfSortingStoragePLUS.StandIns;

/// <summary>
/// Which slot was aimed at and when, by unscaled time.
/// </summary>
internal readonly struct AimInfo
{
    internal readonly int Slot;
    internal readonly float SeenAt;

    internal AimInfo(int slot, float seenAt)
    {
        Slot = slot;
        SeenAt = seenAt;
    }
}

internal readonly struct PoseOverride
{
    internal readonly Vector3 Position;
    internal readonly Quaternion Rotation;
    internal readonly Vector3 Scale;
    /// <summary>
    /// The slot's surface rotation, so the real item can be written back into
    /// its parent's space the way the placement code expects.
    /// </summary>
    internal readonly Quaternion ParentRotation;
    /// <summary>
    /// Every renderer's pose as a child of the root, so the stand-in can
    /// rebuild the exact layout the measurement came from.
    /// </summary>
    internal readonly PartPose[] Parts;

    internal PoseOverride(Vector3 position, Quaternion rotation, Vector3 scale, Quaternion parentRotation, PartPose[] parts)
    {
        Position = position;
        Rotation = rotation;
        Scale = scale;
        ParentRotation = parentRotation;
        Parts = parts;
    }
}

internal readonly struct PartPose
{
    internal readonly string Path;
    internal readonly bool Visible;
    internal readonly Vector3 Position;
    internal readonly Quaternion Rotation;
    internal readonly Vector3 Scale;

    internal PartPose(string path, bool visible, Vector3 position, Quaternion rotation, Vector3 scale)
    {
        Path = path;
        Visible = visible;
        Position = position;
        Rotation = rotation;
        Scale = scale;
    }
}

/// <summary>
/// Equality compares all four fields, with the id compared ordinally; the hash uses only id and
/// quantity, which stays consistent because equal states share both.
/// </summary>
internal readonly struct SlotState : System.IEquatable<SlotState>
{
    internal static readonly SlotState Empty = new SlotState(false, string.Empty, 0, false);
    internal readonly bool Valid;
    internal readonly string Id;
    internal readonly int Quantity;
    internal readonly bool Real;

    internal SlotState(bool valid, string id, int quantity, bool real)
    {
        Valid = valid;
        Id = id;
        Quantity = quantity;
        Real = real;
    }

    public bool Equals(SlotState other)
    {
        return Valid == other.Valid && Real == other.Real &&
               Quantity == other.Quantity && string.Equals(Id, other.Id, System.StringComparison.Ordinal);
    }

    public override bool Equals(object obj)
    {
        return obj is SlotState other && Equals(other);
    }

    public override int GetHashCode()
    {
        // A null id hashes as 0; Empty uses an empty id rather than null.
        unchecked { return (Id != null ? Id.GetHashCode() : 0) ^ Quantity; }
    }
}

internal sealed class StandInPart
{
    internal readonly Transform Transform;
    internal readonly Bounds MeshBounds;
    internal readonly MeshRenderer Renderer;
    /// <summary>
    /// The part's own visibility, applied to its renderer whenever the
    /// stand-in is not pending.
    /// </summary>
    internal readonly bool Visible;

    internal StandInPart(Transform transform, Bounds meshBounds, MeshRenderer renderer, bool visible)
    {
        Transform = transform;
        MeshBounds = meshBounds;
        Renderer = renderer;
        Visible = visible;
    }
}

internal sealed class StandIn
{
    /// <summary>
    /// While pending, every part's renderer stays off.
    /// </summary>
    internal bool Pending { get; private set; }

    internal void SetPending(bool pending)
    {
        Pending = pending;
        foreach (StandInPart part in Parts)
        {
            // A part hidden in its own right stays off even when pending ends.
            if (part.Renderer != null) part.Renderer.enabled = !pending && part.Visible;
        }
    }

    internal readonly GameObject Root;
    internal readonly string Id;
    internal readonly List<StandInPart> Parts = new List<StandInPart>();
    internal bool IsText;
    internal TextMeshPro Text;
    internal bool TextHovered;
    /// <summary>
    /// The text's own box, used to judge the crosshair against a text stand-in.
    /// </summary>
    internal bool TextBoxReady;
    internal Vector3 TextBoxCenter;
    internal Vector3 TextBoxSize;
    internal bool HasBox;
    internal Vector3 BoxCenter;
    internal Vector3 BoxSize;
    internal readonly float CreatedAt;

    internal StandIn(GameObject root, string id)
    {
        Root = root;
        Id = id;
        CreatedAt = Time.unscaledTime;
    }

    /// <summary>
    /// Tests the ray against the item's box collider, taken in the stand-in's
    /// own space.
    /// </summary>
    internal bool RaycastBox(Ray ray, float maxDistance, float margin, out float distance)
    {
        distance = 0f;
        if (!HasBox || Root == null) return false;
        return SlabTest(Root.transform, BoxCenter, BoxSize, ray, maxDistance, margin, out distance);
    }

    /// <summary>
    /// Tests the ray against the text's own box, taken in the text's space.
    /// </summary>
    internal bool RaycastText(Ray ray, float maxDistance, float margin, out float distance)
    {
        distance = 0f;
        if (!IsText || !TextBoxReady || Text == null) return false;
        return SlabTest(Text.transform, TextBoxCenter, TextBoxSize, ray, maxDistance, margin, out distance);
    }

    /// <summary>
    /// Slab test against an axis-aligned box in the given transform's local space. Because the
    /// direction is transformed too, distances along it are in world units only if the ray
    /// direction is normalized and the scale is uniform.
    /// </summary>
    private static bool SlabTest(Transform space, Vector3 boxCenter, Vector3 boxSize, Ray ray, float maxDistance,
        float margin, out float distance)
    {
        distance = 0f;
        Matrix4x4 toLocal = space.worldToLocalMatrix;
        Vector3 origin = toLocal.MultiplyPoint3x4(ray.origin);
        Vector3 direction = toLocal.MultiplyVector(ray.direction);
        // MultiplyVector takes the lossy scale into account, so a world-space
        // margin has to be converted back out before it can pad a local box.
        Vector3 world = space.lossyScale;
        // Each half-extent is padded by the margin divided by the world scale on that axis; with
        // margin 0.05 and scale 0.5 the local pad is 0.1. The 0.0001 floor keeps a zero scale from
        // dividing by zero.
        Vector3 half = boxSize * 0.5f + new Vector3(
            margin / Mathf.Max(0.0001f, Mathf.Abs(world.x)),
            margin / Mathf.Max(0.0001f, Mathf.Abs(world.y)),
            margin / Mathf.Max(0.0001f, Mathf.Abs(world.z)));
        Vector3 min = boxCenter - half;
        Vector3 max = boxCenter + half;
        float near = 0f;
        float far = maxDistance;

        for (int axis = 0; axis < 3; axis++)
        {
            float o = origin[axis];
            float d = direction[axis];
            // A ray parallel to this slab can only hit if its origin already lies between the two
            // planes.
            if (Mathf.Abs(d) < 1e-8f)
            {
                if (o < min[axis] || o > max[axis]) return false;
                continue;
            }

            float enter = (min[axis] - o) / d;
            float exit = (max[axis] - o) / d;
            // A negative direction reaches the max plane first, so the pair is swapped.
            if (enter > exit) { float swap = exit; exit = enter; enter = swap; }

            near = Mathf.Max(near, enter);
            far = Mathf.Min(far, exit);
            if (near > far) return false;
        }

        // Near starts at 0, so a ray starting inside the box reports distance 0.
        distance = near;
        return true;
    }

    internal Bounds WorldBounds()
    {
        Bounds bounds = default(Bounds);
        bool first = true;
        foreach (StandInPart part in Parts)
        {
            if (part.Transform == null || part.Renderer == null) continue;
            if (!part.Renderer.enabled && !IsText) continue;

            Vector3 center = part.MeshBounds.center;
            Vector3 ext = part.MeshBounds.extents;
            // All eight corners of the mesh bounds are transformed so rotation and scale are
            // reflected in the world box.
            for (int sx = -1; sx <= 1; sx += 2)
            for (int sy = -1; sy <= 1; sy += 2)
            for (int sz = -1; sz <= 1; sz += 2)
            {
                Vector3 corner = part.Transform.TransformPoint(center + new Vector3(ext.x * sx, ext.y * sy, ext.z * sz));
                if (first) { bounds = new Bounds(corner, Vector3.zero); first = false; }
                else bounds.Encapsulate(corner);
            }
        }

        // With no usable part the bounds collapse to a point at the root.
        return first ? new Bounds(Root.transform.position, Vector3.zero) : bounds;
    }

    internal void Destroy()
    {
        // Text is destroyed separately, as it may not be a child of Root.
        if (Text != null) Object.Destroy(Text.gameObject);
        if (Root != null) Object.Destroy(Root);
    }
}
