/*
 * Holds the button and number label of one vehicle filter entry.
 */
using Settings;
using DrateLix.Commands;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class VehiclesFilterItem : MonoBehaviour
{
    public Button button;
    public TMP_Text number;
}
