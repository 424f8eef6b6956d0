/*
 * Recolors the left and right background panels of a parking slot view to the colors set for the
 * available or unavailable state.
 */
using UnityEngine;
using UnityEngine.UI;

public class VehicleParkingAvailableSlotsView : MonoBehaviour
{
    public enum Mode
    {
        Available,
        Unavailable
    }

    [SerializeField]
    private Color m_leftPanelAvailableColor = default;

    [SerializeField]
    private Color m_leftPanelUnavailableColor = default;

    [SerializeField]
    private Image m_leftBackground = default;

    [SerializeField]
    private Color m_rightPanelAvailableColor = default;

    [SerializeField]
    private Color m_rightPanelUnavailableColor = default;

    [SerializeField]
    private Image m_rightBackground = default;

    public void SetMode(Mode mode)
    {
        // Each mode sets both panels together; a value outside the two cases leaves the current
        // colors unchanged.
        switch (mode)
        {
            case Mode.Available:
                m_leftBackground.color = m_leftPanelAvailableColor;
                m_rightBackground.color = m_rightPanelAvailableColor;
                return;
            
            case Mode.Unavailable:
                m_leftBackground.color = m_leftPanelUnavailableColor;
                m_rightBackground.color = m_rightPanelUnavailableColor;
                return;
        }
    }
}
