/*
 * Draws wireframe boxes as colored lines through a reusable pool of LineRenderer objects parented
 * to one transform. A drawing pass calls Begin, then Draw once per box, then End: Draw hands out
 * the next pooled line, creating it when the pool is too small, and End disables every line that
 * pass left unused. Clear hides all lines at once. All lines share one unlit material, built on
 * first use by CreateMaterial.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SelfSortingStoragePLUS.StandIns;

internal sealed class BoxLines
{
    /// <summary>
    /// Visits all 12 box edges as one continuous 16-point polyline, retracing some edges. It
    /// assumes corners 0–3 form one face and 4–7 the opposite face, with corner i+4 facing corner
    /// i.
    /// </summary>
    private static readonly int[] PathOrder = { 0, 1, 2, 3, 0, 4, 5, 1, 5, 6, 2, 6, 7, 3, 7, 4 };

    private readonly Transform parent;
    private readonly Color color;
    private readonly string name;
    private readonly List<LineRenderer> lines = new();
    /// <summary>
    /// Scratch buffer reused by every Draw call, sized to match PathOrder.
    /// </summary>
    private readonly Vector3[] path = new Vector3[16];
    private Material material;
    /// <summary>
    /// Number of pooled lines handed out since the last Begin or Clear; End hides the lines from
    /// this index onward.
    /// </summary>
    private int used;

    internal BoxLines(Transform parent, Color color, string name)
    {
        this.parent = parent;
        this.color = color;
        this.name = name;
    }

    internal void Begin()
    {
        used = 0;
    }

    /// <summary>
    /// The corners array needs at least 8 entries, because PathOrder indexes up to 7.
    /// </summary>
    internal void Draw(Vector3[] corners)
    {
        LineRenderer line = GetLine(used);
        used++;

        for (int i = 0; i < path.Length; i++)
        {
            path[i] = corners[PathOrder[i]];
        }

        line.SetPositions(path);
        line.enabled = true;
    }

    internal void End()
    {
        HideFrom(used);
    }

    internal void Clear()
    {
        used = 0;
        HideFrom(0);
    }

    private LineRenderer GetLine(int index)
    {
        // Grows the pool until the index exists. New lines start disabled, so lines created ahead
        // of need stay invisible until Draw enables them.
        while (lines.Count <= index)
        {
            var holder = new GameObject(name);
            holder.transform.SetParent(parent, false);

            var line = holder.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.loop = false;
            line.positionCount = path.Length;
            line.widthMultiplier = 0.01f;
            line.numCornerVertices = 0;
            line.numCapVertices = 0;
            line.startColor = color;
            line.endColor = color;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            // The material is built once, on the first line created, and shared by every later
            // line.
            line.sharedMaterial = material ?? (material = CreateMaterial(color));
            line.enabled = false;

            lines.Add(line);
        }

        return lines[index];
    }

    private void HideFrom(int start)
    {
        for (int i = start; i < lines.Count; i++)
        {
            // Unity makes a destroyed LineRenderer compare equal to null, so lines destroyed with
            // their parent are skipped.
            if (lines[i] != null && lines[i].enabled)
            {
                lines[i].enabled = false;
            }
        }
    }

    internal static Material CreateMaterial(Color color)
    {
        // Try each shader in turn and set every common color property it has.
        string[] candidates =
        {
            "HDRP/Unlit",
            "Sprites/Default",
            "Unlit/Color",
            "Hidden/Internal-Colored"
        };

        // The first shader found wins, and a material is set only for the color properties that
        // shader has. If none of the candidates exist, the Standard shader is used with its main
        // color instead.
        foreach (string name in candidates)
        {
            Shader shader = Shader.Find(name);
            if (shader == null)
            {
                continue;
            }

            var material = new Material(shader);
            foreach (string property in new[] { "_UnlitColor", "_BaseColor", "_Color" })
            {
                if (material.HasProperty(property))
                {
                    material.SetColor(property, color);
                }
            }

            return material;
        }

        Material fallback = new Material(Shader.Find("Standard"));
        fallback.color = color;
        return fallback;
    }
}
