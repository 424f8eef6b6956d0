/*
 * Panel where the player picks a new loan's size and period with two sliders and previews its
 * terms before signing. Each opening creates a fresh unsigned Loan. Slider changes store a
 * position from 0 to 1, and UpdateLoanInfoPanel turns both positions into size, period and
 * interest and fills the texts through LoansManager's payment formulas. Accept wraps the loan in
 * SignLoanCommand and runs it only if the CommandManager check passes.
 */
using DrateLix.Commands;
using DrateLix.Utilities;
using UnityEngine;
using Slider = SuppliesManagement.Slider;
using TMPro;

public class NewLoanWindow : MonoBehaviour
{
	[SerializeField] private Slider m_loanSizeSlider;
	[SerializeField] private Slider m_loanPeriodSlider;
	[SerializeField] private TMP_Text m_loanAmountText;
	[SerializeField] private TMP_Text m_loanPeriodText;
	[SerializeField] private TMP_Text m_loanSize;
	[SerializeField] private TMP_Text m_interest;
	[SerializeField] private TMP_Text m_dailyPayment;
	[SerializeField] private TMP_Text m_deadline;
	
    private LoansManager m_loansManager;
    private Loan m_loan;
    private string m_interestFormat;
    private float m_loanSizeSliderValue;
    private float m_loanPeriodSliderValue;


    private void Awake()
    {
	    m_loansManager = DependencyResolver.Get<LoansManager>();
	    // Only Awake sets these, so the chosen positions carry over between openings and start at
	    // mid-range.
	    m_loanSizeSliderValue = 0.5f;
	    m_loanPeriodSliderValue = 0.5f;
	    // The label's design-time text is the format string, taking the rate as {0} and the total
	    // interest as {1}; it is read once, before the text is overwritten.
	    m_interestFormat = m_interest.text;
    }

    private void OnEnable()
    {
	    SoundManager.mainAudio.PlaySound("Play_WindowOpen");
	    
	    m_loan = new Loan();
	    UpdateView();
    }

    public void UpdateView()
    {
	    m_loanSizeSlider.step = (m_loansManager.GetLoanMinValue()/m_loansManager.GetLoanMaxValue()) / 10;
	    // Removing before adding keeps exactly one subscription, however often UpdateView runs.
	    m_loanSizeSlider.onValueChanged -= LoanSizeSliderOnValueChanged;
	    m_loanSizeSlider.onValueChanged += LoanSizeSliderOnValueChanged;
	    // This gives one-day steps across the range of 1 to max days: with a 30-day maximum the
	    // step is 1/29.
	    m_loanPeriodSlider.step = 1.0f / (m_loansManager.GetMaxLoanPeriodInDays()-1);
	    m_loanPeriodSlider.onValueChanged -= LoanPeriodSliderOnValueChanged;
	    m_loanPeriodSlider.onValueChanged += LoanPeriodSliderOnValueChanged;
	    UpdateLoanInfoPanel();
    }

    private void LoanSizeSliderOnValueChanged(float value)
    {
	    m_loanSizeSliderValue = value;
	    UpdateLoanInfoPanel();
    }
    
    private void LoanPeriodSliderOnValueChanged(float value)
    {
	    m_loanPeriodSliderValue = value;
	    UpdateLoanInfoPanel();
    }

    private void UpdateLoanInfoPanel()
    {
	    // The size is linearly interpolated: with a min of 1000 and a max of 10000, position 0.5
	    // gives 5500.
	    m_loan.initialLoanSize = Mathf.Lerp(m_loansManager.GetLoanMinValue(), m_loansManager.GetLoanMaxValue(), m_loanSizeSliderValue);
	    // The rate counts the loans already held, so the preview prices this loan as one more
	    // loan.
	    m_loan.interest = m_loansManager.GetInterestForNewLoan();
	    m_loan.initialDaysAmount = (int)Mathf.Round(Mathf.Lerp(1,  m_loansManager.GetMaxLoanPeriodInDays(), m_loanPeriodSliderValue));
	    // daysLeft equals the full term, so GetRepayAmount below shows the whole amount owed.
	    m_loan.daysLeft = m_loan.initialDaysAmount;
	    
	    // Формирование строт для UI

	    m_loanAmountText.text = StringFormatHelper.ConvertToMoneyFormat(m_loan.initialLoanSize,out var _);
	    // The singular suffix is used only for a one-day period.
	    m_loanPeriodText.text = m_loan.initialDaysAmount.ToString() + (m_loan.initialDaysAmount == 1 
		    ? LocalizationManager.GetLocalized("LOAN_PERIOD_STRING") 
		    : LocalizationManager.GetLocalized("LOAN_PERIOD_STRING_2"));

	    m_loanSize.text = StringFormatHelper.ConvertToMoneyFormat(m_loansManager.GetRepayAmount(m_loan),out var _);
	    string totalInterest = StringFormatHelper.ConvertToMoneyFormat(m_loansManager.GetTotalInterestAmount(m_loan),out var _);

	    m_interest.text = string.Format(m_interestFormat, m_loan.interest * 100, totalInterest); 
	    m_dailyPayment.text = StringFormatHelper.ConvertToMoneyFormat(m_loansManager.GetDailyPayment(m_loan),out var _);
	    // The deadline row repeats the period text.
	    m_deadline.text = m_loanPeriodText.text;
    }

    public void Close()
    {
        SoundManager.mainAudio.PlaySound("Play_WindowClose");
        gameObject.SetActive(false);
    }

    public void Accept()
    {
	    SoundManager.mainAudio.PlaySound("Play_UI_Scribble");
	    CommandManager commandManager = DependencyResolver.Get<CommandManager>();

	    // The command takes the same Loan object the sliders edited; the next OnEnable replaces it
	    // with a new one.
	    ICommand command = new SignLoanCommand(m_loan);

	    CommandBlocker commandBlocker;
	    if (commandManager.CheckCommand(command, out commandBlocker))
	    {
	        commandManager.ExecuteCommand(command);
	    }        
    }
}
