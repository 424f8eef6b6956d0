/*
 * Test driver for a baggage belt. It creates random luggage through a TransferableObjectsManager,
 * hands each piece to a BaggageClaimAnimator, and reacts to the animator's callbacks to give
 * luggage to pickup points shown as TextMesh labels. A label that is active means its point is
 * taken. A pickup point's id is its index in m_pickupPoints. Luggage added with a listener is
 * tracked in m_baggageListeners and moves through the pickup points. Luggage added without one
 * goes into m_generatedNumbers, and only RemoveRandomLuggage takes from there. SaveAnimatorState
 * and LoadAnimatorState take a snapshot of the object manager, the animator and copies of the
 * listeners, and restore them.
 */
using System;
using System.Collections.Generic;
using DrateLix;
using UnityEngine;

public class BaggageEmitter : MonoBehaviour, BaggageClaimAnimator.IDelegate
{
	void Awake()
	{
		if (m_animator != null)
		{
			m_animator.SetDelegate(this);
			for (Int32 index = 0; index < m_pickupPoints.Length; index++)
			{
				// Registers each point under its array index, so the ids the animator later uses
				// index m_pickupPoints directly.
				m_animator.AddPickupPoint(index, m_pickupPoints[index].transform.position);
			}
		}
	}

	// Start is called before the first frame update
	void Start()
	{
		
	}

	public void AddRandomLuggageWithListener()
	{
		if (m_animator == null)
		{
			Debug.LogWarning("no animator was set. exiting");
			return;
		}
		
		TransferableObject tempLuggage = GenerateRandomLuggage();
		if (tempLuggage != null)
		{
			// The listener is created before the animator gets the luggage, with no point and
			// canAssign false, until LuggageHasReachedTheBelt runs for its id.
			m_baggageListeners.Add(new BaggageListener(tempLuggage.entity.id));
			m_animator.AddLuggage(tempLuggage.gameObject, tempLuggage.entity.id);
		}
		else
		{
			Debug.LogWarning("Probabaly luggage prefabs aren't set");
		}
	}
	
	public void AddRandomLuggage()
	{
		if (m_animator == null)
		{
			Debug.LogWarning("no animator was set exiting");
			return;
		}
		
		TransferableObject tempLuggage = GenerateRandomLuggage();
		if (tempLuggage != null)
		{
			ulong id = tempLuggage.entity.id;
			m_animator.AddLuggage(tempLuggage.gameObject, id);
			m_generatedNumbers.Add(id);
		}
		else
		{
			Debug.LogWarning("Probabaly luggage prefabs aren't set");
		}
	}
	
	public void GeneratePassengerAndLuggage()
	{
		
	}
	
	private Vector3 GetSpawnPosition()
	{
		Vector3 spawnPosition = Vector3.zero;
		if (m_passengerSpawnPoint != null)
		{
			spawnPosition = m_passengerSpawnPoint.position;
		}
		else
		{
			spawnPosition = m_passengerSpawnPosition;
		}

		return spawnPosition;
	}

	public void RemoveRandomLuggage()
	{
		if (m_animator == null)
		{
			Debug.LogWarning("no animator was set exiting");
			return;
		}

		if (m_generatedNumbers.Count > 0)
		{
			// Picks a random list index. With 3 ids and a value of 0.5, (int)1.5 gives 1.
			Int32 key = (Int32)(m_generatedNumbers.Count * UnityEngine.Random.value);
			UInt64 id = m_generatedNumbers[key];
			
			GameObject luggage = m_animator.RemoveLuggage(id, true);
			// The id is dropped from the list even when the animator returns no object.
			m_generatedNumbers.Remove(id);
			if (luggage != null)
			{
				TransferableObject lObject = luggage.GetComponent<TransferableObject>();
				transferableObjectsManager.DestroyAndRemove(lObject, false);
			}
		}
		else
		{
			Debug.LogWarning("Probably nothing to remove");
		}
	}

	public void SaveAnimatorState()
	{
		m_saveData = new SaveData("BaggageTest", System.DateTime.Now);
		transferableObjectsManager.SaveGame(m_saveData);

		m_save = m_animator.Save();
		m_savedListeners = new List<BaggageListener>();
		// Each listener is copied, so later changes to the live listeners do not show up in the
		// snapshot.
		m_savedListeners.AddRange(m_baggageListeners.ConvertAll(CopyListener));
	}

	public void LoadAnimatorState()
	{
		transferableObjectsManager.PrepareToLoadGame();
		transferableObjectsManager.LoadGame(m_saveData);

		m_animator.Load(m_save);
		m_animator.StartBelt();
		
		m_baggageListeners.Clear();

		for (int index = 0; index < m_pickupPoints.Length; index++)
		{
			// Every label is hidden first, then only the points named by saved listeners are taken
			// again.
			m_pickupPoints[index].gameObject.SetActive(false);
		}

		for (int index = 0; index < m_savedListeners.Count; index++)
		{
			BaggageListener listener = m_savedListeners[index];
			if (listener.pickupPointId != -1)
			{
				OccupyPoint(listener.pickupPointId, listener);
			}
		}

		// Fresh copies go into the live list, so m_savedListeners stays unchanged and can be
		// loaded again.
		m_baggageListeners.AddRange(m_savedListeners.ConvertAll(CopyListener));
	}

	private static BaggageListener CopyListener(BaggageListener source)
	{
		BaggageListener copy = new BaggageListener(source.luggageId);
		copy.pickupPointId = source.pickupPointId;
		copy.canAssign = source.canAssign;
		return copy;
	}

	private TransferableObject GenerateRandomLuggage()
	{
		if (m_luggagePrefabs.Length == 0)
		{
			Debug.LogError("Could not generate luggage -> empty prefab list");
			return null;
		}
		
		// Same scaling as in RemoveRandomLuggage: the random value times the prefab count gives
		// the index.
		Int32 randomPrefabId = (Int32)(m_luggagePrefabs.Length * UnityEngine.Random.value);
		TransferableObject.TransferableObjectEntity entity = new TransferableObject.TransferableObjectEntity(
			m_luggagePrefabs[randomPrefabId].name,
			0,
			TransferableObjectType.Luggage);
					
		return transferableObjectsManager.CreateAndRegister(entity);
	}
	
	private void OccupyPoint(Int32 pickupPoint, BaggageListener listener)
	{
		if (listener != null)
		{
			listener.pickupPointId = pickupPoint;
			
			TextMesh mesh = m_pickupPoints[pickupPoint];
			m_pickupPoints[pickupPoint].gameObject.SetActive(true);

			mesh.text = "luggage: " + listener.luggageId.ToString();

			m_animator.AssignSlotForLuggage(pickupPoint, listener.luggageId, 1f);
			
			Debug.Log("Point was occuppied");
		}
		else
		{
			// A null listener means no waiting luggage took the point, so its label is hidden and
			// the point counts as free.
			m_pickupPoints[pickupPoint].gameObject.SetActive(false);
			Debug.Log("Point was freed");
		}
		
	}
	
	public void LuggageIsAboutToBeRemoved(ulong luggageId, GameObject luggage)
	{
		Debug.Log("Luggage " + luggageId + " will pass the point");
	}

	public void LuggageWillBeRemoved(ulong luggageId, GameObject luggage)
	{
		BaggageListener listener = m_baggageListeners.Find(x => x.luggageId == luggageId);
		if (listener != null)
		{
			Debug.Log("Luggage " + luggage + " has passed " + listener.pickupPointId);
			
			Int32 pickupPointId = listener.pickupPointId;
			Debug.Log("listener slot = " + listener.pickupPointId);
			if (listener.pickupPointId == pickupPointId)
			{
				transferableObjectsManager.DestroyAndRemove(luggage.GetComponent<TransferableObject>(), false);
				m_baggageListeners.Remove(listener);

				// The first listener whose luggage is on the belt but has no point takes the freed
				// point. If there is none, OccupyPoint receives null and frees it.
				BaggageListener freeListener = m_baggageListeners.Find(x => x.canAssign == true && x.pickupPointId == -1);
				
				
				if (pickupPointId != -1)
				{
					OccupyPoint(pickupPointId, freeListener);
				}
			}
		}
	}
	
	public void LuggageHasReachedTheBelt(ulong luggageId)
	{
		BaggageListener listener = m_baggageListeners.Find(x => x.luggageId == luggageId);
		if (listener != null)
		{
			listener.canAssign = true;
			
			for (Int32 index = 0; index < m_pickupPoints.Length; index++)
			{
				// The first hidden label counts as a free point. If all are shown, the listener
				// keeps -1 and waits for LuggageWillBeRemoved to free one.
				if (!m_pickupPoints[index].gameObject.activeSelf)
				{
					OccupyPoint(index, listener);
					Debug.Log("Luggage reached the belt " + luggageId + " assigned checkpoint " + index);
					return;
				}
			}
		}
		else
		{
			Debug.LogWarning("baggage has reached belt and we don't have any listener");
		}
	}

	public GameObject GetLuggage(ulong luggageId)
	{
		return ActorsManager.Get<TransferableObject>(luggageId).gameObject;
	}
	
	[SerializeField] private TextMesh [] m_pickupPoints;
	[SerializeField] private BaggageClaimAnimator m_animator;
	[SerializeField] private GameObject[] m_luggagePrefabs;

	[SerializeField] private Transform m_passengerSpawnPoint;
	[SerializeField] private Vector3 m_passengerSpawnPosition;

	private FlightData m_flightData;
	private List<UInt64> m_generatedNumbers = new List<UInt64>();
	TransferableObjectsManager transferableObjectsManager = new TransferableObjectsManager();

	private GlobalEntity m_save;
	private SaveData m_saveData;
	private List<BaggageListener> m_savedListeners;
	
	private List<BaggageListener> m_baggageListeners = new List<BaggageListener>();
	private class BaggageListener
	{
		public ulong luggageId;
		public Int32 pickupPointId;
		public bool canAssign;

		public BaggageListener(UInt64 luggageId)
		{
			this.luggageId = luggageId;
			// -1 means no pickup point is assigned.
			this.pickupPointId = -1;

			this.canAssign = false;
		}
	}
	
}
