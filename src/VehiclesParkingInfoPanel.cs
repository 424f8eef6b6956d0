/*
 * Parking info panel that adds nothing to what it inherits from NoLayoutInfoPanel.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class VehiclesParkingInfoPanel : NoLayoutInfoPanel
{
}
