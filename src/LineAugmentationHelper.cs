/*
 * Moves a label to sit below the mouse and fills it with a line length and cost, colouring the
 * cost by whether the player can afford it; Awake must cache the RectTransform before UpdateFor is
 * called.
 */
using TMPro;
using UnityEngine;

public class LineAugmentationHelper : MonoBehaviour
{
    [SerializeField] private string   m_format;
    [SerializeField] private TMP_Text m_text;
    [SerializeField] private string   m_enoughColorHex;
    [SerializeField] private string   m_notEnoughColorHex;
    [SerializeField] private float    yOffset = 40f;

    private RectTransform m_rectTransform;

    private void Awake()
    {
        m_rectTransform = (RectTransform)transform;
    }

    public void UpdateFor(Vector3 mousePosition, float length, float cost, bool enoughMoney)
    {
        // Shifts the label down by half its rect height plus yOffset, keeping it clear of the
        // cursor.
        mousePosition.y -= m_rectTransform.sizeDelta.y / 2f + yOffset;
        transform.position = mousePosition;

        var colorHex = enoughMoney ? m_enoughColorHex : m_notEnoughColorHex;
        // m_format must reference {0} for the length, {1} for the colour hex and {2} for the
        // money-formatted cost.
        m_text.text = string.Format(m_format, length, colorHex, StringFormatHelper.ConvertToMoneyFormat(cost, 0));
    }
}
