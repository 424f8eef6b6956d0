/*
 * Confirmation panel for repaying one loan early. It shows the loan's size, interest, daily
 * payment and remaining debt, plus a live countdown to its last payment. On Accept it runs
 * RepayLoanCommand if CommandManager allows it.
 */
using System;
using DrateLix.Commands;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;
using TMPro;

public class ReturnLoanWindow : MonoBehaviour, IUnityUpdate
{
	[SerializeField] private TMP_Text m_initialLoanSize;
	[SerializeField] private TMP_Text m_interest;
	[SerializeField] private TMP_Text m_deadline;
	[SerializeField] private TMP_Text m_dailyPay;
	[SerializeField] private TMP_Text m_remaining;
	
	public Loan loan;
	
	private LoansManager m_loansManager;

    private void Awake()
    {
	    m_loansManager = DependencyResolver.Get<LoansManager>();
	    // The update registration lasts from Awake to OnDestroy and does not follow the panel's
	    // enabled state.
	    ObserversManager<IUnityUpdate>.Add(this);
    }

    private void OnDestroy()
    {
	    ObserversManager<IUnityUpdate>.Remove(this);
    }

    private void OnEnable()
    {
	    SoundManager.mainAudio.PlaySound("Play_WindowOpen");
    }

    public void Close()
    {
	    SoundManager.mainAudio.PlaySound("Play_WindowClose");
	    gameObject.SetActive(false);
    }
	
	public void UpdateView(Loan loan)
	{
		// LoansWindow calls this right after activating the panel, and the countdown then reads
		// this field on every tick.
		this.loan = loan;
		m_initialLoanSize.text = StringFormatHelper.ConvertToMoneyFormat(loan.initialLoanSize, out var _);
        m_interest.text = string.Format(LocalizationManager.GetLocalized("LOAN_INTEREST_STRING"), loan.interest * 100);
        m_remaining.text = StringFormatHelper.ConvertToMoneyFormat(m_loansManager.GetRepayAmount(loan),out var _);
        m_dailyPay.text = StringFormatHelper.ConvertToMoneyFormat(m_loansManager.GetDailyPayment(loan),out var _);
		UpdateTimeLeft();
	}
	
	public void UnityUpdate()
	{
		UpdateTimeLeft();
	}

	private void UpdateTimeLeft()
	{
        TimeSpan signTime = loan.signDateTime.TimeOfDay;

        // Uses the same schedule as the list rows: the next payment is at the signing time of day,
        // today or tomorrow, and the last one comes daysLeft - 1 days after it.
        DateTime firstPaymentTime = TimeManager.Now.Date.AddTicks(signTime.Ticks);
        if (firstPaymentTime <= TimeManager.Now)
        {
            firstPaymentTime = firstPaymentTime.AddDays(1);
        }

        firstPaymentTime = firstPaymentTime.AddDays(loan.daysLeft - 1);

        TimeSpan t = firstPaymentTime - TimeManager.Now;
        
        m_deadline.text = string.Format(LocalizationManager.GetLocalized("LOAN_DEADLINE_STRING"), t.Days, t.Hours, t.Minutes);
	}

	public void Accept()
	{
        CommandManager commandManager = DependencyResolver.Get<CommandManager>();

        // Built for the loan passed to the last UpdateView.
        ICommand command = new RepayLoanCommand(loan);

        CommandBlocker commandBlocker;
        if (commandManager.CheckCommand(command, out commandBlocker))
        {
            commandManager.ExecuteCommand(command);
        }
    }
}
