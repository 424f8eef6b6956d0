/*
 * Offers a LandPiece for purchase. ShowInfoForLand fills in the price text and description and
 * enables the button only when the price is at most the player's balance. While the panel is
 * registered as a finance observer, each balance change re-applies that rule. PurchaseLand sends a
 * PurchaseLandCommand: on success it closes the window, and when blocked it posts the blocker's
 * description. The actor-panel members are empty.
 */
using System.Collections.Generic;
using DrateLix.Commands;
using DrateLix.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LandPieceContentLayout : MonoBehaviour, ObjectWindow.IActorInfoPanel, FinanceManager.IFinancesObserver
{
    [SerializeField] private TextMeshProUGUI m_purchaseButtonText = default;
    [SerializeField] private TextMeshProUGUI m_landPieceDescription = default;
    [SerializeField] private Button          m_purchaseButton       = default;

    private LandPiece m_landPiece = default;

    public ObjectWindow objectWindow { get; set; }

    public bool ShouldShowLeftPanel(out float overridenWidth)
    {
        overridenWidth = -1f;
        return true;
    }

    public float GetRightPanelWidth()
    {
        return -1f;
    }

    public void ShowInfoForActor(Actor checkPoint)
    {
        
    }


    public void UpdatePanel()
    {
    }

    public void SubscribeForUpdate()
    {
        ObserversManager<FinanceManager.IFinancesObserver>.Add(this);
    }

    public void UnsubscribeFromUpdate()
    {
        ObserversManager<FinanceManager.IFinancesObserver>.Remove(this);
    }

    public void ParentWindowActiveStatusChanged(bool active)
    {
        
    }

    public void ShowInfoForLand(LandPiece landPiece)
    {
        // The second argument holds English text with a {0} slot, which is filled with the price
        // below.
        string landPurchaseText = LocalizationManager.GetLocalized("PURCHASE_LAND_BUTTON_TEXT", "Purchase land for <color=green>${0}</color>");
        m_purchaseButtonText.text = string.Format(landPurchaseText, landPiece.landSettings.price);
        
        m_landPieceDescription.text = landPiece.landSettings.description;

        FinanceManager financeManager = DependencyResolver.Get<FinanceManager>();
        // The comparison includes equality. For example, a price of 500 is buyable with a balance
        // of 500 but not with 499.5.
        m_purchaseButton.interactable = landPiece.landSettings.price <= financeManager.playerBalance;

        // Stored last; PurchaseLand and PlayerBalanceChanged both read it, so ShowInfoForLand must
        // run before either.
        m_landPiece = landPiece;
    }

    public void PurchaseLand()
    {
        TerrainManager.PurchaseLandCommand command = new TerrainManager.PurchaseLandCommand(m_landPiece.settingsId, false);
        CommandManager commandManager = DependencyResolver.Get<CommandManager>();

        if (commandManager.CheckCommand(command, out CommandBlocker blocker))
        {
            commandManager.ExecuteCommand(command);
            // The window closes only when the command passed its check; a blocked purchase leaves
            // it open.
            objectWindow.CloseWindow();
        }
        else
        {
            ScreenNotifications.Add(blocker.description);
        }
    }

    #region FinanceManager.IFinancesObserver

    /// <summary>
    /// Re-applies the affordability rule from ShowInfoForLand using the new balance in place of a
    /// fresh lookup.
    /// </summary>
    public void PlayerBalanceChanged(float newBalance)
    {
        m_purchaseButton.interactable = m_landPiece.landSettings.price <= newBalance;
    }

    public void PlayerRatingChanged(float newRating)
    {
        
    }

    public void WorkflowChanged(int workFlowCost, int currentWorkFlow)
    {
        
    }


    public void NewPaymentOrIncome(float value, string category, bool silent)
    {
        
    }


    #endregion
}
