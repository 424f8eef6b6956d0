/*
 * One row of the scrolling loan list, showing a loan's number, size, remaining debt, daily
 * payment, interest and a live countdown to its last payment. The list fills the row through
 * UpdateView. While the row is enabled, it redraws when LoansManager reports a change to the same
 * loan and refreshes the countdown on every UnityUpdate tick.
 */
using System;
using DrateLix.Utilities;
using UnityEngine;
using DrateLix.Time;
using TMPro;

public class LoanItemView : MonoBehaviour, IUnityUpdate, IScrollItem
{
	[SerializeField] private TMP_Text m_loanNumber;
	[SerializeField] private TMP_Text m_loanSize;
	[SerializeField] private TMP_Text m_remaining;
	[SerializeField] private TMP_Text dailyPay;
	[SerializeField] private TMP_Text m_interest;
	[SerializeField] private TMP_Text m_deadline;
	
	public Loan loan;
	private int m_index;
	
	private LoansManager m_loansManager;

	private void Awake()
	{
		// Resolved in Awake because OnEnable, which Unity runs after Awake, subscribes to this
		// manager's event.
		m_loansManager = DependencyResolver.Get<LoansManager>();
	}

	private void OnDestroy()
	{
	}

	private void OnEnable()
	{
		ObserversManager<IUnityUpdate>.Add(this);
		m_loansManager.loanHasBeenChanged += LoanHasBeenChanged;
	}

	private void OnDisable()
	{
		ObserversManager<IUnityUpdate>.Remove(this);
		m_loansManager.loanHasBeenChanged -= LoanHasBeenChanged;
	}

	private void LoanHasBeenChanged(Loan loan, LoansManager.ContractChangeType changeType)
	{
		// Reference comparison: rows are reused by the scroll list, so events for other loans are
		// ignored.
		if (this.loan == loan)
		{
			UpdateView(loan, m_index);
		}
	}

	public void UpdateView(Loan loan, int index)
	{
		this.loan = loan;
		m_index = index;
		// The index is zero-based and is shown one-based.
		m_loanNumber.text = (index + 1).ToString();
		m_loanSize.text = StringFormatHelper.ConvertToMoneyFormat(loan.initialLoanSize, out var _);
		m_remaining.text = StringFormatHelper.ConvertToMoneyFormat(m_loansManager.GetRepayAmount(loan), out var _);
		dailyPay.text = StringFormatHelper.ConvertToMoneyFormat(m_loansManager.GetDailyPayment(loan), out var _);
		// Interest is stored as a fraction, so 0.05 is shown as 5.
		m_interest.text = string.Format(LocalizationManager.GetLocalized("LOAN_INTEREST_STRING"), loan.interest * 100);
		
		UpdateTimeLeft();
	}

	public void UnityUpdate()
	{
		UpdateTimeLeft();
	}

	private void UpdateTimeLeft()
	{
		// An unsigned loan keeps the default sign date and has no schedule to count down.
		if (loan.signDateTime.Equals(DateTime.MinValue))
		{
			return;
		}
		
		TimeSpan signTime = loan.signDateTime.TimeOfDay;

		// Payments fall daily at the time of day the loan was signed, so the next one is today at
		// that time, or tomorrow if that time has already passed.
		DateTime firstPaymentTime = TimeManager.Now.Date.AddTicks(signTime.Ticks);
		if (firstPaymentTime <= TimeManager.Now)
		{
			firstPaymentTime = firstPaymentTime.AddDays(1);
		}

		// The last payment comes daysLeft - 1 days after the next one. For example, signed at
		// 10:00, now 12:00 with 3 days left: the next payment is tomorrow at 10:00, the last is 3
		// days from today at 10:00, and the countdown shows 2 days, 22 hours and 0 minutes.
		firstPaymentTime = firstPaymentTime.AddDays(loan.daysLeft - 1);

		TimeSpan t = firstPaymentTime - TimeManager.Now;
		
		m_deadline.text = string.Format(LocalizationManager.GetLocalized("LOAN_DEADLINE_STRING"), t.Days, t.Hours, t.Minutes);
	}

	public void WillBeHidden()
	{
	}
}
