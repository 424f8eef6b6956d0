/*
 * Drives a building actor's lifecycle of working, stopping and stopped, with the state kept in its
 * serialized entity, and also manages its habitats, lights and tracking icons. Init gathers
 * sibling components, registers the icon group, subscribes HasBeenStopped to the building's own
 * stop event, and hands each habitat its parking settings. Setting state to Stopped raises
 * hasBeenStoppedEvent, which blocks the lights and shows the disabled icon. StartWorking reverses
 * both. PrepareToDestroy undoes the icon registration and the subscription made in Init.
 */
using System.Collections.Generic;
using System.Linq;
using DrateLix.Builders;
using DrateLix.Utilities;
using UnityEngine;

public class AirfieldBuilding :  Actor, IStoppableObject, ObjectWindow.IContentLayoutProvider
{
    public enum State
    {
        Working,
        Stopping,
        Stopped
    };
	[System.Serializable]
	public class AirfieldBuildingEntity : Actor.ActorEntity, ISettingsIdProvider
	{
        /// <summary>
        /// Key passed to the facilities manager to look up the parking settings for each habitat.
        /// </summary>
        public string settingsId;
        public State state;
        
		public string GetSettingsId() => settingsId;

		public AirfieldBuildingEntity(string settingsId)
		{
			this.settingsId = settingsId;
            // New entities start in the working state.
            this.state = State.Working;
		}
	}

	public AirfieldBuildingEntity entity
	{
		get { return GetEntity<AirfieldBuildingEntity>(); }
		set { m_entity = value; }
	}
#region IStoppableObject implementation
    public State state
    {
        get => entity.state;
        set
        {
            entity.state = value;
            // Only assigning Stopped notifies listeners, and assigning it twice raises the event
            // twice. Assigning Working or Stopping raises nothing.
            if(entity.state == State.Stopped) { hasBeenStoppedEvent?.Invoke(this); }
        }
    }

	public HasBeenStarted hasBeenStartedEvent { get; set; }
	public HasBeenStopped hasBeenStoppedEvent { get; set; } 

    [ConfirmsInterface(typeof(IHabitat))] [UnityEngine.SerializeField]
    private List<MonoBehaviour> m_habitatsBehaviouts;

    public Settings.BuildingsSettingsCommon buildingSettingsCommon;
    
    /// <summary>
    /// Rebuilt on every read. A serialized behaviour that is not an IHabitat becomes a null entry.
    /// </summary>
    private System.Collections.Generic.List<IHabitat> m_habitats => m_habitatsBehaviouts.ConvertAll(x => x as IHabitat);

    /// <summary>
    /// Sum of occupied space across all habitats. For example, habitats holding 3 and 2 give 5
    /// workers.
    /// </summary>
    public int workers => m_habitats.Aggregate(0, (a, x) => a + x.spaceOccupied);

    protected ObjectBoundsShape m_objectBoundShape;
    [SerializeField] protected TrackingIconGroup m_trackingIconGroup;
    private ILightsController m_lightsController;

    public virtual string contentLayoutPrefab => m_contentLayout;
    [UnityEngine.SerializeField] private string m_contentLayout = "NoContentLayout";

    public IRoadNetworkActorAgent roadNetworkAgent { get; private set; }

    public TrackingIconGroup trackingIconGroup => m_trackingIconGroup;

    protected override bool includeSavableChildren => true;


    [UnityEngine.SerializeField] private bool m_hasDeletionPromptProviders = false;
    [UnityEngine.SerializeField, ConditionalField("m_hasDeletionPromptProviders"),
     ConfirmsInterface(typeof(IDeletionPromptProvider))] 
    MonoBehaviour m_deletionPromptProvider;
    /// <summary>
    /// A prompt is needed only when the flag is on and a provider is assigned.
    /// </summary>
    public bool IsDeletionPromptRequired()
	{
        return m_hasDeletionPromptProviders && m_deletionPromptProvider != null;
	}

    public IDeletionPromptProvider GetDeletionPromptProvider()
    {
        return m_deletionPromptProvider as IDeletionPromptProvider;
    }

    protected override void Awake()
    {
        base.Awake();

        var shapeController = gameObject.AddComponent<ShapesController>();
        shapeController.gameObjects.Add(gameObject);
        var a = gameObject.GetComponent<EmbeddedLinesController>() != null;
    }

    protected override void Init()
    {
        base.Init();
        m_isUnswitchable = GetComponent<UnswitchableBuildingTag>() != null;
        m_objectBoundShape = GetComponent<ObjectBoundsShape>();
        m_lightsController = GetComponent<LightsController>();
        roadNetworkAgent = gameObject.GetComponentInChildren< IRoadNetworkActorAgent>();
        // With no icon group set in the inspector, one is added with interval 1 and floating 5
        // units above the building.
        if (m_trackingIconGroup == null)
        {
            m_trackingIconGroup = gameObject.AddComponent<TrackingIconGroup>();
            m_trackingIconGroup.interval = 1;
            m_trackingIconGroup.offset = new Vector3(0, 5, 0);
        }

        m_trackingIconGroup.trackingObject = this.transform;

        DependencyResolver.Get<TrackingIconManager>().Add(m_trackingIconGroup);
        // From here on, stopping this building through the state setter reaches HasBeenStopped,
        // which updates the lights and the icon.
        hasBeenStoppedEvent += this.HasBeenStopped;

        SetupHabitats(entity.settingsId);
    }

    /// <summary>
    /// Habitat i receives the parking settings stored at index i for this settingsId. With pretend
    /// set, settings are assigned but nothing is registered with the parkings manager.
    /// </summary>
    public void SetupHabitats(string settingsId, bool pretend = false)
    {
        var manager = DependencyResolver.Get<FacilitiesManager>();
        for(int i = 0; i < m_habitats.Count; i++)
        {
            var habitat = m_habitats[i];
            habitat.settings = manager.GetParkingSettings(settingsId, i);
            if(!pretend) DependencyResolver.Get<ParkingsManager>().Register(habitat);
        }
    }

    protected override void SetupFromSave()
    {
        base.SetupFromSave();
        // Gives a building loaded in the stopped state the same blocked lights and disabled icon
        // that HasBeenStopped gives when the event fires.
        if (IsStopped())
        {
            HasBeenStopped(this);
        }
    }

    protected override void PrepareToDestroy()
    {
        base.PrepareToDestroy();
        DependencyResolver.Get<TrackingIconManager>().Remove(trackingIconGroup);
        hasBeenStoppedEvent -= this.HasBeenStopped;
    }

    private void ManuallyBlockLight(bool block)
    {
        if (m_lightsController != null)
        {
            m_lightsController.manuallyBlockLights = block;
        }
    }

    static private string m_disabledBuildingIconPrefab = "Prefabs/UI/TrackingIcons/DisabledBuilding";
    /// <summary>
    /// Holds a copy of the path. Assigning this field does not change the private path used to add
    /// and remove the icon.
    /// </summary>
    public static string DisabledBuildingIconPrefab = m_disabledBuildingIconPrefab;



    public void AddHabitatFromScript(MonoBehaviour newHabitat)
    {
        // Behaviours that are not habitats are ignored rather than stored.
        if(!(newHabitat is IHabitat)) return;
        if(m_habitatsBehaviouts == null)
        {
            m_habitatsBehaviouts = new List<MonoBehaviour>();
        }
        m_habitatsBehaviouts.Add(newHabitat);
    }

    virtual public bool Removable()
    {
        return true;
    }

    virtual public bool IsStopped()
    {
        return state == State.Stopped;
    }

    virtual public bool IsStopping()
    {
        return state == State.Stopping;
    }

    virtual public string stoppingStatusDescription => "";

    virtual public void StopWorking()
    {
        // Goes through the state setter so that the stopped event fires.
        state = State.Stopped;
    }

    virtual public void StartWorking()
    {
        state = State.Working;
        ManuallyBlockLight(false);
        trackingIconGroup.Remove(m_disabledBuildingIconPrefab);
    }

    protected virtual void Stopping()
    {
        state = State.Stopping;
        // Buildings tagged unswitchable never get the disabled icon.
        if (!m_isUnswitchable)
        {
            trackingIconGroup.Add(m_disabledBuildingIconPrefab);
        }
    }
    
	private void HasBeenStopped(IStoppableObject terminalObject)
    {
        ManuallyBlockLight(true);
        if (!m_isUnswitchable)
        {
            trackingIconGroup.Add(m_disabledBuildingIconPrefab);
        }
    }

    private bool m_isUnswitchable;

    virtual public void NotFreshAnymore(out bool canRemove)
    {
	    // Starts the building and reports it as not removable. Subclasses override canRemove.
	    StartWorking();
	    canRemove = false;
    }
#endregion
}
