using UnityEngine;

namespace SelfSortingStoragePLUS.StandIns;

/// <summary>
/// Draws a plus in the middle of the screen while a stand-in has the player's
/// aim. Immediate-mode GUI makes lifetime trivial: above the timeout it simply
/// is not drawn, so nothing can stay frozen on screen when the aim leaves the
/// stand-in or the player is pulled away.
/// </summary>
internal sealed class StandInCrosshair : MonoBehaviour
{
    private static StandInCrosshair instance;
    private static bool visible;
    private static float lastRequested;

    /// <summary>
    /// Show is re-sent every frame the aim holds; a caller that stops calling lets the 0.25 s
    /// timeout hide the plus even if it never sends false.
    /// </summary>
    internal static void Request(bool show)
    {
        if (show && instance == null)
        {
            // Created lazily on the first show request and kept across scene loads, so only one
            // crosshair object ever exists.
            GameObject go = new GameObject("SSSPLUS_Crosshair");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<StandInCrosshair>();
        }
        visible = show;
        lastRequested = Time.unscaledTime;
    }

    private void OnGUI()
    {
        // OnGUI runs several times per frame for layout and input events; drawing only on Repaint
        // avoids doing the work twice.
        if (Event.current.type != EventType.Repaint) return;
        if (!visible || Time.unscaledTime - lastRequested > 0.25f) return;

        // Scales with screen height against 1080 rows, floored at 0.75; at 2160 rows the scale is
        // 2, giving 18 px arms and 4 px thickness.
        float scale = Mathf.Max(0.75f, Screen.height / 1080f);
        float arm = 9f * scale;
        float thickness = Mathf.Max(2f, 2f * scale);
        float outline = Mathf.Max(1f, scale);
        Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);

        // The dark plus is drawn first and larger by the outline on every side, so the white one
        // on top shows a border.
        DrawPlus(center, arm + outline, thickness + outline * 2f, new Color(0f, 0f, 0f, 0.6f));
        DrawPlus(center, arm, thickness, Color.white);
    }

    private static void DrawPlus(Vector2 center, float arm, float thickness, Color color)
    {
        // GUI.color is shared global state, so it is restored for any other GUI drawn after this.
        Color previous = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(
            new Rect(center.x - arm, center.y - thickness * 0.5f, arm * 2f, thickness),
            Texture2D.whiteTexture);
        GUI.DrawTexture(
            new Rect(center.x - thickness * 0.5f, center.y - arm, thickness, arm * 2f),
            Texture2D.whiteTexture);
        GUI.color = previous;
    }
}
