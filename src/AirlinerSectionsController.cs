/*
 * Keeps the airliner's ordered list of sections and answers queries about them by job type, by
 * section type and by position. It reserves sections for staff, drives the animator bools that
 * open and close them, and saves and loads their entities. An animation bool name is the section's
 * AnimationName plus its 1-based index among its kind. IsSectionOpened reads that bool back, so
 * every "ready" or delivery query needs SetAnimator to have run first. Entities come from
 * SetupAsNew or Load, which also fill m_sectionByEntity for the GetDoor and GetSection lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExtensionMethods;
using DrateLix.Game.Staff;
using UnityEngine;

public class AirlinerSectionsController : GameComponent, ISavable
{
	[Serializable]
	public class AirlinerSectionsControllerEntity : GlobalEntity
	{
		/// <summary>
		/// Sections are matched to these saved entities by guid in Load, not by list position.
		/// </summary>
		public List<AirlinerSection.AirlinerSectionEntity> sectionEntities =
			new List<AirlinerSection.AirlinerSectionEntity>();
	}

	[SerializeReference]
	private List<AirlinerSection> m_sections;

	private Animator m_animator;
	[NonSerialized]
	public bool openedInEditor;

	/// <summary>
	/// Dictionary.Add throws on a repeated key, so the same entity must not be registered twice.
	/// </summary>
	private Dictionary<AirlinerSection.AirlinerSectionEntity, AirlinerSection> m_sectionByEntity =
		new Dictionary<AirlinerSection.AirlinerSectionEntity, AirlinerSection>();

	/// <summary>
	/// A read-only wrapper over the live list, so later AddSection and RemoveSection calls show
	/// through it.
	/// </summary>
	public IList<AirlinerSection> sections => m_sections.AsReadOnly();

	public AirlinerSectionsControllerEntity entity { get; private set; }

	protected override void Awake()
	{
		base.Awake();

		if (m_sections.Count == 0)
		{
			Debug.LogError("Airliner does not have any sections. Setup it in the Editor");
		}
	}

	public void SetupAsNew(LoadActor.LevelSettings loadActor)
	{
		entity = new AirlinerSectionsControllerEntity();

		foreach (AirlinerSection section in m_sections)
		{
			section.SetupAsNew();
			// Every section gets the same intervals, taken from GetLevel(0, 0).
			section.SetAllIntervals(loadActor.GetLevel(0, 0).Item1);
			
			entity.sectionEntities.Add(section.entity);
			m_sectionByEntity.Add(section.entity, section);
		}
	}

	public int GetSectionsCountForJobType(JobType jobType)
	{
		return m_sections.Count(section => section.Support(jobType));
	}

	/// <summary>
	/// number is zero-based among the sections that support jobType only. For sections [A supports,
	/// B not, C supports], number 1 returns C. Number 2 returns null and logs "needed:2 actual
	/// number:2".
	/// </summary>
	public AirlinerSection GetSectionByNumber(JobType jobType, int number = 0)
	{
		int count = 0;
		AirlinerSection resultSection = null;

		foreach (var section in m_sections)
		{
			if (section.Support(jobType))
			{
				if (count++ == number)
				{
					resultSection = section;
					break;
				}
			}
		}

		if (resultSection != null)
			return resultSection;

		string message = " not enough sections for job type:";

		message += jobType;
		message += " needed:" + number + " actual number:" + count;

		Debug.LogWarning(message);
		return null;
	}

	/// <summary>
	/// Returns the position in the whole list, not filtered by type. A section stored third gives
	/// 2, and a section not in the list gives -1.
	/// </summary>
	public int GetSectionNumber<T>(T section) where T : AirlinerSection
	{
		int count = 0;
		bool found = false;

		foreach (AirlinerSection airlinerDoor in m_sections)
		{
			if (airlinerDoor == section)
			{
				found = true;
				break;
			}

			if (section != null)
			{
				count++;
			}
		}

		if (!found)
		{
			return -1;
		}

		return count;
	}

	/// <summary>
	/// Lazy and skips null entries, so results change if m_sections changes during enumeration.
	/// </summary>
	private IEnumerable<AirlinerSection> GetSectionsForJobType(JobType jobType)
	{
		foreach (var section in m_sections)
		{
			if (section == null)
			{
				continue;
			}

			if (section.Support(jobType))
				yield return section;
		}
	}

	public List<AirlinerSection> GetSectionsListForJobType(JobType jobType)
	{
		return GetSectionsForJobType(jobType).ToList();
	}

	private IEnumerable<T> GetSectionsWithType<T>()
	{
		foreach (var section in m_sections)
		{
			// T is unconstrained here, so the cast has to go through object.
			if (section is T)
				yield return (T) (object) section;
		}
	}

	private int GetSectionCountWithType<T>()
	{
		return m_sections.Count(section => section is T);
	}

	private int GetReadySectionCountWithType<T>()
	{
		return m_sections.Count(section => section is T && IsSectionOpened(section));
	}

	/// <summary>
	/// Zero-based index among sections of type T only. With list [Door, Hatch, Door], the second
	/// door gives 1. Returns -1 when the section is absent.
	/// </summary>
	private int GetIndexForSectionWithType<T>(T section) where T : AirlinerSection
	{
		int count = 0;

		foreach (var t in m_sections)
		{
			if (!(t is T uSection))
			{
				continue;
			}

			if (uSection == section)
			{
				return count;
			}

			count++;
		}

		return -1;
	}

	private T GetSectionPrivate<T>(int number) where T : AirlinerSection
	{
		int numSections = m_sections.Count(section => section is T);

		// Asking for number 2 when only two T sections exist logs an error and returns null.
		if (numSections <= number)
		{
			Debug.LogError(" not enough sections:" + typeof(T) + " needed:" + number + " actual number:" +
			               numSections);
			return default;
		}

		int count = 0;
		T resultSection = default;

		foreach (var section in m_sections)
		{
			if (section is T airlinerSection)
			{
				if (count++ == number)
				{
					resultSection = airlinerSection;
					break;
				}
			}
		}

		return resultSection;
	}

	public T GetRandomReadySectionWithType<T>() where T : AirlinerSection
	{
		return GetSectionsWithType<T>().Where(IsSectionOpened).RandomElement();
	}

	public T GetRandomReadyToUnloadSectionWithType<T>() where T : AirlinerSection
	{
		return GetSectionsWithType<T>().Where(s => s.attachingUnitIsReady)
			.RandomElement();
	}

	public AirlinerDoor GetRandomOpenedDoor()
	{
		return GetRandomReadySectionWithType<AirlinerDoor>();
	}

	public AirlinerDoor GetRandomReadyToUnloadDoor()
	{
		return GetRandomReadyToUnloadSectionWithType<AirlinerDoor>();
	}

	internal void SetAnimator(Animator animator)
	{
		m_animator = animator;
	}
	
	public AirlinerDoor GetDoor(AirlinerDoor.AirlinerDoorEntity entity)
	{
		return m_sectionByEntity[entity] as AirlinerDoor;
	}

	/// <summary>
	/// Only sections with an attaching-unit entity count. Because of the strict comparison, the
	/// first of two equally near sections wins, and the method returns null when none qualifies.
	/// </summary>
	public T GetClosestAttachedSection<T>(Vector3 position) where T : AirlinerSection
	{
		T resultSection = default;
		float dist = float.MaxValue;

		foreach (var section in GetSectionsWithType<T>())
		{
			if (section.entity.attachingUnitEntity != null)
			{
				var sectionDist = Vector3.Distance(section.position, position);
				if (dist > sectionDist)
				{
					dist = sectionDist;
					resultSection = section;
				}
			}
		}

		return resultSection;
	}

	public void PlayAnimationFor(AirlinerSection section, JobType jobType, bool open)
	{
		if (section == null)
		{
			return;
		}

		string animationName = GetOpenAnimationName(section, jobType);

		PlayDoorStateChangingAnimation(animationName, open);
	}

	public void PlayAnimationFor(AirlinerSection section, bool open)
	{
		string animationName = GetOpenAnimationName(section);

		PlayDoorStateChangingAnimation(animationName, open);
	}

	/// <summary>
	/// The index is the section's position among the sections that support jobType. If the section
	/// is not among them, the index equals that count. With AnimationName "Door" and second place,
	/// the result is "Door2Opened".
	/// </summary>
	private string GetOpenAnimationName(AirlinerSection section, JobType jobType)
	{
		int index = 0;

		foreach (AirlinerSection section2 in GetSectionsForJobType(jobType))
		{
			if (section2 == section)
			{
				break;
			}
			index++;
		}

		if (section.AnimationName == string.Empty)
		{
			return String.Empty;
		}
		return string.Format("{0}{1}Opened", section.AnimationName, index + 1);
	}

	/// <summary>
	/// Sections that are not doors, hatches or fuel hatches keep index 0, so their name ends in
	/// "1Opened".
	/// </summary>
	private string GetOpenAnimationName(AirlinerSection section)
	{
		var index = 0;
		switch (section)
		{
			case AirlinerDoor airlinerDoor:
				index = GetIndexForSectionWithType(airlinerDoor);
				break;
			case AirlinerHatch airlinerHatch:
				index = GetIndexForSectionWithType(airlinerHatch);
				break;
			case AirlinerFuelHatch airlinerFuelHatch:
				index = GetIndexForSectionWithType(airlinerFuelHatch);
				break;
		}

		if (section.AnimationName == string.Empty)
		{
			return String.Empty;
		}
		return string.Format("{0}{1}Opened", section.AnimationName, index + 1);
	}

	private void PlayDoorStateChangingAnimation(string animation, bool newState)
	{
		Debug.Log("play animation:" + animation + " == " + newState);

		// This is the same bool that IsSectionOpened reads back.
		m_animator.SetBool(animation, newState);
	}

	public AirlinerSection ReserveSectionAttaching(JobType jobType, AirfieldStaff unit)
	{
		return ReserveSection(jobType, unit, true);
	}

	public AirlinerSection ReserveSectionDelivery(JobType jobType, AirfieldStaff unit)
	{
		return ReserveSection(jobType, unit, false);
	}

	/// <summary>
	/// Scans in list order and returns the first match. An attaching reservation also succeeds when
	/// the section is already held by the same staff, so repeating the call returns the same
	/// section. A delivery reservation needs the section to be open and free of another delivery
	/// unit. Returns null when nothing fits.
	/// </summary>
	private AirlinerSection ReserveSection(JobType jobType, AirfieldStaff staff, bool attaching)
	{
		foreach (AirlinerSection section in m_sections)
		{
			if (section.Support(jobType))
			{
				if (attaching && (section.attachingUnit == null || section.attachingUnit == staff))
				{
					section.SetAttachingUnit(staff);
					return section;
				}

				if (!attaching && IsSectionOpened(section) && section.deliveryUnit == null)
				{
					section.SetDeliveryUnit(staff);
					return section;
				}
			}
		}

		return null;
	}

	public void PrepareToSave()
	{
		foreach (AirlinerSection section in m_sections)
		{
			section.PrepareToSave();
		}
	}

	public AirlinerSection GetSection(AirlinerSection.AirlinerSectionEntity entity)
	{
		return m_sectionByEntity[entity];
	}

	private bool IsSectionOpened(AirlinerSection section)
	{
		string animationName = GetOpenAnimationName(section);

		// A section with no animation name counts as always open.
		if (string.IsNullOrEmpty(animationName))
			return true;

		return m_animator.GetBool(animationName);
	}

	/// <summary>
	/// Opens the animator's Door, Hatch and CateringDoor bools 1 to 3 at once for preview, on the
	/// child Animator rather than m_animator. openedInEditor stops a second call from repeating the
	/// work.
	/// </summary>
	public void OpenDoorsEditor()
	{
		if (openedInEditor)
			return;

		openedInEditor = !openedInEditor;

		Animator animator = GetComponentInChildren<Animator>();
		for (int i = 1; i <= 3; i++)
		{
			// With maximum speed, one manual Update carries the transition to its end state.
			animator.speed = Single.MaxValue;
			animator.SetBool($"Door{i}Opened", true);
			animator.Update(UnityEngine.Time.deltaTime);
		}

		for (int i = 1; i <= 3; i++)
		{
			animator.speed = Single.MaxValue;
			animator.SetBool($"Hatch{i}Opened", true);
			animator.Update(UnityEngine.Time.deltaTime);
		}

		for (int i = 1; i <= 3; i++)
		{
			animator.speed = Single.MaxValue;
			animator.SetBool($"CateringDoor{i}Opened", true);
			animator.Update(UnityEngine.Time.deltaTime);
		}
	}

	public void CloseDoorsEditor()
	{
		// Mirrors OpenDoorsEditor and only acts after an open.
		if (!openedInEditor)
			return;

		openedInEditor = !openedInEditor;

		Animator animator = GetComponentInChildren<Animator>();
		for (int i = 1; i <= 3; i++)
		{
			animator.speed = Single.MaxValue;
			animator.SetBool($"Door{i}Opened", false);
			animator.Update(UnityEngine.Time.deltaTime);
		}

		for (int i = 1; i <= 3; i++)
		{
			animator.speed = Single.MaxValue;
			animator.SetBool($"Hatch{i}Opened", false);
			animator.Update(UnityEngine.Time.deltaTime);
		}

		for (int i = 1; i <= 3; i++)
		{
			animator.speed = Single.MaxValue;
			animator.SetBool($"CateringDoor{i}Opened", false);
			animator.Update(UnityEngine.Time.deltaTime);
		}
	}

	public void SetupSections()
	{
		// Only doors get ground setup; hatches and other section types are left alone.
		foreach (var airlinerDoor in GetSectionsWithType<AirlinerDoor>())
			airlinerDoor.GroundSetup();
	}

	public void WrapUpSections()
	{
		foreach (var airlinerDoor in GetSectionsWithType<AirlinerDoor>())
			airlinerDoor.GroundStop();
	}

	public bool ContainsSection(AirlinerSection section)
	{
		return m_sections.Contains(section);
	}

	public string savableName => "AirlinerDoorController";
	public ISavableBehaviorPolicy behaviorPolicy => ISavableBehaviorPolicy.Default;

	public void Create()
	{
		// Leaves sectionEntities empty and does not touch m_sectionByEntity.
		entity = new AirlinerSectionsControllerEntity();
	}

	public GlobalEntity Save()
	{
		return entity;
	}

	public void Load(GlobalEntity savedEntity)
	{
		// savedEntity must be an AirlinerSectionsControllerEntity. Any other type leaves entity
		// null, and the next line then throws.
		entity = savedEntity as AirlinerSectionsControllerEntity;

		// A count mismatch only warns, because sections are matched by guid below.
		if (entity.sectionEntities.Count != m_sections.Count)
		{
			Debug.LogWarning("Airliner sections inconsistency. Still trying to load.");
		}
		
		for (var index = 0; index < m_sections.Count; index++)
		{
			var section = m_sections[index];
			
			Guid sectionGuid = section.guid;
			var existEntity = false;

			// The first saved entity with the same guid wins. The search is linear for each
			// section.
			foreach (AirlinerSection.AirlinerSectionEntity restoredEntityAirlinerSection in entity.sectionEntities)
			{
				if (sectionGuid == restoredEntityAirlinerSection.guid)
				{
					section.entity = restoredEntityAirlinerSection;
					section.SetupFromSave();
					m_sectionByEntity.Add(section.entity, section);
					existEntity = true;
					break;
				}
			}

			// A section with no saved entity is set up new and copies intervals from the first
			// saved entity when there is one. Saved entities without a section
			// stay in the list.
			if (!existEntity)
			{
				section.SetupAsNew();
				if (entity.sectionEntities.Count > 0)
					section.SetAllIntervals(entity.sectionEntities[0]);
				
				entity.sectionEntities.Add(section.entity);
				m_sectionByEntity.Add(section.entity, section);
			}
		}
	}

	public void Loaded(GlobalEntity savedEntity)
	{
	}

	public void AddSection(AirlinerSection airlinerSection)
	{
		// Duplicates are ignored. A new section gets no entity and no dictionary entry here.
		if (m_sections.Contains(airlinerSection))
		{
			return;
		}

		m_sections.Add(airlinerSection);
	}

	public void RemoveSection(AirlinerSection airlinerSection)
	{
		// The section's entity stays in entity.sectionEntities and in m_sectionByEntity.
		m_sections.Remove(airlinerSection);
	}
}
