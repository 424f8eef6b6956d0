/*
 * Moves a placed building to a new snapped position and rotation through ConstructionManager, and
 * offers static helpers that price buildings. Execute resolves the entity id through the
 * blackboard and rebuilds the pick ray from the stored origin and direction. It then records the
 * move and wraps MoveObject between WillBeMoved and WasMoved on the object's editor. Vectors are
 * held as SerializableVector3 so the command can be serialized.
 */
using DrateLix.Game;
using DrateLix.Structures;
using DrateLix.Utilities;
using System;
using UnityEngine;
using static Settings.BuildingsSettingsCommon;

namespace DrateLix.Commands
{
	[System.Serializable]
	public class MoveCommand : ICommand
	{
		SerializableVector3 m_position;
		SerializableVector3 m_snappedPosition;
		SerializableVector3 m_origin;
		SerializableVector3 m_direction;
		float m_rotation;

		private ulong m_entityId;
		private string m_upgradeSettingsId;

		public MoveCommand(ulong entityId, Vector3 position, Vector3 snappedPosition, Vector3 origin, Vector3 direction, float rotation)
		{
			m_entityId = entityId;
			m_position = position;
			m_snappedPosition = snappedPosition;
			m_rotation = rotation;
			m_origin = origin;
			m_direction = direction;
		}

		public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
		{
			reason = CommandBlocker.NoBlockers;
			return true;
		}

		/// <summary>
		/// This should be called on speedup so commands will be replayed and entitiy will be resolved at the right id
		/// </summary>
		public void Execute(IBlackBoard commandBoard)
		{
			var entityId = commandBoard.GetUpdatedEntityId(m_entityId);

			var manager = DependencyResolver.Get<ConstructionManager>();
			ObjectEditor objectEditor = manager.GetObjectEditor(entityId);
			if (objectEditor != null)
			{
				objectEditor.WillBeMoved();

				Ray pickRay = new Ray(m_origin, m_direction);
				// Rebuilds the press input from the snapped position and the ray recorded when the
				// command was created.
				InputManager.WorldInput whereObjectWasPressedOn = new InputManager.WorldInput(m_snappedPosition, pickRay, true);
				DependencyResolver.Get<StatisticsManager>().BuildingMoved(objectEditor.entity.settingsId);
				manager.MoveObject(entityId, whereObjectWasPressedOn, m_snappedPosition, m_rotation, m_upgradeSettingsId);
				objectEditor.WasMoved();
			}
			else
			{
				Debug.LogError(string.Format("failed moving object. no objectEditor for entityId {0}", m_entityId));
			}
		}

		/// <summary>
		/// Gives the price of turning one item into another. For example, a target costing 500 and
		/// a source selling for 200 gives 300, and an unknown source sells for 0.
		/// </summary>
		public static float GetPrice(string fromSettingsId, string toSettingsId)
		{
			return GetPriceFor(toSettingsId) - GetSellingPrice(fromSettingsId);
		}

		private static float GetSellingPrice(string itemName)
		{
			ConstructionManager manager = DependencyResolver.Get<ConstructionManager>();
			if (manager.buildingSettings.TryGetValue(itemName, out var settings))
			{
				return settings.sellingPrice * DependencyResolver.Get<PriceList>().GetDiscountCoefficient(PriceList.Category.Price, settings.name);
			}
			return 0;
		}

		/// <summary>
		/// The price tier is the current count of that building clamped to 0..MaxPricesCount-1, so
		/// once the count reaches the last tier the last price entry is used. Building settings are
		/// tried before decoration settings.
		/// </summary>
		public static float GetPriceFor(string itemName)
		{
			ConstructionManager manager = DependencyResolver.Get<ConstructionManager>();
			int count = DependencyResolver.Get<StatisticsManager>().BuildingCount(itemName);
			count = Mathf.Clamp(count, 0, MaxPricesCount - 1);
			if (manager.buildingSettings.TryGetValue(itemName, out var settings))
			{
				return settings.prices[count] * DependencyResolver.Get<PriceList>().GetDiscountCoefficient(PriceList.Category.Price, itemName);
			}
			if (manager.decorationSettings.TryGetValue(itemName, out settings))
			{
				return settings.prices[count] * DependencyResolver.Get<PriceList>().GetDiscountCoefficient(PriceList.Category.Price, itemName);
			}
			Debug.Log("Cannot get building settings for " + itemName);
			// An unknown id is priced at float.MaxValue instead of throwing.
			return float.MaxValue;
		}

		public void UpdateData(IBlackBoard commandBoard)
		{
			m_entityId = commandBoard.GetUpdatedEntityId(m_entityId);
		}

		public override string ToString()
		{
			return string.Format("MOVE {0}", m_entityId);
		}
	}
}
