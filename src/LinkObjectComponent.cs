/*
 * Exposes a game object as a linkable target for the linking tool. Identity, position and tracking
 * icons come from a sibling data provider fetched in Awake, and the footprint comes from the
 * bounds shape. The object registers with ObjectLinker in Init and unregisters in
 * PrepareToDestroy. Its linking groups are hashes of the combined service types of its valid job
 * types.
 */
using System.Collections.Generic;
using UnityEngine;

public class LinkObjectComponent : GameComponent, ILinkedObject
{
	private ILinkedObjectDataProvider m_linkedObjectDataProvider;
	public ObjectBoundsShape boundsShape;

	[SerializeField]
	[ConfirmsInterface(typeof(IRoadNetworkActorAgent))]
	private Component m_roadNetworkAgent;

	[SerializeField]
	private bool m_ignoreLinking;

	private List<int> m_jobs;

	public ulong id => m_linkedObjectDataProvider.id;

	public TrackingIconGroup trackingIconGroup => m_linkedObjectDataProvider.trackingIconGroup;

	public Vector3 linkedLineStartPosition => m_linkedObjectDataProvider.linkedLineStartPosition;

	public Vector3 position => m_linkedObjectDataProvider.position;

	public Shape shape => boundsShape.GetShape();

	public IRoadNetworkActorAgent roadNetworkAgent => m_roadNetworkAgent as IRoadNetworkActorAgent;

	public bool ignoreLinking => m_ignoreLinking;

	/// <summary>
	/// Built on first read and then kept, so job types the provider reports later do not change the
	/// list.
	/// </summary>
	public List<int> linkingGroups => m_jobs ?? (m_jobs = GetLinkGroups());

	protected override void Awake()
	{
		base.Awake();
		m_linkedObjectDataProvider = GetComponent<ILinkedObjectDataProvider>();
	}

	protected override void Init()
	{
		base.Init();
		ObjectLinker.Register(this);
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
	}

	protected override void PrepareToDestroy()
	{
		base.PrepareToDestroy();
		ObjectLinker.Unregister(this);
	}

	private List<int> GetLinkGroups()
	{
		List<int> list = new List<int>();
		foreach (JobType jobType in m_linkedObjectDataProvider.jobTypes)
		{
			if (!jobType.isValid)
			{
				continue;
			}
			// Job types with no combined service type add no group.
			CombinedServiceType combinedType = ServicesManager.GetCombinedType(jobType);
			if (combinedType != CombinedServiceType.Invalid)
			{
				// Each group is the hash of a one-element list, so a combined type c gives 19 * 31
				// + c = 589 + c. Several job types mapping to the same combined type add it only
				// once.
				int hashCode = LinkTool.GetHashCode(new List<int>
				{
					(int)combinedType
				});
				if (!list.Contains(hashCode))
				{
					list.Add(hashCode);
				}
			}
		}
		return list;
	}
}
