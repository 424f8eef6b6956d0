/*
 * Window that lists the player's loans with their totals and hosts the new-loan and repay panels.
 * It rebuilds the whole view on enable and on every loanHasBeenChanged event. The rows come from a
 * SmartScrollList that calls DataProvider to fill each visible row from LoansManager by index.
 * Close requests close an open panel before the window itself closes.
 */
using UnityEngine;
using UnityEngine.UI;
using DrateLix.Commands;
using DrateLix.Utilities;
using TMPro;

public class LoansWindow : Window, IObjectInfoWindow
{
	[SerializeField] private NewLoanWindow m_newLoanWindow;
	[SerializeField] private ReturnLoanWindow m_returnLoanWindow;
	
	[SerializeField] private GameObject m_noLoansPanel;
	[SerializeField] private GameObject m_loansPanel;
	[SerializeField] private GameObject m_totalInfoPanel;
	[SerializeField] private GameObject m_loansHeader;
	[SerializeField] private Button m_newLoanButton;
	[SerializeField] private LoanItemView m_loanItemPrefab;
	[SerializeField] private ScrollRect m_loansScrollRect;
	[SerializeField] private TMP_Text m_totalLoansAmount;
	[SerializeField] private TMP_Text m_totalRemainingAmount;
	[SerializeField] private TMP_Text m_totalDailyPayment;
	
	private SmartScrollList<LoanItemView> m_scrollHelper;
	private LoansManager m_loansManager;

	private void Awake()
	{
		m_loansManager = DependencyResolver.Get<LoansManager>();

		// Created once; rows are LoanItemView copies of the prefab that are filled on demand
		// through DataProvider.
		m_scrollHelper = new SmartScrollList<LoanItemView>(m_loansScrollRect, m_loanItemPrefab, DataProvider, SmartScrollList<LoanItemView>.Setup.Vertical);
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		UpdateView();
		m_loansManager.loanHasBeenChanged += LoanHasBeenChanged;
	}

	protected override void OnDisable()
	{
		base.OnDisable();
		m_loansManager.loanHasBeenChanged -= LoanHasBeenChanged;
	}
	
	private void DataProvider(int index, LoanItemView item)
	{
		// The index is the loan's position in LoansManager's list and also becomes the row's
		// displayed number.
		item.UpdateView(m_loansManager.Get(index), index);
	}
	
	private void LoanHasBeenChanged(Loan loan, LoansManager.ContractChangeType contractChangeType)
	{
		UpdateView();
	}
	
	private void UpdateView()
	{
		// With no loans, only the empty-state panel shows and the list, totals and header are
		// hidden.
		m_noLoansPanel.SetActive(m_loansManager.GetLoansCount() == 0);
		m_loansPanel.SetActive(m_loansManager.GetLoansCount() != 0);
		m_totalInfoPanel.SetActive(m_loansManager.GetLoansCount() != 0);
		m_loansHeader.SetActive(m_loansManager.GetLoansCount() != 0);
		// The count is set before refreshing so that visible rows are refilled against the current
		// number of loans.
		m_scrollHelper.SetCount(m_loansManager.GetLoansCount());
		m_scrollHelper.UpdateVisibleItems();
		m_totalLoansAmount.text = StringFormatHelper.ConvertToMoneyFormat(m_loansManager.GetTotalLoansAmount(), out var _);
		m_totalRemainingAmount.text = StringFormatHelper.ConvertToMoneyFormat(m_loansManager.GetTotalRemainingAmount(), out var _);
		m_totalDailyPayment.text = StringFormatHelper.ConvertToMoneyFormat(m_loansManager.GetTotalDailyPayment(), out var _);
	}

	/// <summary>
	/// Returns false while a panel is open. The first request closes the new-loan panel, the next
	/// closes the repay panel, and the window closes only when neither is open.
	/// </summary>
	public override bool ShouldCloseWindow()
	{
		if (m_newLoanWindow.gameObject.activeSelf)
		{
			CloseNewLoanWindow();
			
			return false;
		}
		
		if (m_returnLoanWindow.gameObject.activeSelf)
		{
			m_returnLoanWindow.Close();
			
			return false;
		}

		return true;
	}

	public void OpenNewLoanWindow()
	{
		// The button stays disabled while the panel is open; CloseNewLoanWindow turns it back on.
		m_newLoanButton.interactable = false;
		m_newLoanWindow.gameObject.SetActive(true);
	}

	public void CloseNewLoanWindow()
	{
		m_newLoanButton.interactable = true;
		m_newLoanWindow.Close();
	}

	public void OpenReturnLoanWindow(LoanItemView loanItemView)
	{
		// Activating first runs the panel's OnEnable, and then UpdateView fills it for the row's
		// loan.
		m_returnLoanWindow.gameObject.SetActive(true);
		m_returnLoanWindow.UpdateView(loanItemView.loan);
	}

	public void CloseReturnLoanWindow()
	{
		m_returnLoanWindow.Close();
	}

	public override void WindowStatusChanged(bool isActive)
	{
	}

	public override void WindowWillBeClosed() {}

	/// <summary>
	/// Accepts any object, so this window counts as showing info for everything.
	/// </summary>
	public bool ShowInfoFor(IClickableObject obj)
	{
		return true;
	}

	public bool IsShowingInfoFor(IClickableObject obj)
	{
		return true;
	}

	public bool isClosed => !gameObject.activeSelf;
}
