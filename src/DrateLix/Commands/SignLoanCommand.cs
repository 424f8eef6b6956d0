/*
 * Signs a stored loan: CanBeDone always succeeds with no blocker, Execute passes the loan to
 * LoansManager.Sign, and UpdateData does nothing.
 */
using System;
using DrateLix.Utilities;

namespace DrateLix.Commands
{
    [Serializable]
    public class SignLoanCommand : ICommand
    {
        /// <summary>
        /// Held by reference and handed unchanged to the loans manager.
        /// </summary>
        public Loan m_loan;

        public SignLoanCommand(Loan loan)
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
            loansManager.Sign(m_loan);
        }

        public void UpdateData(IBlackBoard commandBoard)
        {
        }
    }
}
