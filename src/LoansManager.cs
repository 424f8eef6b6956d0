/*
 * Keeps the player's signed loans, charges each one a fixed daily installment and reports every
 * change through loanHasBeenChanged. Sign credits the loan's size and schedules a TimeEvent at the
 * next occurrence of the loan's signing time of day. Each Payment then withdraws one installment
 * and decrements daysLeft, and either reschedules or removes the loan. The loans live in
 * LoansManagerEntity, the object written to save data, while the pending events are kept only in
 * memory. NewGame or LoadGame must run first, because they set the entity and resolve the price
 * list and finance manager.
 */
using System;
using System.Collections.Generic;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;

public class LoansManager : ISaveData
{
    [Serializable]
    public class LoansManagerEntity : GlobalEntity
    {
        public List<Loan> loans = new List<Loan>();
    }

    public enum ContractChangeType
    {
        Signed,
        Payment,
        Repayed,
        Finished
    }

	public Action<Loan, ContractChangeType> loanHasBeenChanged;
	
	/// <summary>
	/// Holds one pending payment event per loan id, so RepayLoan and PrepareToLoadGame can cancel
	/// it; it is not saved and Setup rebuilds it.
	/// </summary>
	private Dictionary<ulong, TimeEvent> m_paymentTimeEventByLoan = new Dictionary<ulong, TimeEvent>();
	
	private List<Loan> m_signedLoans => m_entity.loans;
	
	private FinanceManager m_financeManager;
	private PriceList m_priceList;
	
	private LoansManagerEntity m_entity;

	public float GetLoanMinValue()
	{
		return m_priceList.GetCurrentPrice(PriceList.Category.Loans, "LoanMinValue");
	}
	
	public float GetLoanMaxValue()
	{
		return m_priceList.GetCurrentPrice(PriceList.Category.Loans, "LoanMaxValue");
	}

	public float GetLoanBaseInterest()
	{
		return m_priceList.GetCurrentPrice(PriceList.Category.Loans, "LoanBaseInterest");
	}

	public int GetMaxLoanPeriodInDays()
	{
		return (int)Mathf.Round(m_priceList.GetCurrentPrice(PriceList.Category.Loans, "MaxLoanPeriodInDays"));
	}

	public float GetInterestForNewLoan()
	{
		// The base rate plus two percentage points per loan already held: a base of 0.05 with two
		// loans gives 0.05 + 4/100 = 0.09.
		return GetLoanBaseInterest() + (2 * GetLoansCount()) / 100f;
	}
	
	public float GetTotalInterestAmount(Loan loan)
	{
		return loan.initialLoanSize * (1 + loan.interest) - loan.initialLoanSize;
	}
	
	public float GetRepayAmount(Loan loan)
	{
		// The remaining debt is what the rest of the schedule would charge. A daily payment of 110
		// with 4 days left gives 440, so repaying early saves no interest.
		return GetDailyPayment(loan) * loan.daysLeft;
	}

	public float GetDailyPayment(Loan loan)
	{
		// The total owed, size plus interest, is split evenly over the original term: 1000 at 0.1
		// over 10 days gives 110 per day.
		return loan.initialLoanSize * (1 + loan.interest) / loan.initialDaysAmount;
	}

	private void Setup()
	{
		m_priceList = DependencyResolver.Get<PriceList>();
		m_financeManager = DependencyResolver.Get<FinanceManager>();

		foreach (var loan in m_signedLoans)
		{
			SetupNextPayment(loan);
		}
	}
	
	private void SetupNextPayment(Loan loan)
	{
		TimeSpan signTime = loan.signDateTime.TimeOfDay;

		DateTime firstPaymentTime = TimeManager.Now.Date.AddTicks(signTime.Ticks);
		// When the signing time is exactly now, the payment moves to tomorrow, so a fresh loan
		// first pays one day after signing.
		if (TimeManager.Now >= firstPaymentTime)
		{
			firstPaymentTime = firstPaymentTime.AddDays(1);
		}

		TimeEvent timeEvent = new TimeEvent(firstPaymentTime, loan, Payment);
		m_paymentTimeEventByLoan[loan.id] = timeEvent;
		TimeManager.AddTimeEvent(timeEvent);
	}

	private void Payment(TimeEvent timeEvent)
	{
		Loan loan = timeEvent.userData as Loan;
		
		// Dropped before any reschedule, since SetupNextPayment stores a new event under the same
		// id.
		m_paymentTimeEventByLoan.Remove(loan.id);

		m_financeManager.WithdrawFunds(GetDailyPayment(loan), FinanceManager.ExpenceCategory.Loans);

		loan.daysLeft--;
		loanHasBeenChanged?.Invoke(loan, ContractChangeType.Payment);
		if (loan.daysLeft == 0)
		{
			RemoveLoan(loan);
		}
		else
		{
			SetupNextPayment(loan);
		}
	}
	
	public void Sign(Loan loan)
	{
		SoundManager.mainAudio.PlaySound("Play_UI_Scribble");
		
		m_entity.loans.Add(loan);
		// Stamps the signing time from which every later payment time is derived.
		loan.Sign(TimeManager.Now);
		
		m_financeManager.AddFunds(loan.initialLoanSize,
			FinanceManager.IncomeCategory.Loans,
			LocalizationManager.GetLocalized("NEW_LOAN_INCOME_STRING"));
		loanHasBeenChanged?.Invoke(loan, ContractChangeType.Signed);
		
		SetupNextPayment(loan);
	}
	
	public void RepayLoan(Loan loan)
	{
		// The loan must have a pending event, or the dictionary indexer throws.
		TimeManager.RemoveTimeEvent(m_paymentTimeEventByLoan[loan.id]);
		m_paymentTimeEventByLoan.Remove(loan.id);
		m_entity.loans.RemoveAll(l => l.id == loan.id);
		// The amount is computed after the loan leaves the list but from its unchanged daysLeft,
		// so the charge equals the full remaining schedule.
		m_financeManager.WithdrawFunds(GetRepayAmount(loan), FinanceManager.ExpenceCategory.Loans);
		loanHasBeenChanged?.Invoke(loan, ContractChangeType.Repayed);
	}
	
	private void RemoveLoan(Loan loan)
	{
		m_entity.loans.Remove(loan);
		loanHasBeenChanged?.Invoke(loan, ContractChangeType.Finished);
	}

	public void NewGame(GameSetup gameSetup)
	{
		m_entity = new LoansManagerEntity();
		Setup();
	}
	
	public int GetLoansCount()
	{
		return m_signedLoans.Count;
	}
	
	public Loan Get(int index)
	{
		return m_signedLoans[index];
	}

	public void NewGameLoaded(GameSetup gameSetup)
	{
	}

	public void SaveGame(SaveData saveData)
	{
		saveData.loansManagerEntity = m_entity;
	}

	public void PrepareToLoadGame()
	{
		// Clears the current loans and cancels their events, so a loaded game is not charged for
		// the previous session's loans.
		m_signedLoans.Clear();
        foreach (var timeEvent in m_paymentTimeEventByLoan)
        {
            TimeManager.RemoveTimeEvent(timeEvent.Value);
        }
		m_paymentTimeEventByLoan.Clear();
	}

	public void LoadGame(SaveData saveData)
	{
		m_entity = saveData.loansManagerEntity;
		Setup();
	}

	public void Loaded(SaveData saveData)
	{
	}

	public float GetTotalLoansAmount()
	{
		float result = 0;
		foreach (var loan in m_signedLoans)
		{
			result += loan.initialLoanSize;
		}

		return result;
	}

	public float GetTotalRemainingAmount()
	{
		float result = 0;
		foreach (var loan in m_signedLoans)
		{
			result += GetRepayAmount(loan);
		}

		return result;
	}

	public float GetTotalDailyPayment()
	{
		float result = 0;
		foreach (var loan in m_signedLoans)
		{
			result += GetDailyPayment(loan);
		}

		return result;
	}
}
