/*
 * Shows whether a passenger or luggage hosting service can run on a ramp, as a localized caption
 * whose text and color follow the vehicle count the panel computes.
 */
using DrateLix;
using DrateLix.Game;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using TMPro;
using UnityEngine;

public class FacilitySelfHostedServiceView : MonoBehaviour
{
    public CombinedServiceType type;
    
    [SerializeField] private Color m_unavailableColor = Color.white;
    [SerializeField] private Color m_noVehicleColor = Color.white;
    [SerializeField] private Color m_readyColor = Color.white;
    
    [SerializeField] private TMP_Text m_warningCaption;

    /// <summary>
    /// An amount of -1 means the ramp has no workers configured, and 0 means none is subscribed to
    /// this service. Any other value counts as ready; for example, 2 shows VEHICLE_ON_RAMP in the
    /// ready color.
    /// </summary>
    public void SetVehicle( AirfieldStrategyStaff vehicle, int amount )
    {
        if( amount == -1 )
        {
            m_warningCaption.text = LocalizationManager.GetLocalized( "SERVICE_ISNT_AVAILABLE_FOR_RAMP" );
            m_warningCaption.color = m_unavailableColor;
        }
        else if( amount == 0 )
        {
            m_warningCaption.text = LocalizationManager.GetLocalized( "NO_VEHICLES_ON_RAMP" );
            m_warningCaption.color = m_noVehicleColor;
        } else
        {
            m_warningCaption.text = LocalizationManager.GetLocalized( "VEHICLE_ON_RAMP" );
            m_warningCaption.color = m_readyColor;
        }
    }
}
