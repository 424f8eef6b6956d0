/*
 * Toggles a road grid panel from a push button, hides the panel and clears the button when this
 * object is disabled, and passes per-frame input handling to the panel.
 */
using UnityEngine;

public class GridPanelButton : MonoBehaviour
{
    private int m_lastIndex = -1;
    public RoadGridPanel panel;
    public PushButton pushButton;

    public void Pressed(PushButton pushButton)
    {
        pushButton.pushed = !pushButton.pushed;
        panel.gameObject.SetActive(pushButton.pushed);
    }

    private void OnDisable()
    {
        panel.gameObject.SetActive(false);
        pushButton.pushed = false;
    }

    private void Update()
    {
        panel.UpdateInput();
    }
}
