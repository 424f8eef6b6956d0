/*
 * Shows one purchasable vehicle type in a shop list: its count, price, capacity, salary and a
 * loading speed derived from load settings. ShowVehicle fills the labels and stores a callback,
 * and the hire button calls that callback with the settings name and true instead of issuing a
 * command itself.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Settings;

public class VehicleShopListItem : MonoBehaviour
{
    [SerializeField]
    private Button m_hireButton;
    [SerializeField]
    private TMP_Text m_currentNumber;
    [SerializeField]
    private TMP_Text m_price;
    [SerializeField]
    private Image m_icon;
    [SerializeField]
    private TMP_Text m_loadingSpeed;
    [SerializeField]
    private TMP_Text m_capacity;
    [SerializeField]
    private TMP_Text m_salary;

    private Action<string, bool> m_vehicleNumberChanged;
    private string m_settingsId;

    private void Awake()
    {
        m_hireButton.onClick.AddListener(OnVehicleAdded);
    }

    public void ShowVehicle(StaffSettings staffSettings, float salary, LoadActor.Settings? loadSettings, int count, float currentlyMoney, Action<string, bool> vehicleNumberChanged)
    {
        m_currentNumber.text = count.ToString();
        // Hiring is enabled only when the current money covers the cost, counting an exact match.
        m_hireButton.interactable = currentlyMoney >= staffSettings.cost;
        m_price.text = staffSettings.cost.ToString();
        // The value is the reciprocal of the summed intervals, then halved; for example, take 1
        // and give 1 give 1 / 2 / 2 = 0.25. Without load settings it shows "N/A".
        m_loadingSpeed.text = loadSettings != null ? string.Format("{0:0.##}", 1 / (loadSettings.Value.takeInterval + loadSettings.Value.giveInterval) / 2) : "N/A";
        m_capacity.text = staffSettings.capacity.ToString();
        m_icon.sprite = SpriteCache.GetSprite(staffSettings.iconFileName);

        m_vehicleNumberChanged = vehicleNumberChanged;
        m_salary.text = StringFormatHelper.ConvertToMoneyFormat(salary, 2); 
        m_settingsId = staffSettings.name;
    }

    private void OnVehicleAdded()
    {
        m_vehicleNumberChanged?.Invoke(m_settingsId, true);
    }
}
