/*
 * Sets or clears a relation between two entities in one group through ObjectLinker. Both ids are
 * remapped through the blackboard when executed. The relation status is kept as a raw ushort,
 * which Execute casts to RelationStatus to pick the action.
 */
using System;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.Serialization;

namespace DrateLix.Commands
{
	[Serializable]
	public class LinkObjectCommand : ICommand
	{
		private ulong fromId;
		private ulong toId;
		private int group;
		private ushort relationStatus;

		ObjectLinker.Mode fromMode;
		ObjectLinker.Mode toMode;

		public LinkObjectCommand(ulong fromId, ulong toId, int group, ushort relationStatus, ObjectLinker.Mode fromMode, ObjectLinker.Mode toMode)
		{
			this.fromId = fromId;
			this.toId = toId;
			this.group = group;
			this.relationStatus = relationStatus;
			this.fromMode = fromMode;
			this.toMode = toMode;
		}

		public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
		{
			reason = CommandBlocker.NoBlockers;
			return true;
		}

		public void Execute(IBlackBoard commandBoard)
		{
			var updatedFromId = commandBoard.GetUpdatedEntityId(fromId);
			var updatedToId = commandBoard.GetUpdatedEntityId(toId);

			// None removes the relation, then updates it with the status. Connected sets the
			// status in both directions, each with its own side's mode. Any other value throws
			// ArgumentOutOfRangeException.
			switch ((RelationStatus)relationStatus)
			{
				case RelationStatus.None:
					ObjectLinker.RemoveRelation(updatedFromId, updatedToId, group, true);
					ObjectLinker.Update(updatedFromId, updatedToId, group, relationStatus);
					break;
				case RelationStatus.Connected:
					ObjectLinker.SetRelationStatus(updatedFromId, updatedToId, group, relationStatus, fromMode, false);
					ObjectLinker.SetRelationStatus(updatedToId, updatedFromId, group, relationStatus, toMode, false);
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Stores the remapped ids, so ToString shows the current ones.
		/// </summary>
		public void UpdateData(IBlackBoard commandBoard)
		{
			fromId = commandBoard.GetUpdatedEntityId(fromId);
			toId = commandBoard.GetUpdatedEntityId(toId);
		}

		public override string ToString()
		{
			return $"LINK {fromId} => {toId} group {group} status {relationStatus}";
		}
	}
}
