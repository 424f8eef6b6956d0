/*
 * Shows one fuel pump row with its localized number. For a parked vehicle it adds a bar whose
 * width is the vehicle's fill fraction, and a held/capacity text with the fuel unit. With no
 * vehicle the bar collapses to zero width and a localized empty-slot message appears.
 */
using DrateLix.Game.Staff;
using UnityEngine;
using UnityEngine.UI;
using DrateLix.Utilities;
using TMPro;

public class FuelStationPumpItem : MonoBehaviour
{
    /// <summary>
    /// Argument 0 is held units, 1 is capacity and 2 is the unit string, so 40, 100 and a unit u
    /// format as "40u/100u".
    /// </summary>
    private const string m_format = "{0}{2}/{1}{2}";
    
    [SerializeField]
    private TextMeshProUGUI m_pumpIndexText;
    [SerializeField]
    private TextMeshProUGUI m_pumpProgressText;
    [SerializeField]
    private Image m_pumpProgressImage;
    
    private GlobalSettingsManager m_globalSettingsManager;
    private float m_initialProgressSize;

    private void Awake() {
        m_globalSettingsManager = DependencyResolver.Get<GlobalSettingsManager>(true);
        // The full bar width is captured once so every update scales from it; reading the current
        // width later would compound earlier shrinking.
        m_initialProgressSize = m_pumpProgressImage.rectTransform.sizeDelta.x;
    }

    public void UpdateView(int pumpNumber, ILoadingVehicle vehicle)
    {
        m_pumpIndexText.text = string.Format(LocalizationManager.GetLocalized("PUMP_NUMBER_STRING"), pumpNumber);

        if (vehicle != null)
        {
            // Both operands are cast to float so partial loads are not truncated by integer
            // division: 40 of 100 gives 0.4, a bar 40% of the full width.
            float progress = (float)vehicle.holdingUnits / (float)vehicle.capacity;
            m_pumpProgressImage.rectTransform.sizeDelta =
                new Vector2(m_initialProgressSize * progress, m_pumpProgressImage.rectTransform.sizeDelta.y);
        
            m_pumpProgressText.text = string.Format(m_format, vehicle.holdingUnits, vehicle.capacity, m_globalSettingsManager.GetMeasurementUnitForJobType(JobType.CreateJobType(RegularJobs.TransferFuel)));
        }
        else
        {
            m_pumpProgressImage.rectTransform.sizeDelta =
                new Vector2(0, m_pumpProgressImage.rectTransform.sizeDelta.y);

            m_pumpProgressText.text = LocalizationManager.GetLocalized("NO_VEHICLE_ON_SLOT");
        }
    }
}
