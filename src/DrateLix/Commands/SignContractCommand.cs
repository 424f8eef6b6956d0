using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Commands
{
	[System.Serializable]
	public class SignContractCommand : ICommand
	{
		NegotiatedSettings m_settings;
		private string m_contractId;

		public SignContractCommand(string flightId, NegotiatedSettings settings)
		{
			m_contractId = flightId;
			m_settings = settings;
		}

		public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
		{
			var manager = DependencyResolver.Get<ContractsManager>();
			if (!manager.CanSignContract(m_contractId, m_settings))
			{
				// The message reads the contract's name when the id still resolves to a contract.
				var contract = manager.FindContractById(m_contractId);
				reason = new CommandBlocker(6, "requirements are not met for contract" + contract?.settings.name);
				return false;
			}

			reason = CommandBlocker.NoBlockers;
			return true;
		}

		public void Execute(IBlackBoard board)
		{
			ContractsManager contractsManager = DependencyResolver.Get<ContractsManager>();
			Contract contract = contractsManager.FindContractById(m_contractId);
			if (contract != null)
			{
				contractsManager.SignContract(contract, m_settings);
			}
			// The proposed contracts are refreshed even when the contract was not found. Observers
			// read this contract's ids, so they are told only when it was found.
			contractsManager.UpdateWithFilter(ContractsManager.SignableState.ScheduleLimitReached,
				(Contract x) => x.state == Contract.State.proposed);

			if (contract != null)
			{
				ObserversManager<ContractsManager.IContractsObserver>.ForEach(observer =>
				{
					observer.ContractSigned(contract.contractId, contract.settings.companyName);
				});
			}
		}

		public void UpdateData(IBlackBoard commandBoard) { }

		public override string ToString()
		{
			return "SIGN " + m_contractId;
		}
	}
}
