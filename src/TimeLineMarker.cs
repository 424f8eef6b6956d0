/*
 * Shows a single integer as the marker's text label.
 */
using TMPro;
using UnityEngine;

public class TimeLineMarker : MonoBehaviour
{
    #region Serialized Fields

    [SerializeField]
    private TMP_Text m_numbers;

    #endregion

    public void SetLevel(int i)
    {
        m_numbers.text = i.ToString();
    }
}
