/*
 * Defines the commands that sign, change and cancel resource contracts, plus the serialized
 * contract entity. Each command follows the ICommand pattern. CanBeDone validates its arguments
 * before anything runs, and Execute applies the change through the ResourceContractManager data
 * for the command's job type. UpdateData replaces a stored contract id with whatever the
 * blackboard currently maps it to, and Execute does the same before use. Signing creates a new
 * contract and reports its id back to the board with EntityCreated.
 */
using System;
using DrateLix.Commands;
using DrateLix.Utilities;
using UnityEngine;

namespace SuppliesManagement
{
	[Serializable]
	public class CancelContractCommand : ICommand
	{
		private ulong m_сontractId;

		private JobType m_jobType;

		public CancelContractCommand(ulong contractId, JobType jobType)
		{
			this.m_сontractId = contractId;
			this.m_jobType = jobType;
		}

		public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
		{
			// Cancelling checks no precondition here, so any contract id and job type passes.
			reason = CommandBlocker.NoBlockers;
			return true;
		}

		public void Execute(IBlackBoard commandBoard)
		{
			// The refreshed id is stored back in the field, so a later refresh starts from the
			// mapped value.
			this.m_сontractId = commandBoard.GetUpdatedEntityId(this.m_сontractId);
			DependencyResolver.Get<ResourceContractManager>(true).GetData(this.m_jobType).Cancel(this.m_сontractId);
		}

		public void UpdateData(IBlackBoard commandBoard)
		{
			this.m_сontractId = commandBoard.GetUpdatedEntityId(this.m_сontractId);
		}
	}

	[Serializable]
	public class ChangeContractCommand : ICommand
	{
		private TimeSpan m_newDeliveryTime;

		private ulong m_contractId;

		private JobType m_jobType;

		public ChangeContractCommand(ulong contractId, TimeSpan newDeliveryTime, JobType jobType)
		{
			this.m_contractId = contractId;
			this.m_newDeliveryTime = newDeliveryTime;
			this.m_jobType = jobType;
		}

		public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
		{
			// Accepts a time of day in [0, 24h). For example, 23:59 passes, while exactly one day
			// or -1 minute is rejected with WrongState.
			if (this.m_newDeliveryTime < TimeSpan.Zero || this.m_newDeliveryTime >= TimeSpan.FromDays(1.0))
			{
				reason = new CommandBlocker(CommandBlocker.Reason.WrongState, string.Format("wrong argument {0} should be in range [0, 24) ", this.m_newDeliveryTime));
				return false;
			}
			reason = CommandBlocker.NoBlockers;
			return true;
		}

		public void Execute(IBlackBoard commandBoard)
		{
			this.m_contractId = commandBoard.GetUpdatedEntityId(this.m_contractId);
			DependencyResolver.Get<ResourceContractManager>(true).GetData(this.m_jobType).Change(this.m_contractId, this.m_newDeliveryTime);
		}

		public void UpdateData(IBlackBoard commandBoard)
		{
			this.m_contractId = commandBoard.GetUpdatedEntityId(this.m_contractId);
		}
	}

	[Serializable]
	public class SignContractCommand : ICommand
	{
		private string m_settingsId;

		private float m_amount;

		private TimeSpan m_deliveryTime;

		private JobType m_jobType;

		public SignContractCommand(string settingsId, float amount, TimeSpan deliveryTime, JobType jobType)
		{
			this.m_jobType = jobType;
			this.m_settingsId = settingsId;
			this.m_amount = amount;
			this.m_deliveryTime = deliveryTime;
		}

		public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
		{
			if (this.m_deliveryTime < TimeSpan.Zero || this.m_deliveryTime >= TimeSpan.FromDays(1.0))
			{
				reason = new CommandBlocker(CommandBlocker.Reason.WrongState, string.Format("wrong argument {0} should be in range [0, 24) ", this.m_deliveryTime));
				return false;
			}
			// Signing also needs a supply facility for this job type; without one, the command is
			// blocked as ObjectNotFound.
			if (!DependencyResolver.Get<ExternalRoadsLoader>(true).IsSupplyAvailableForJobType(this.m_jobType))
			{
				reason = new CommandBlocker(CommandBlocker.Reason.ObjectNotFound, "couldn't find a facility");
				return false;
			}
			reason = CommandBlocker.NoBlockers;
			return true;
		}

		public void Execute(IBlackBoard commandBoard)
		{
			ResourceContractManager.Data data = DependencyResolver.Get<ResourceContractManager>(true).GetData(this.m_jobType);
			DependencyResolver.Get<TrafficSystem.TrafficSystemManagerSystem>(true).RegenerateRoute();
			ulong item;
			data.Sign(this.m_settingsId, this.m_amount, this.m_deliveryTime, out item);
			// Sign outputs the new contract's id, and registering it with the board lets the board
			// map it for later commands.
			commandBoard.EntityCreated(item);
			// After signing, asks ContractsManager to update its state for any contract.
			DependencyResolver.Get<ContractsManager>(true).RequestContractStateUpdate(ContractsManager.SignableState.AnyContract, true);
		}

		/// <summary>
		/// There is nothing to refresh, because this command holds no entity id.
		/// </summary>
		public void UpdateData(IBlackBoard commandBoard)
		{
		}
	}

	[Serializable]
	public class ResourceContract : GlobalEntity
	{
		/// <summary>
		/// Marked NonSerialized, so saved data keeps only settingsId and not this object.
		/// </summary>
		[NonSerialized]
		public ResourceContractSettings settings;

		public ResourceContract.Status status;

		public float amount;

		public TimeSpan deliveryTime;

		public string settingsId;

		/// <summary>
		/// Unsigned is 0, so it is the default status of a new contract.
		/// </summary>
		public enum Status
		{
			Unsigned,

			Signed
		}
	}
}
