/*
 * Holds serialized references to a progress image and a state text label.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class FacilityAgentProgress : MonoBehaviour
{
    [SerializeField]
    private Image progress;
    [SerializeField]
    private TMP_Text stateDescription;
}
