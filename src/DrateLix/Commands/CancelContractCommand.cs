/*
 * Cancels a contract by id through ContractsManager. CanBeDone blocks with code 1 when the id
 * finds no contract. Execute looks the contract up again, cancels it, refreshes the proposed
 * contracts and notifies every contract observer.
 */
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Commands
{
	[System.Serializable]
	public class CancelContractCommand : ICommand
	{
		private string m_flightId;

		public CancelContractCommand(string flightId)
		{
			m_flightId = flightId;
		}

		public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
		{
			var cont = DependencyResolver.Get<ContractsManager>().FindContractById(m_flightId);
			if (cont == null)
			{
				reason = new CommandBlocker(1, "Contract " + m_flightId + " not found");
				return false;
			}

			reason = CommandBlocker.NoBlockers;
			return true;
		}

		public void Execute(IBlackBoard board)
		{
			ContractsManager contractsManager = DependencyResolver.Get<ContractsManager>();
			Contract contract = contractsManager.FindContractById(m_flightId);
			if (contract != null)
			{
				contractsManager.CancelContract(contract);
				// After the cancellation, only contracts still in the proposed state have their
				// ScheduleLimitReached state re-evaluated.
				contractsManager.UpdateWithFilter(ContractsManager.SignableState.ScheduleLimitReached,
					(Contract x) => x.state == Contract.State.proposed);

				ObserversManager<ContractsManager.IContractsObserver>.ForEach(observer =>
				{
					observer.ContractCanceled(contract.contractId, contract.settings.companyName);
				});
			}
			else
			{
				// Reached when the contract is gone by the time Execute runs. Nothing changes and
				// no observer is called.
				Debug.LogError("Could not find contract with id " + m_flightId);
			}
		}

		public void UpdateData(IBlackBoard commandBoard) { }

		public override string ToString()
		{
			return "CANCEL " + m_flightId;
		}
	}
}
