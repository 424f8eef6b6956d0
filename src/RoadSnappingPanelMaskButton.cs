/*
 * Ties a push button to the RoadSnapTo flag it toggles, and caches the required PushButton in
 * Awake.
 */
using UnityEngine;

[RequireComponent(typeof(PushButton))]
public class RoadSnappingPanelMaskButton : MonoBehaviour
{
    [HideInInspector] public PushButton pushButton;
    public RoadSnapTo snapTo;

    private void Awake()
    {
        pushButton = GetComponent<PushButton>();
    }
}
