/*
 * Fills the daily finance report. DataUpdated destroys the old rows, then adds one cell for each
 * daily expense and each daily income from the finance manager. It sums each list into its total
 * label and writes the player balance with an explicit sign. The Window overrides always allow
 * closing and do nothing when the status changes or the window closes.
 */
using DG.Tweening;
using DrateLix.Time;
using DrateLix.Utilities;
using TMPro;
using UnityEngine;

public class DailyReportWindow : Window
{
    [SerializeField]
    private GameObject m_tableCellObject;

    [SerializeField]
    private GameObject m_expencesTable;

    [SerializeField]
    private GameObject m_incomeTable;

    [SerializeField]
    private TextMeshProUGUI m_expencesTotalLabel;

    [SerializeField]
    private TextMeshProUGUI m_incomeTotalLabel;

    [SerializeField]
    private TextMeshProUGUI m_ballanceLabel;

    public void DataUpdated()
    {
        // Clean all previouse table cells up
        foreach (Transform child in m_incomeTable.transform)
        {
            // Destroy is deferred to the end of the frame, so the old rows remain children while
            // the new ones are added.
            Destroy(child.gameObject);
        }
        foreach (Transform child in m_expencesTable.transform)
        {
            Destroy(child.gameObject);
        }

        // Populate tables with new info
        FinanceManager financeManager = DependencyResolver.Get<FinanceManager>(true);
        Color redTextColor = new Color(208.0f / 255, 33.0f / 255, 5.0f / 255);
        Color greenTextColor = new Color(88.0f / 255, 236.0f / 255, 87.0f / 255);

        var totalExpences = 0.0f;
        foreach (var kvp in financeManager.dailyExpences)
        {
            CreateTableCell(kvp.Key.GetUIString(), kvp.Value, m_expencesTable, redTextColor);
            totalExpences += kvp.Value;
        }
        // The expense total always gets a leading minus; entries of 100 and 50 show the formatted
        // 150 with "-" in front.
        m_expencesTotalLabel.text = "-" + StringFormatHelper.ConvertToMoneyFormat(totalExpences, 0); 

        var totalIncome = 0.0f;
        foreach (var kvp in financeManager.dailyIncomes)
        {
            CreateTableCell(kvp.Key.GetUIString(), kvp.Value, m_incomeTable, greenTextColor);
            totalIncome += kvp.Value;
        }
        m_incomeTotalLabel.text = StringFormatHelper.ConvertToMoneyFormat(totalIncome, 0);

        // The balance is formatted from its absolute value and gets a minus only when negative;
        // Mathf.Sign returns 1 for zero, so zero shows no sign.
        string sign = Mathf.Sign(financeManager.playerBalance) == -1 ? "-" : "";
        m_ballanceLabel.text = sign + StringFormatHelper.ConvertToMoneyFormat(Mathf.Abs(financeManager.playerBalance), 0);
    }

    public override bool ShouldCloseWindow()
    {
        return true;
    }

    public override void WindowStatusChanged(bool isActive)
    {
    }

    public override void WindowWillBeClosed()
    {
    }

    private void CreateTableCell(string caption, float value, GameObject tableGameObject, Color valueTextColor)
    {
        // worldPositionStays is false so the new row takes its layout from the table's
        // RectTransform, not its prefab world position.
        var newCell = Instantiate(m_tableCellObject, tableGameObject.transform, false).GetComponent<DailyReportTableCell>();
        newCell.caption = caption;
        newCell.value = StringFormatHelper.ConvertToMoneyFormat(value, 0);
        newCell.valueColor = valueTextColor;
    }
}
