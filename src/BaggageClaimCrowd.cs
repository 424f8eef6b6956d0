/*
 * Splits waiting passengers among a set of waiting spots and answers where each passenger should
 * stand. RecreateNodes builds one WaitingPointWithChildren per given position, ordered by distance
 * to an attraction point. ReservePosition picks one of these at random and remembers which one
 * holds each person id, so GetPersonPosition and FreePosition go straight to it. A spot holding
 * one person splits into a 3×3 grid of smaller spots when another arrives, and the split repeats
 * as more people come. Save and Loaded store each person as an index into the spot list, so the
 * spots must be rebuilt in the same order before loading.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class BaggageClaimCrowd : MonoBehaviour, ICrowd, ISavable
{
	public bool ReservePosition(ulong id)
	{
		bool reserveResult = false;
		
		// With no spots built, nothing is reserved and false is returned.
		if (m_subCrowds.Count == 0)
		{
			Debug.LogError("there is no place at all");
		}
		else
		{
			ICrowd tempCrowd = m_isEvenDistribution == true ? GetRandomSubCrowd() : GetExpDistributionSubCrowd();
			reserveResult = tempCrowd.ReservePosition(id);
			// The chosen spot is recorded even when its own reservation reports false. A second
			// reservation with the same id replaces the earlier record.
			m_personWaitingPoint[id] = tempCrowd;
		}

		return reserveResult; 
	}
	
    public bool GetPersonPosition(ulong id, out Vector3 position)
    {
		bool positionResult = false;
		if (m_personWaitingPoint.ContainsKey(id))
		{
			positionResult = m_personWaitingPoint[id].GetPersonPosition(id, out position);
		}
		else
		{
			position = Vector3.zero;
		}

		return positionResult;
	}

    public void FreePosition(ulong id)
    {
		if (m_personWaitingPoint.ContainsKey(id))
		{
			ICrowd tempCrowd = m_personWaitingPoint[id];
			// The record is removed before the spot is told, so the id is gone from this crowd
			// even if the spot finds no match.
			m_personWaitingPoint.Remove(id);
			
			tempCrowd.FreePosition(id);
		}
	}
	
	public string savableName { get { return "BaggageClaimCrowd"; } }

	public void Create()
	{
		
	}
	
	public GlobalEntity Save()
	{
		BaggageClaimCrowdEntity tempEntity = new BaggageClaimCrowdEntity();
		using (Dictionary<ulong,ICrowd>.Enumerator iterator = m_personWaitingPoint.GetEnumerator())
		{
			while (iterator.MoveNext())
			{
				KeyValuePair<UInt64,ICrowd> pair = iterator.Current;
				// `==` on the interface compares references. The index is the spot's position in
				// m_subCrowds, which matches m_savables because RecreateNodes adds each spot to
				// both lists.
				int index = m_subCrowds.FindIndex(x => x == pair.Value);
				tempEntity.personWaitingPoint[pair.Key] = index;
			}
		}
		
		foreach (ISavable savable in m_savables)
		{
			// Spot states are appended in m_savables order, so entry i belongs to spot i when
			// Loaded replays them.
			tempEntity.subCrowdsData.Add(savable.Save());
		}
		
		return tempEntity;
	}
	
	public void Load(GlobalEntity savedEntity)
	{
		
	}
	
	public void Loaded(GlobalEntity savedEntity)
	{
		// Loaded indexes m_subCrowds and m_savables directly, so it runs after the owner's EarlyInit
		// has built the same positions, in the same order, through RecreateNodes.
		BaggageClaimCrowdEntity tempEntity = savedEntity as BaggageClaimCrowdEntity;
		if (tempEntity != null)
		{
			foreach (KeyValuePair<UInt64,Int32> pair in tempEntity.personWaitingPoint)
			{
				// A stored index maps back to the spot at the same position in the rebuilt list.
				m_personWaitingPoint[pair.Key] = m_subCrowds[pair.Value];
			}
			
			for (Int32 index = 0; index < tempEntity.subCrowdsData.Count; index++)
			{
				GlobalEntity entity = tempEntity.subCrowdsData[index];
				m_savables[index].Load(entity);
			}
		}
	}

	public ISavableBehaviorPolicy behaviorPolicy { get { return ISavableBehaviorPolicy.Default; } }
	
	private void Start()
	{
	}
	
	/// <summary>
	/// The idea is that slots are not divided by pickup points rather they are ordered globally
	/// </summary>
	public void RecreateNodes(List<Vector3> positions, float cellSize)
	{
		m_state = new BaggageClaimCrowdEntity();
		Reset();
		
		Vector3 attraction = transform.position + m_centerOfAttraction;
		// Sorts the caller's list in place, nearest first, so index 0 is the spot closest to
		// transform.position + m_centerOfAttraction.
		positions.Sort((x, y) => Vector3.Distance(x, attraction).CompareTo(Vector3.Distance(y, attraction)));
		
		foreach (Vector3 point in positions)
		{
			// All top-level spots share the one cellSize, which is the side of the 3×3 grid a spot
			// becomes when it splits.
			WaitingPointWithChildren children = new WaitingPointWithChildren(point, cellSize);

			m_subCrowds.Add(children);
			m_savables.Add(children);
		}
	}

	private void Reset()
	{
		m_subCrowds.Clear();
		m_savables.Clear();

		// Clearing the map drops every reservation, because the spots they pointed to have been
		// thrown away.
		m_personWaitingPoint.Clear();
	}

	private void OnDrawGizmos()
	{
		if (m_showGizmos)
		{
			Gizmos.color = Color.cyan;
			// Marks the attraction point that RecreateNodes uses to order the spots.
			Gizmos.DrawCube(transform.position + m_centerOfAttraction, Vector3.one * 0.1f);
		}
	}

	private ICrowd GetExpDistributionSubCrowd()
	{
		// Returns the same uniform pick as GetRandomSubCrowd, so both values of
		// m_isEvenDistribution behave alike.
		return GetRandomSubCrowd();
	}
	
	private ICrowd GetRandomSubCrowd()
	{
		// Maps a value in [0,1) onto an index. With 4 spots and a value of 0.6, floor(2.4) gives
		// index 2.
		int id = Mathf.FloorToInt(UnityEngine.Random.value * m_subCrowds.Count);
		return m_subCrowds[id];
	}
	
	[SerializeField] private bool m_showGizmos;
	[SerializeField] private bool m_isEvenDistribution;
	[SerializeField] private Vector3 m_centerOfAttraction;
	
	private BaggageClaimCrowdEntity m_state;
	
	private Dictionary<ulong, ICrowd> m_personWaitingPoint = new Dictionary<ulong, ICrowd>();
	private List<ICrowd> m_subCrowds = new List<ICrowd>(); // aggregation... basicly array of slots
	private List<ISavable> m_savables = new List<ISavable>();
	
	[Serializable]
	private class BaggageClaimCrowdEntity : GlobalEntity
	{
		/// <summary>
		/// Maps a person id to the index of its spot in m_subCrowds.
		/// </summary>
		public Dictionary<UInt64, Int32> personWaitingPoint = new Dictionary<ulong, Int32>();
		public List<GlobalEntity> subCrowdsData = new List<GlobalEntity>();
	}
	
	/// <summary>
	/// A spot that is either a leaf holding at most one occupant, or split into nine children that
	/// hold the people instead.
	/// </summary>
	private class WaitingPointWithChildren : ICrowd, ISavable
	{
		public bool ReservePosition(ulong id)
		{
			if (!HasChildren())
			{
				if (m_isFree == true)
				{
					m_occupantId = id;
					m_isFree = false;
					return true;
				}
				else
				{
					// An occupied leaf is not refused. It splits, moves its occupant to the centre
					// child, and the new person goes to a random child. If that child is the
					// occupied centre, it splits again. A free leaf is reached in the end, and
					// true is returned there.
					BreakDown();
				}
			}
			
			int id2 = Mathf.FloorToInt(UnityEngine.Random.value * this.m_children.Length);
			return m_children[id2].ReservePosition(id);
		}
	
		public bool GetPersonPosition(ulong id, out Vector3 position)
		{
			if (!HasChildren())
			{
				if (!m_isFree && m_occupantId == id)
				{
					position = m_position;
					return true;
				}
				else
				{
					position = Vector3.zero;
					return false;
				}
			}
			else
			{
				// Depth-first search that returns the first leaf holding the id.
				for (Int32 index = 0; index < m_children.Length; index++)
				{
					if (m_children[index].GetPersonPosition(id, out position))
					{
						return true;
					}
				}

				position = Vector3.zero;
				return false;
			}
		}
	
		public void FreePosition(ulong id)
		{
			FreePositionInternal(id);
		}
	
		public string savableName { get { return "WaitingPointWithChildren"; } }
	
		public void Create()
		{
		
		}
	
		public GlobalEntity Save()
		{
			// Stores no occupancy, so a spot's layout and occupants are not kept across a save.
			return new GlobalEntity();
		}
	
		public void Load(GlobalEntity savedEntity)
		{
		
		}
	
		public void Loaded(GlobalEntity savedEntity)
		{
		
		}
	
		public ISavableBehaviorPolicy behaviorPolicy { get { return ISavableBehaviorPolicy.Default; } }
		
		private bool FreePositionInternal(ulong id)
		{
			bool returnResult = false;
			
			bool hasChildren = HasChildren();
			// Only a leaf whose occupant matches is freed. Split spots are searched child by
			// child, and the search stops at the first match. Children are never merged back after
			// freeing.
			if (!hasChildren && !m_isFree && m_occupantId == id)
			{
				m_isFree = true;
				returnResult = true;
			}
			else if (hasChildren)
			{
				for (Int32 index = 0; index < m_children.Length; index++)
				{
					if (m_children[index].FreePositionInternal(id))
					{
						returnResult = true;
						break;
					}
				}
			}
		
			return returnResult;
		}
		public bool HasChildren()
		{
			return m_children != null && !(m_children.Length < 0) && true;
		}
		
		private void BreakDown()
		{
			if (HasChildren() == true)
			{
				Debug.LogError("already divided");
				return;
			}
			
			m_children = new WaitingPointWithChildren[9];
			int count = 0;
			// A cell of 0.9 gives children of 0.3. With i and j running 0..2, the offsets are
			// -0.3, 0 and +0.3 on x and z. Since count = i*3 + j, child 4 (i=1, j=1) sits on
			// m_position.
			float cellSize = m_cellSize / 3;
			for (int i = 0; i < 3; i++)
			{
				for (int j = 0; j < 3; j++)
				{
					WaitingPointWithChildren child = new WaitingPointWithChildren(m_position + new Vector3((i - 1) * cellSize, 0, (j - 1) * cellSize), cellSize);
					m_children[count] = child;
					count += 1;
				}
			}
			
			// center let me occupy this point
			m_children[4].m_isFree = false;
			m_children[4].m_occupantId = m_occupantId;
			
			// The parent is marked free once it has children, but from then on only the children's
			// flags are read.
			m_isFree = true;
		}
		
		private void GlueTogether()
		{
			if (!HasChildren())
			{
				Debug.Log("is not divided yet can not glue");
				return;
			}
				
			m_children = null;
		}
		
		private Vector3 m_position;
		private float m_cellSize;
		
		private WaitingPointWithChildren[] m_children;
		private bool m_isFree;
		private ulong m_occupantId;
		
		public WaitingPointWithChildren(Vector3 position, float cellSize)
		{
			m_isFree = true;
			m_children = null;
			m_occupantId = 0;
			
			m_cellSize = cellSize;
			m_position = position;
		}
		
		
	}
	
	/// <summary>
	/// A fixed 3×3 block of nine slots whose occupancy lives in a savable entity. Any slot equal to
	/// EmptySlot counts as free.
	/// </summary>
	private class WaitingPoint9 : ICrowd, ISavable
	{
		public bool ReservePosition(ulong id)
		{
			bool reserveResult = false;
			// Fills the first free slot in index order. When all nine are taken, false is
			// returned.
			for (int index = 0; index < m_entity.occupations.Length; index++)
			{
				if (m_entity.occupations[index] == EmptySlot)
				{
					reserveResult = true;
					m_entity.occupations[index] = id;
					break;
				}
			}

			return reserveResult;
		}
	
		public bool GetPersonPosition(ulong id, out Vector3 position)
		{
			bool positionResult = false;
			position = Vector3.zero;
			for (int index = 0; index < m_entity.occupations.Length; index++)
			{
				if (m_entity.occupations[index] == id)
				{
					// The slot index is read row by row. Index 5 gives x=2, z=1, an offset of
					// (+cellSize, 0, 0) from m_position.
					int x = index % 3;
					int z = index / 3;
					
					positionResult = true;
					position = m_position + new Vector3((x - 1) * m_cellSize, 0, (z - 1) * m_cellSize);
					break;
				}
			}

			return positionResult;
		}
	
		public void FreePosition(ulong id)
		{
			for (int index = 0; index < m_entity.occupations.Length; index++)
			{
				if (m_entity.occupations[index] == id)
				{
					// Clears every slot holding the id, not just the first one.
					m_entity.occupations[index] = EmptySlot;
				}
			}
		}
	
		public string savableName { get { return "WaitingPoint9"; } }
	
		public void Create()
		{
		
		}
	
		public GlobalEntity Save()
		{
			// Returns the live entity object itself, so later reservations change what was handed
			// out.
			return m_entity;
		}
	
		public void Loaded(GlobalEntity savedEntity)
		{
		
		}
	
		public void Load(GlobalEntity savedEntity)
		{
			WaitingPoint9Entity tempEntity = savedEntity as WaitingPoint9Entity;
			if (tempEntity != null)
			{
				// On a type match, the loaded entity replaces the current one as a whole.
				// Otherwise the existing slots are kept.
				m_entity = tempEntity;
			}
			else
			{
				Debug.Log("could not load type mismatch");
			}
		}
	
		public ISavableBehaviorPolicy behaviorPolicy { get { return ISavableBehaviorPolicy.Default; } }
		
		public WaitingPoint9(Vector3 position, float cellSize)
		{
			m_cellSize = cellSize;
			m_position = position;
			m_entity = new WaitingPoint9Entity();
		}
	
		private static ulong EmptySlot = UInt64.MaxValue;
		private Vector3 m_position;
		private float m_cellSize;
		private WaitingPoint9Entity m_entity;
		
		[Serializable]
		private class WaitingPoint9Entity : GlobalEntity
		{
			public ulong[] occupations = new ulong[9];
		}
		
	}
}
