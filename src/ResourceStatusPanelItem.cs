/*
 * One row of the resource status list: UpdateView writes the status title, amount and per-unit
 * rate as text, and WillBeHidden does nothing.
 */
using DrateLix.Game.Buildings;
using TMPro;
using UnityEngine;

public class ResourceStatusPanelItem : MonoBehaviour, IScrollItem
{
    [SerializeField]
    TMP_Text m_status;
    [SerializeField]
    TMP_Text m_amount;
    [SerializeField]
    TMP_Text m_priceModifier;

    public void UpdateView(JobType jobType, float perUnitRate, string statusTitle, int amount)
    {
        m_status.text = statusTitle;
        m_amount.text = amount.ToString();
        m_priceModifier.text = perUnitRate.ToString();
    }

    public void WillBeHidden()
    {

    }
}
