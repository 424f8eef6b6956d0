/*
 * Fills a small task entry: the icon looked up by name, a done mark, the description as tooltip
 * and the total progress as a number.
 */
using TMPro;
using UI;
using UnityEngine;
using UnityEngine.UI;

namespace UI {
public class TaskShortView : MonoBehaviour
{
    [SerializeField] Image m_icon;
    [SerializeField] Image m_done;
    [SerializeField] TMP_Text m_number;

    [SerializeField] ToolTipDescription m_toolTipDescription;
    [SerializeField] SpriteListObject m_taskIcons;

    public void ShowTask(ITask task) {
        m_icon.sprite = m_taskIcons.GetSpriteForName(task.iconPath);
        m_done.enabled = task.IsCompleted;
        m_toolTipDescription.title = task.description;
        m_number.text = task.totalProgress.ToString();
    }
}
}
