/*
 * Renders one console scroll-list line, tinting its text by line type and showing a cursor image
 * only on the selected command line.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ConsoleLineView : MonoBehaviour, IScrollItem {
    public enum Type {
        Info,
        Warning,
        Error,
        Command,
        CommandSelected
    }
    [SerializeField]
    private Color commandHistoryColor = new Color(255.0f / 255.0f, 255.0f / 255.0f, 255.0f / 255.0f, 200.0f / 255.0f);
    [SerializeField]
    private Color outputLogInfoColor = new Color(128.0f / 255.0f, 128.0f / 255.0f, 128.0f / 255.0f, 200.0f / 255.0f);
    [SerializeField]
    private Color outputLogWarningColor = new Color(225.0f / 255.0f, 225.0f / 255.0f, 0.0f / 255.0f, 200.0f / 255.0f);
    [SerializeField]
    private Color outputLogErrorColor = new Color(163.0f / 255.0f, 0.0f / 255.0f, 0.0f / 255.0f, 200.0f / 255.0f);
    [SerializeField]
    private TMP_Text m_text;
    [SerializeField]
    private Image m_cursor;

    public void Setup(Type lineType, string text) {
        m_text.text = text;
        m_text.color = GetColorForType(lineType);
        // Only CommandSelected enables the cursor; Command lines have none.
        m_cursor.enabled = lineType == Type.CommandSelected;
    }

    private Color GetColorForType(Type lineType) {
        switch (lineType) {
        case Type.Info:
            return outputLogInfoColor;
        case Type.Warning:
            return outputLogWarningColor;
        case Type.Error:
            return outputLogErrorColor;
        // Command and CommandSelected reach this branch and take the info colour.
        default:
            return outputLogInfoColor;
        }
    }

    public void WillBeHidden() {
    }
}
