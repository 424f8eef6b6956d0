/*
 * Keeps the road snapping flag mask in step with a set of toggle buttons and with PlayerPrefs.
 * Start loads the saved mask and shows it on the buttons. Each press flips one button's flag,
 * saves the whole mask as an int and refreshes the pushed state of every button.
 */
using System.Collections.Generic;
using UnityEngine;


public class RoadSnappingPanel : MonoBehaviour
{
    [SerializeField] private List<RoadSnappingPanelMaskButton> m_pushedButtons;

    private string m_key = "RoadSnappingMask";

    private RoadSnapTo GetSavedMask()
    {
        // When nothing is saved, the default -1 has every bit set.
        return (RoadSnapTo)PlayerPrefs.GetInt(m_key, -1);
    }

    // Start is called before the first frame update
    public void Start()
    {
        DrateLix.Utilities.EnumUtils.Set(ref Global.RoadSnappingMask, GetSavedMask());
        UpdateVisibility();

        gameObject.SetActive(false);
    }

    public void Pressed(RoadSnappingPanelMaskButton maskButton)
    {       
        Apply(maskButton);
    }

    private void Apply(RoadSnappingPanelMaskButton maskButton)
    {
        // Flips only this button's flag and leaves the other bits of the mask as they were.
        if (Global.RoadSnappingMask.HasFlag(maskButton.snapTo))
        {
            DrateLix.Utilities.EnumUtils.Unset(ref Global.RoadSnappingMask, maskButton.snapTo);
        }
        else
        {
            DrateLix.Utilities.EnumUtils.Set(ref Global.RoadSnappingMask, maskButton.snapTo);
        }

        PlayerPrefs.SetInt(m_key, (int)Global.RoadSnappingMask);
        PlayerPrefs.Save();

        UpdateVisibility();        
    }

    private void UpdateVisibility()
    {
        for (int i = 0; i < m_pushedButtons.Count; i++)
        {
            var button = m_pushedButtons[i];
            var check = Global.RoadSnappingMask.HasFlag(button.snapTo);
            button.pushButton.pushed = check;
        }
    }
}
