/*
 * Shows one airplane model's icon, looked up by name in the sprite cache, together with its count.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class FleetItemView : MonoBehaviour {

    [SerializeField]
    private Image m_icon;
    [SerializeField]
    private TMP_Text m_amountValue;

    public void ShowModel(string modelIcon, int amount)
    {
        m_icon.sprite = SpriteCache.GetSprite(modelIcon);
        m_amountValue.text = amount.ToString();
    }
}
