/*
 * Makes a UI button move the camera to the airliner parking spot of a flight's time slot. The
 * button stays hidden while no flight is set.
 */
using DrateLix.Game;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.UI;

public class GoToRampComponent : MonoBehaviour
{
    private Button m_goToRampButton;
    private ulong m_flightId;

    private void Awake()
    {
        m_goToRampButton = GetComponent<Button>();
        if (m_goToRampButton != null)
        {
            m_goToRampButton.onClick.AddListener(GoToButton);
        }
    }

    public void SetFlightId(ulong flightId)
    {
        m_flightId = flightId;
        // A flight id of 0 counts as no flight and hides the button. This line relies on Awake
        // having found a Button.
        m_goToRampButton.gameObject.SetActive(flightId != 0);
    }

    private void GoToButton()
    {
        // Does nothing if no time slot matches the flight or the slot has no airliner parking.
        if (DependencyResolver.Get<TimeSlotsManager>(true).TryGetTimeSlotByFlightDataId(m_flightId, out var timeSlotParking) &&
            timeSlotParking.airlinerParking != null)
        {
            DependencyResolver.Get<SHCamera>(true).GoTo(timeSlotParking.airlinerParking.transform.position);
        }
    }
}
