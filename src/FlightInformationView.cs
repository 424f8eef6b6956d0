using TMPro;
using UnityEngine;

/// <summary>
/// Text slots that AirlinerParkingContentLayout.UpdatePanel fills, with times formatted as "HH:mm".
/// </summary>
public class FlightInformationView : MonoBehaviour
{
    public TMP_Text flight;
    public TMP_Text aircraft;
    public TMP_Text eta;
    public TMP_Text sta;
    public TMP_Text etd;
    public TMP_Text std;
}
