/*
 * Shows a tier parameter either as a from-to pair with an arrow or as a single target value, and
 * sets the background width to the visible parts.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class TierParametersTransitionView : MonoBehaviour {

    [SerializeField]
    private RectTransform m_background;
    [SerializeField]
    private Image m_arrow;
    [SerializeField]
    private TMP_Text m_from;
    [SerializeField]
    private TMP_Text m_to;

    public void ShowFromTo(int from, int to)
    {
        m_arrow.gameObject.SetActive(true);
        m_from.gameObject.SetActive(true);
        m_from.text = from.ToString();
        m_to.text = to.ToString();
        // The width is the sum of the three rects' current widths, so 40 + 40 + 20 gives 100. The
        // height is left unchanged.
        Vector2 size = m_background.sizeDelta;
        size.x = m_to.rectTransform.sizeDelta.x
                    + m_from.rectTransform.sizeDelta.x
                    + m_arrow.rectTransform.sizeDelta.x;
        m_background.sizeDelta = size;
    }

    public void ShowTo(int to)
    {
        // The arrow and the from text are hidden, so the width comes from the target text alone.
        m_arrow.gameObject.SetActive(false);
        m_from.gameObject.SetActive(false);
        m_to.text = to.ToString();
        Vector2 size = m_background.sizeDelta;
        size.x = m_to.rectTransform.sizeDelta.x;
        m_background.sizeDelta = size;
    }
}
