/*
 * Renegotiates a contract with new negotiated settings. CanBeDone asks
 * ContractsManager.CanRenegotiateContract and reports any refusal as blocker 12 with a money
 * message. Execute passes the id and settings to RenegotiateContract.
 */
using DrateLix.Utilities;

namespace DrateLix.Commands
{
	[System.Serializable]
	public class RenegotiateContractCommand : ICommand
	{
		NegotiatedSettings m_settings;
		private string m_flightId;

		public RenegotiateContractCommand(string flightId, NegotiatedSettings settings)
		{
			m_flightId = flightId;
			m_settings = settings;
		}

		public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
		{
			var manager = DependencyResolver.Get<ContractsManager>();
			if (!manager.CanRenegotiateContract(m_flightId))
			{
				reason = new CommandBlocker(12, "Not enough money");
				return false;
			}

			reason = CommandBlocker.NoBlockers;
			return true;
		}

		public void Execute(IBlackBoard board)
		{
			// The contract id is a string, so it is used as stored, with no blackboard remapping.
			DependencyResolver.Get<ContractsManager>().RenegotiateContract(m_flightId, m_settings);
		}

		public void UpdateData(IBlackBoard commandBoard) { }

		public override string ToString()
		{
			return "RENEGOTIATE " + m_flightId;
		}
	}
}
