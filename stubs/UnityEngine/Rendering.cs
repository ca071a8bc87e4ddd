// Stand-in for UnityEngine's renderer, GUI, audio, cursor and physics parts. Nothing is drawn or
// heard: each part keeps or computes only what the plugin and the host read back.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] points = Array.Empty<Vector3>();

        public Bounds bounds { get; private set; }

        public Vector3[] vertices
        {
            get => points;
            set
            {
                points = value;
                Bounds box = new Bounds(value.Length > 0 ? value[0] : Vector3.zero, Vector3.zero);
                foreach (Vector3 point in value) box.Encapsulate(point);
                bounds = box;
            }
        }

        public int vertexCount => points.Length;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = Array.Empty<Material>();
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;

        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        private LOD[] lods = Array.Empty<LOD>();

        public LOD[] GetLODs() => lods;

        public void SetLODs(LOD[] levels) => lods = levels;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] positions = Array.Empty<Vector3>();
        public bool useWorldSpace = true;
        public bool loop;
        public int positionCount;
        public float widthMultiplier = 1f;
        public int numCornerVertices;
        public int numCapVertices;
        public Color startColor = Color.white;
        public Color endColor = Color.white;

        public void SetPositions(Vector3[] points) => positions = (Vector3[])points.Clone();

        public Vector3 GetPosition(int index) => positions[index];
    }

    public class Shader : Object
    {
        // Every shader name is known to the stand-in renderer.
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        /// <summary>
        /// The shader argument is ignored and the material keeps no shader, unlike Unity, where the
        /// material uses the given shader.
        /// </summary>
        public Material(Shader shader)
        {
        }

        public Color color
        {
            get => colors.TryGetValue("_Color", out Color value) ? value : Color.white;
            set => colors["_Color"] = value;
        }

        // The stand-in's shaders take any colour property.
        public bool HasProperty(string name) => true;

        public void SetColor(string name, Color value) => colors[name] = value;
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D { name = "white" };
    }

    public class Camera : Behaviour
    {
    }

    public class AudioClip : Object
    {
    }

    public class AudioSource : Behaviour
    {
        /// <summary>
        /// Stand-in only: the clip of the last PlayClipAtPoint, for the host to report.
        /// </summary>
        public static AudioClip lastPlayedClip { get; private set; }

        /// <summary>
        /// Only records the clip here; unlike Unity, no temporary audio object is created and
        /// nothing plays.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) => lastPlayedClip = clip;
    }

    public static class GUI
    {
        public static Color color = Color.white;

        /// <summary>
        /// Stand-in only: the rectangles the last GUI pass drew.
        /// </summary>
        public static readonly List<Rect> drawnRects = new List<Rect>();

        internal static void BeginPass() => drawnRects.Clear();

        public static void DrawTexture(Rect position, Texture image) => drawnRects.Add(position);
    }

    public enum EventType
    {
        Repaint = 7
    }

    public sealed class Event
    {
        // Each frame's single GUI pass is its repaint.
        public static Event current { get; } = new Event();

        /// <summary>
        /// Always Repaint here, while Unity also reports layout, input and other event types during
        /// GUI passes.
        /// </summary>
        public EventType type => EventType.Repaint;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080, unlike Unity, where these follow the actual window or display
        /// size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode
    {
        None,
        Locked
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }

    public sealed class RectTransform
    {
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        /// <summary>
        /// A base collider here has zero-size bounds at its transform position, whereas Unity gives
        /// the world bounds of the collider's actual shape.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        // The world box around all eight corners.
        public override Bounds bounds
        {
            get
            {
                Vector3 e = size * 0.5f;
                Bounds box = new Bounds(transform.TransformPoint(center - e), Vector3.zero);
                for (int corner = 1; corner < 8; corner++)
                {
                    box.Encapsulate(transform.TransformPoint(center + new Vector3(
                        (corner & 1) != 0 ? e.x : -e.x, (corner & 2) != 0 ? e.y : -e.y, (corner & 4) != 0 ? e.z : -e.z)));
                }
                return box;
            }
        }
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    /// <summary>
    /// Queries against the world boxes of the scene's enabled colliders on the masked layers.
    /// </summary>
    public static class Physics
    {
        /// <summary>
        /// Queries test each collider's axis-aligned world bounds rather than its shape, so a
        /// rotated box is hit anywhere inside its enclosing box, unlike in Unity.
        /// </summary>
        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 &&
                                                            !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction triggers) =>
            Colliders(layerMask, triggers).Any(c => (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction triggers)
        {
            Ray ray = new Ray(origin, direction);
            hitInfo = default;
            float best = float.MaxValue;
            foreach (Collider collider in Colliders(layerMask, triggers))
            {
                if (!collider.bounds.IntersectRay(ray, out float distance)) continue;
                distance = Math.Max(distance, 0f);
                if (distance > maxDistance || distance >= best) continue;
                best = distance;
                hitInfo = new RaycastHit { point = origin + ray.direction * distance };
            }
            return best != float.MaxValue;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }
}
