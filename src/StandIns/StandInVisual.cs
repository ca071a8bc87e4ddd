using System;
using System.Collections.Generic;
using SelfSortingStorage.Cupboard;
using UnityEngine;

namespace SelfSortingStoragePLUS.StandIns;

internal static class StandInVisual
{
    /// <summary>
    /// Keyed by id alone, so only the first failure message for an id is logged, whatever later
    /// failures say.
    /// </summary>
    private static readonly HashSet<string> LoggedFailures = new HashSet<string>();

    internal static bool CanBuild(string id)
    {
        Item item = StandInSystem.ResolveItem(id);
        // Repeats Build's item and visibility checks without creating anything; the slot is not
        // checked here.
        return item != null && item.spawnPrefab != null && CollectParts(item).Exists(part => part.DefaultVisible);
    }

    internal static StandIn Build(SmartCupboard cupboard, int slot, string id)
    {
        try
        {
            // A bad slot or a missing place position returns null without logging.
            if (slot < 0 || slot >= cupboard.placePositions.Length) return null;
            Transform parent = cupboard.placePositions[slot];
            if (parent == null) return null;

            // Text mode hides the item's own geometry and draws its name instead.
            bool asText = SelfSortingStoragePLUS.UseTextStandIns.Value;

            Item item = StandInSystem.ResolveItem(id);
            if (item == null || item.spawnPrefab == null)
            {
                LogOnce(id, "[StandIns] Cannot show '" + id + "': the id does not resolve to an item.");
                return null;
            }

            List<PartSource> sources = CollectParts(item);
            if (!sources.Exists(part => part.DefaultVisible))
            {
                LogOnce(id, "[StandIns] Cannot show '" + id + "': its prefab has no usable meshes.");
                return null;
            }

            PoseOverride pose;
            // A learned pose is looked up by slot and id; the provisional one, found without a
            // slot, is only consulted when no learned pose exists.
            bool hasLearnedPose = StandInSystem.TryGetPoseOverride(slot, id, parent.rotation, out pose);
            PoseOverride provisional;
            PoseOverride? matchedPose = null;
            if (!hasLearnedPose && StandInSystem.TryGetProvisionalPose(id, parent.rotation, out provisional))
                matchedPose = provisional;

            bool hasPose = hasLearnedPose || matchedPose.HasValue;
            PoseOverride effectivePose = hasLearnedPose ? pose : matchedPose.GetValueOrDefault();
            Dictionary<string, PartPose> partPoses = null;
            // A learned pose wins over a provisional one, because it was measured from the real item.
            if (hasPose && effectivePose.Parts != null)
            {
                partPoses = new Dictionary<string, PartPose>();
                // If two entries share a path, the later one wins.
                foreach (PartPose part in effectivePose.Parts) partPoses[part.Path] = part;
            }

            GameObject rootGo = new GameObject("SSSPLUS_StandIn_" + slot);
            Transform root = rootGo.transform;
            // Passing false keeps the root's default local values, so it starts at the place
            // position's origin until placement overwrites them.
            root.SetParent(parent, false);
            StandIn standIn = new StandIn(rootGo, id);

            // Only a collider on the prefab root counts; its center and size are in the root's
            // space, which is the space RaycastBox tests in.
            BoxCollider box = item.spawnPrefab.GetComponent<BoxCollider>();
            if (box != null)
            {
                standIn.HasBox = true;
                standIn.BoxCenter = box.center;
                standIn.BoxSize = box.size;
            }

            Transform prefabRoot = item.spawnPrefab.transform;
            Matrix4x4 toRootSpace = prefabRoot.worldToLocalMatrix;
            foreach (PartSource source in sources)
            {
                Matrix4x4 sourcePose = toRootSpace * source.Transform.localToWorldMatrix;
                Vector3 localPosition = sourcePose.GetColumn(3);
                Quaternion localRotation = sourcePose.rotation;
                Vector3 localScale = sourcePose.lossyScale;
                bool visible = source.DefaultVisible;
                PartPose learned;
                // Parts absent from the captured pose keep the prefab's layout.
                if (partPoses != null && partPoses.TryGetValue(source.Path, out learned))
                {
                    localPosition = learned.Position;
                    localRotation = learned.Rotation;
                    localScale = learned.Scale;
                    // A renderer at LOD 0 keeps its default visibility rather
                    // than the captured one.
                    if (!source.InLodGroup) visible = learned.Visible;
                }
                // Text mode replaces the geometry with the name, so no mesh is drawn.
                if (asText) visible = false;

                GameObject partGo = new GameObject(source.Transform.name);
                // The layer is copied so camera culling treats the copy like the item's own
                // renderer.
                partGo.layer = source.Layer;
                Transform part = partGo.transform;
                part.SetParent(root, false);
                part.localPosition = localPosition;
                part.localRotation = localRotation;
                part.localScale = localScale;

                MeshFilter filter = partGo.AddComponent<MeshFilter>();
                filter.sharedMesh = source.Mesh;
                MeshRenderer renderer = partGo.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = source.Materials;
                renderer.enabled = visible;

                // The visibility is stored with the part so SetPending(false) can restore exactly
                // this value; the mesh's local bounds feed WorldBounds.
                standIn.Parts.Add(new StandInPart(part, source.Mesh.bounds, renderer, visible));
            }

            // With no pose, null is passed and the computed placement stays.
            PlaceLikeSelfSortingStorage(root, parent, item, hasPose ? effectivePose : null);
            if (asText) StandInSystem.AttachText(standIn, item, cupboard, parent);

            // Without a known pose and outside text mode, the stand-in stays hidden.
            if (!hasPose && !asText) standIn.SetPending(true);
            return standIn;
        }
        catch (Exception e)
        {
            // Any exception becomes a one-time warning and a null result.
            LogOnce(id, "[StandIns] Could not build a stand-in for '" + id + "': " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// The same arithmetic SelfSortingStorage applies to a real item: rescale
    /// the large items that do not fit, then orient with the item's resting
    /// rotation. When a measured pose is supplied it overrides the result.
    /// </summary>
    private static void PlaceLikeSelfSortingStorage(Transform root, Transform parent, Item item, PoseOverride? measured)
    {
        Vector3 prefabScale = item.spawnPrefab.transform.localScale;
        float verticalOffset = item.verticalOffset;

        Quaternion parentW = parent.rotation;
        // The starting rotation is the slot's world rotation turned 180 degrees about z, assigned
        // as a local rotation.
        Quaternion initialW = parentW * Quaternion.Euler(0f, 0f, 180f);
        root.localRotation = initialW;
        root.localScale = prefabScale;
        root.localPosition = verticalOffset * new Vector3(0f, 0f, 1f);

        // Reads the SelfSortingStorage "rescaleItems" setting, treating it as on when it cannot be
        // read.
        if (StandInSystem.ReadSssBool("rescaleItems", true))
        {
            BoxCollider box = item.spawnPrefab.GetComponent<BoxCollider>();
            // The extents are measured with the root still at prefab scale and the starting
            // rotation.
            if (box != null && StandInSystem.TryGetRescaleFactor(WorldExtents(root, box), out float factor))
            {
                // Example: a factor of 50 with verticalOffset 0.2 gives half the prefab scale and
                // a local position of (0, 0, 0.1).
                root.localScale = factor * prefabScale / 100f;
                root.localPosition = factor * verticalOffset / 100f * new Vector3(0f, 0f, 1f);
            }
        }

        GrabbableObject grabbable = item.spawnPrefab.GetComponent<GrabbableObject>();
        // A prefab without a GrabbableObject takes the same fallback as a floorYRot of -1.
        int floorYRot = grabbable != null ? grabbable.floorYRot : -1;
        // Example: floorYRot 0 and floorYOffset 0 give a yaw of 90 degrees; -1 uses the yaw of the
        // slot rotation combined with the starting rotation.
        float floorYRotValue = floorYRot == -1 ? (parentW * initialW).eulerAngles.y : floorYRot + item.floorYOffset + 90f;
        Quaternion worldRotation = Quaternion.Euler(item.restingRotation.x, floorYRotValue, item.restingRotation.z);
        // Multiplying by the inverse slot rotation turns the world rotation into the parent's
        // local space.
        root.localRotation = Quaternion.Inverse(parentW) * worldRotation;

        // A measured pose replaces position, rotation and scale, so the steps above only matter
        // when no pose is known.
        if (measured.HasValue)
        {
            root.localPosition = measured.Value.Position;
            root.localRotation = measured.Value.Rotation;
            root.localScale = measured.Value.Scale;
        }
    }

    private static Vector3 WorldExtents(Transform root, BoxCollider box)
    {
        // The collider's eight corners are sent through the root into world space; the result is
        // half the size of the axis-aligned box around them.
        Vector3 corner = box.size * 0.5f;
        Bounds bounds = default(Bounds);
        bool first = true;
        for (int sx = -1; sx <= 1; sx += 2)
        for (int sy = -1; sy <= 1; sy += 2)
        for (int sz = -1; sz <= 1; sz += 2)
        {
            Vector3 p = root.TransformPoint(box.center + new Vector3(corner.x * sx, corner.y * sy, corner.z * sz));
            if (first) { bounds = new Bounds(p, Vector3.zero); first = false; }
            else bounds.Encapsulate(p);
        }
        return bounds.extents;
    }

    /// <summary>
    /// Index-qualified so two identically named siblings cannot be confused.
    /// </summary>
    internal static string PathFrom(Transform transform, Transform root)
    {
        // Example: Lid at sibling index 2 under Body at index 0 under the root gives
        // "Body#0/Lid#2"; a transform outside root walks to the top of its hierarchy.
        if (transform == root) return string.Empty;
        List<string> segments = new List<string>();
        for (Transform t = transform; t != null && t != root; t = t.parent)
            segments.Add(t.name + "#" + t.GetSiblingIndex());
        segments.Reverse();
        return string.Join("/", segments.ToArray());
    }

    private readonly struct PartSource
    {
        internal readonly Transform Transform;
        internal readonly Mesh Mesh;
        internal readonly Material[] Materials;
        internal readonly int Layer;
        internal readonly string Path;
        internal readonly bool DefaultVisible;
        internal readonly bool InLodGroup;

        internal PartSource(Transform transform, Mesh mesh, Material[] materials, int layer, string path,
            bool defaultVisible, bool inLodGroup)
        {
            Transform = transform;
            Mesh = mesh;
            Materials = materials;
            Layer = layer;
            Path = path;
            DefaultVisible = defaultVisible;
            InLodGroup = inLodGroup;
        }
    }

    /// <summary>
    /// Whether the transform and every ancestor up to the prefab root are active.
    /// </summary>
    private static bool ActiveWithinPrefab(Transform transform, Transform root)
    {
        // Checks activeSelf up to and including root, so nothing above the prefab root affects the
        // answer.
        for (Transform t = transform; t != null; t = t.parent)
        {
            if (!t.gameObject.activeSelf) return false;
            if (t == root) break;
        }
        return true;
    }

    private static List<PartSource> CollectParts(Item item)
    {
        List<PartSource> parts = new List<PartSource>();
        GameObject prefab = item.spawnPrefab;
        Transform root = prefab.transform;

        // Renderers listed only at LOD levels above 0 are the simplified
        // copies and are skipped; anything not in an LODGroup is kept.
        HashSet<Renderer> detailLevel0 = new HashSet<Renderer>();
        HashSet<Renderer> lowerDetailLevels = new HashSet<Renderer>();
        foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true))
        {
            LOD[] lods = group.GetLODs();
            for (int lev = 0; lev < lods.Length; lev++)
            foreach (Renderer r in lods[lev].renderers)
            {
                if (r == null) continue;
                if (lev == 0) detailLevel0.Add(r);
                else lowerDetailLevels.Add(r);
            }
        }

        foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
            // A renderer listed at LOD 0 and also at higher levels is kept.
            if (lowerDetailLevels.Contains(renderer) && !detailLevel0.Contains(renderer)) continue;

            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            // Renderers without a mesh or with zero vertices are skipped, and they are never
            // candidates for default visibility.
            if (filter == null || filter.sharedMesh == null || filter.sharedMesh.vertexCount == 0) continue;

            parts.Add(new PartSource(renderer.transform, filter.sharedMesh, renderer.sharedMaterials,
                renderer.gameObject.layer, PathFrom(renderer.transform, root),
                renderer.enabled && ActiveWithinPrefab(renderer.transform, root), detailLevel0.Contains(renderer)));
        }

        // Skinned meshes are collected after mesh renderers; Build draws them with a plain
        // MeshRenderer, so no bones deform them.
        foreach (SkinnedMeshRenderer renderer in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (lowerDetailLevels.Contains(renderer) && !detailLevel0.Contains(renderer)) continue;
            if (renderer.sharedMesh == null || renderer.sharedMesh.vertexCount == 0) continue;

            parts.Add(new PartSource(renderer.transform, renderer.sharedMesh, renderer.sharedMaterials,
                renderer.gameObject.layer, PathFrom(renderer.transform, root),
                renderer.enabled && ActiveWithinPrefab(renderer.transform, root), detailLevel0.Contains(renderer)));
        }

        return parts;
    }

    /// <summary>
    /// Uses the same mesh filters as CollectParts but no LOD filtering, with paths taken from the
    /// real item's root; they match the prefab's paths only where the two hierarchies agree.
    /// </summary>
    internal static PartPose[] CapturePartPoses(GrabbableObject real)
    {
        List<PartPose> poses = new List<PartPose>();
        Transform realRoot = real.transform;
        Matrix4x4 toRootSpace = realRoot.worldToLocalMatrix;

        foreach (MeshRenderer renderer in real.GetComponentsInChildren<MeshRenderer>(true))
        {
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null || filter.sharedMesh.vertexCount == 0) continue;
            poses.Add(Capture(renderer, realRoot, toRootSpace));
        }

        foreach (SkinnedMeshRenderer renderer in real.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (renderer.sharedMesh == null || renderer.sharedMesh.vertexCount == 0) continue;
            poses.Add(Capture(renderer, realRoot, toRootSpace));
        }

        return poses.ToArray();
    }

    private static PartPose Capture(Renderer renderer, Transform root, Matrix4x4 toRootSpace)
    {
        Matrix4x4 pose = toRootSpace * renderer.transform.localToWorldMatrix;
        Vector3 position = pose.GetColumn(3);
        // A renderer that stand-ins hid themselves still counts as visible.
        return new PartPose(PathFrom(renderer.transform, root),
            (renderer.enabled || StandInSystem.IsHiddenByStandIns(renderer)) && renderer.gameObject.activeInHierarchy,
            position, pose.rotation, pose.lossyScale);
    }

    private static void LogOnce(string id, string message)
    {
        if (LoggedFailures.Add(id)) SelfSortingStoragePLUS.Logger.LogWarning(message);
    }
}
