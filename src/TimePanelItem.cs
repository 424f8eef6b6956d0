/*
 * Pairs a speed type with the Button on the same object, which the time panel uses.
 */
using DrateLix.Time;
using UnityEngine;
using UnityEngine.UI;

public class TimePanelItem : MonoBehaviour
{
    public SpeedType speedType;

    [HideInInspector]
    public Button button;

    void Awake()
    {
        button = GetComponent<Button>();
    }
}
