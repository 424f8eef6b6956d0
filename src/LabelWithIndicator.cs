/*
 * Exposes a serialized TMP label's text as a string property.
 */
using UnityEngine;
using TMPro;

public class LabelWithIndicator : MonoBehaviour
{
    [SerializeField] private TMP_Text m_label;

    public string label
    {
        get => m_label.text;
        set => m_label.text = value;
    }
}
