/*
 * Shows the supplier name, delivery time and contract-type icon for the contract that a supply
 * vehicle's delivery belongs to. UpdateView must be called before either button is used, since
 * both buttons read the stored strategy.
 */
using System;
using DrateLix.Game;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using SuppliesManagement;
using TMPro;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class SupplyVehicleInfoPanel : MonoBehaviour
{
  [SerializeField] private TMP_Text m_companyNameText = null;
  [SerializeField] private TMP_Text m_deliveryTimeText = null;
  [SerializeField] private Image m_contractTypeImage = null;
  [SerializeField] private Button m_managementButton = null;
  [SerializeField] private Button m_showFacilityButton = null;
  
  [SerializeField] private SpriteListObject m_contractTypes = null;

  private AirfieldStrategyStaff m_strategyStaff = null;
  private SupplyStrategy m_supplyStrategy = null;

  private void Start()
  {
    m_managementButton.onClick.AddListener(OpenManagement);
    m_showFacilityButton.onClick.AddListener(ShowFacility);
  }
  
  private void ShowFacility()
  {
    SHCamera.instance.GoTo(m_supplyStrategy.deliveryPart.facility.position);
  }

  /// <summary>
  /// Looks up the signed contract whose id matches the delivery's. With no signed contracts the
  /// labels are left unchanged. With contracts but no match, the name is cleared and a
  /// not-available message is shown.
  /// </summary>
  public void UpdateView(AirfieldStrategyStaff strategyStaff, SupplyStrategy supplyStrategy)
  {
    m_strategyStaff = strategyStaff;
    m_supplyStrategy = supplyStrategy;
    // Any exception during the lookup, such as missing data, is only logged, and the labels keep
    // whatever was set before it.
    try
    {
      var resourceContractManagerData = DependencyResolver.Get<ResourceContractManager>().GetData(supplyStrategy.deliveryPart.jobType);
      if (resourceContractManagerData.signedContracts.Count > 0)
      {
        var relevantContract = resourceContractManagerData.signedContracts.Find(x => x.id == m_supplyStrategy.deliveryPart.signedContractId);
        if (relevantContract != null)
        {
          // The icon is chosen by the contract type's enum name.
          m_contractTypeImage.sprite = m_contractTypes.GetSpriteForName(relevantContract.settings.type.ToString());
          m_companyNameText.text = relevantContract.settings.supplierName;
          // Two-digit hours and minutes separated by a literal colon, for example 02:05.
          m_deliveryTimeText.text = relevantContract.deliveryTime.ToString("hh':'mm");
        }
        else
        {
          m_companyNameText.text = string.Empty;
          m_deliveryTimeText.text = LocalizationManager.GetLocalized("NOT_AVAILABLE_MSG");
        }
      }
    }
    catch (Exception)
    {
      Debug.LogError("Something went wrong in SupplyVehicleInfoPanel");
    }
  }

  private void OpenManagement()
  {
    DependencyResolver.Get<UIController>().OpenResourceManagement(m_supplyStrategy.deliveryPart.jobType);
  }
}
