/*
 * Exposes a report row's caption, value text and value colour as properties that read and write
 * two serialized TextMeshPro labels directly.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DailyReportTableCell : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI m_caption;

    [SerializeField]
    private TextMeshProUGUI m_value;

    public string caption
    {
        get => m_caption.text;
        set => m_caption.text = value;
    }

    public string value
    {
        get => m_value.text;
        set => m_value.text = value;
    }

    public Color valueColor
    {
        get => m_value.color;
        set => m_value.color = value;
    }
}
