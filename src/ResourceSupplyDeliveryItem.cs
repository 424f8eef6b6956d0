/*
 * Holds the text and progress image references for one resource delivery row.
 */
using TMPro;
using UnityEngine.UI;

public class ResourceSupplyDeliveryItem : UnityEngine.MonoBehaviour
{
    public TextMeshProUGUI deliveryAmount;

    public TextMeshProUGUI deliveryTime;

    public TextMeshProUGUI price;

    public Image progress;
}
