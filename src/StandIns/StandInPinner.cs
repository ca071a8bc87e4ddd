using SelfSortingStorage.Cupboard;
using UnityEngine;

namespace SelfSortingStoragePLUS.StandIns;

/// <summary>
/// The per-frame heart of stand-ins. LateUpdate is the one point in the frame
/// after Update and Animator.Update, so re-applying here pins the real item
/// on top of whatever every other mod wrote this frame.
/// </summary>
internal sealed class StandInPinner : MonoBehaviour
{
    private SmartCupboard cupboard;

    private void Awake()
    {
        cupboard = GetComponent<SmartCupboard>();
    }

    private void LateUpdate()
    {
        // Null when the component is on an object without a SmartCupboard; the pinner then does
        // nothing.
        if (cupboard == null) return;
        // Real items are pinned before overlays are drawn, so overlays see this frame's final
        // poses.
        StandInSystem.PinRealItems(cupboard);
        StandInSystem.DrawOverlays(cupboard);
    }
}
