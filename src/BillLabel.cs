/*
 * Shows one payment as a short-lived label whose background colour and sign come from the value,
 * with the category as the description; the object destroys itself five seconds after Awake.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class BillLabel : MonoBehaviour {
    [SerializeField]
    private Image m_backgroundImage;
    [SerializeField]
    private Color m_expenceBackgroundColor;
    [SerializeField]
    private Color m_incomeBackgroundColor;
    [SerializeField]
    private TMP_Text m_moneyText;
    [SerializeField]
    private TMP_Text m_descriptionText;

	public void SetPayment(float value, string category) {
        // Zero takes the income colour but gets no sign. For example, -1500 shows "-" before the
        // formatted 1500, on the expense colour.
        Color backgroundColor = value < 0 ? m_expenceBackgroundColor : m_incomeBackgroundColor;
        string sign = value > 0 ? "+" : value == 0 ? "" : "-";
        m_backgroundImage.color = backgroundColor;
        string gValue = StringFormatHelper.ConvertToMoneyFormat(Mathf.Abs(value),0);
        m_moneyText.text = sign + gValue;
		m_descriptionText.text = category;
    }

    void Awake() {
        Destroy(gameObject, 5.0f);
    }
}
