/*
 * Repays a stored loan: CanBeDone always succeeds with no blocker, Execute passes the loan to
 * LoansManager.RepayLoan, and UpdateData does nothing.
 */
using System;
using DrateLix.Utilities;

namespace DrateLix.Commands
{
    [Serializable]
    public class RepayLoanCommand : ICommand
    {
        /// <summary>
        /// Held by reference and handed unchanged to the loans manager.
        /// </summary>
        public Loan m_loan;

        public RepayLoanCommand(Loan loan)
        {
            m_loan = loan;
        }

        public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
        {
            reason = CommandBlocker.NoBlockers;
            return true;
        }

        public void Execute(IBlackBoard commandBoard)
        {
            var loansManager = DependencyResolver.Get<LoansManager>();
            loansManager.RepayLoan(m_loan);
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
        }
    }
}
