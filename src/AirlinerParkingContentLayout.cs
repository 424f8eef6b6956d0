/*
 * Drives the info panel for an airliner ramp. It shows which service facilities the ramp is linked
 * to and lets the player link or unlink them one at a time or all at once. It also switches the
 * ramp between on-demand and scheduled modes, and shows the parked airliner's flight data, the
 * ramp's vehicles and its self-hosted services. ShowInfoForActor has to run first, because it sets
 * the ramp and linked object that most other methods read. Hovers, clicks and link-tool events
 * reconfigure the one shared LinkTool through SetupLinkTool, and most then call UpdatePanel to
 * rebuild the rows from the current links. Mode changes and links go through CommandManager
 * commands instead of editing the ramp directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static ObjectWindow;
using DrateLix;
using DrateLix.Commands;
using DrateLix.Game;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = System.Object;

public class AirlinerParkingContentLayout : MonoBehaviour, IActorInfoPanel
{
    public ObjectWindow objectWindow { get; set; }

    /// <summary>
    /// The ramp as a link endpoint. It is also handed to the link tool, so the tool's relation
    /// queries are made relative to this ramp.
    /// </summary>
    private ILinkedObject m_linkedObject;
    private AirlinerParking m_ramp;

    /// <summary>
    /// One link tool per panel. Every view change goes through SetupLinkTool, and its events are
    /// hooked only between SubscribeForUpdate and UnsubscribeFromUpdate.
    /// </summary>
    private LinkTool m_linkTool;
    private InputManager m_inputManager;
    private TimeSlotsManager m_timeSlotManager;
    
    /// <summary>
    /// One row per service type, assigned in the inspector. UpdatePanel hides any row whose service
    /// has no linkable facility.
    /// </summary>
    [SerializeField] private List<FacilityLinkerView> m_items;
    [SerializeField] private List<FacilitySelfHostedServiceView> m_hostItems;
    [SerializeField] private FlightInformationView m_flightInformationView;
    [SerializeField] private ServicableAirlinerInfoView m_servicableAirlinerInfoView;
    [SerializeField] private Button m_airlinerButton;
    [SerializeField] private GameObject m_noFlightData;
    [SerializeField] private GameObject m_noAvailableFacilities;
    [SerializeField] private TMP_Text m_flightNumber;
    [SerializeField] private List<Sprite> linkSprites;
    [SerializeField] private Button m_linkAll;
    [SerializeField] private Button m_unlinkAll;
    [SerializeField] private Button m_switchModeOnDemand;
    [SerializeField] private TMP_Text m_switchModeOnDemandCaption;
    [SerializeField] private Button m_switchModeScheduled;
    [SerializeField] private TMP_Text m_switchModeScheduledCaption;
    [SerializeField] private Color m_notInteractableColor;
    [SerializeField] private Color m_interactableColor;
    [SerializeField] private AirplaneTypeWidget m_airplaneTypes;
    [SerializeField] private FacilityVehicleList m_vehicleList;

    private CommandManager m_commandManager;
    
    /// <summary>
    /// Resolves services once and wires the button clicks. Both mode buttons route to
    /// ModeWasSwitched with their own target mode.
    /// </summary>
    protected void Awake()
    {
        m_inputManager = DependencyResolver.Get<InputManager>( true );
        m_timeSlotManager = DependencyResolver.Get<TimeSlotsManager>( true );

        m_commandManager = DependencyResolver.Get<CommandManager>( true );

        m_linkTool = new LinkTool();

        m_airlinerButton.onClick.AddListener( OnOpenAirlinerWindow );

        m_switchModeOnDemand.onClick.AddListener( () => { ModeWasSwitched( AirlinerParking.ScheduleMode.OnDemand ); } );
        m_switchModeScheduled.onClick.AddListener( () => { ModeWasSwitched( AirlinerParking.ScheduleMode.Scheduled ); } );
    }

   /// <summary>
   /// Resolved in OnEnable and read by UpdateHostingServices, so host rows can be refreshed only
   /// after the panel has been enabled.
   /// </summary>
   private LockManager m_lockManager;
   /// <summary>
   /// Registers the same set of listeners that OnDisable removes, so an enable and disable pair
   /// leaves no handler behind.
   /// </summary>
   private void OnEnable()
    {
        DependencyResolver.Get<UIController>( true ).ShowHelper( UIController.UIHelperWindow.Linking, true );
        SoundManager.mainAudio.PlaySound("Play_WindowOpen");
        
        m_lockManager = DependencyResolver.Get<LockManager>( true );
        m_lockManager.AddLockerListener( LockManager.kFeatureCategory, OnFeatureEnabled );
        m_lockManager.AddLockerListener( LockManager.kServiceCategory, OnServiceEnabled );
        
        DependencyResolver.Get<AirfieldStaffManager>( true ).staffHasBeenRemovedOrPurchased += StaffHasBeenRemovedOrPurchased;
    }

    /// <summary>
    /// Only the "SchedulableFlights" feature affects this panel. While it is locked, the mode
    /// buttons are frozen.
    /// </summary>
    void OnFeatureEnabled(string lockerName, bool unlocked)
    {
        if(lockerName == "SchedulableFlights")
        {
            LockSchedule(!unlocked);
        }
    }
    
    /// <summary>
    /// Any service lock change can show or hide a host row, so every row is recomputed whichever
    /// locker changed.
    /// </summary>
    void OnServiceEnabled(string lockerName, bool unlocked)
    {
        UpdateHostingServices();
    }

    private void OnDisable()
    {
        DependencyResolver.Get<UIController>( true ).ShowHelper( UIController.UIHelperWindow.Linking, false );
        m_lockManager.RemoveLockerListener(OnFeatureEnabled);
        m_lockManager.RemoveLockerListener(OnServiceEnabled);

        DependencyResolver.Get<AirfieldStaffManager>( true ).staffHasBeenRemovedOrPurchased -= StaffHasBeenRemovedOrPurchased;
    }
    
    /// <summary>
    /// Staff moving between parkings can change how many vehicles are attached to this ramp, and
    /// the host rows count those vehicles.
    /// </summary>
    private void StaffHasBeenRemovedOrPurchased( AirfieldStaff airfieldStaff, IVehicleParking oldParking, IVehicleParking newParking )
    {
        UpdateHostingServices();
    }
    
    private void OnDestroy()
    {

    }

    public void OnOpenAirlinerWindow()
    {
        if( m_ramp.airliner != null ) DependencyResolver.Get<UIController>( true ).windowManager.OpenObjectWindow( m_ramp.airliner );
    }

    /// <summary>
    /// Once the watched object is Connected or Available, the tool goes back to the normal overview
    /// of all services. Any other status keeps linking mode on the tool's current groups, with
    /// force set.
    /// </summary>
    void ObjectStatusHasChanged(LinkTool linkTool, ILinkedObject linkedObject, RelationStatus newRelationStatus, string tag)
    {
        
        if( newRelationStatus == RelationStatus.Connected || newRelationStatus == RelationStatus.Available)
        {
            SetupLinkTool( allJobsLazy, RelationStatus.Self | RelationStatus.Connected, LinkTool.Mode.Normal | LinkTool.Mode.DrawRelations );
        }
        else
        {
            SetupLinkTool( m_linkTool.groups, RelationStatus.Self | RelationStatus.Available | RelationStatus.Connected | RelationStatus.NoPath | RelationStatus.AvailableButConnectedToAnother, LinkTool.Mode.Linking | LinkTool.Mode.DrawRelations, true );
        }

        UpdatePanel();
    }

    /// <summary>
    /// The actor must carry AirlinerParking, because UpdatePanel and the mode handlers read m_ramp
    /// without a null check.
    /// </summary>
    public void ShowInfoForActor( Actor actor )
    {
        m_linkedObject = actor.GetComponent<ILinkedObject>();
        m_linkTool.linkedObject = m_linkedObject;
        m_ramp = actor.GetComponent<AirlinerParking>();
    }

    /// <summary>
    /// Showing the window draws this ramp's connections across all services. Hiding it clears the
    /// tool, with null groups and mode None.
    /// </summary>
    public void ParentWindowActiveStatusChanged( bool active )
    {
        if( active )
        {
            SoundManager.mainAudio.PlaySound("Play_WindowOpen");
            SetupLinkTool( allJobsLazy, RelationStatus.Self | RelationStatus.Connected, LinkTool.Mode.Normal | LinkTool.Mode.DrawRelations );
            UpdatePanel();
        } else
        {
            SetupLinkTool( null, RelationStatus.None, LinkTool.Mode.None );
        }
    }
    

    /// <summary>
    /// After the command, the visuals are set from the ramp's actual mode rather than from newMode,
    /// so the buttons follow whatever mode the ramp ends up in. Choosing the mode that is already
    /// active only logs an error.
    /// </summary>
    void ModeWasSwitched(AirlinerParking.ScheduleMode newMode)
    {
        if(newMode != m_ramp.mode)
        {
            SoundManager.mainAudio.PlaySound("Play_Small_Switch");
            var command = new ChangeRampModeCommand(m_ramp.id, newMode);
            m_commandManager.CheckAndExecute(command);
            SwitchVisualsTo(m_ramp.mode);
        } else
        {
            Debug.LogError("Ramp already is in this state " + newMode);
        }
    }

    /// <summary>
    /// Locking disables both buttons. It also copies the Scheduled button's normal color into its
    /// disabled color and keeps its caption in the interactable color, so Scheduled still looks
    /// active while neither button can be clicked. Unlocking restores Scheduled's color block from
    /// the On Demand button and reapplies the state for the current mode.
    /// </summary>
    void LockSchedule(bool shouldLock)
    {
        if(shouldLock)
        {
            m_switchModeOnDemand.interactable = false;
            m_switchModeOnDemandCaption.color = m_notInteractableColor;
            var colors = m_switchModeScheduled.colors;
            colors.disabledColor = colors.normalColor;
            m_switchModeScheduled.colors = colors;
            m_switchModeScheduled.interactable = false;
            m_switchModeScheduledCaption.color = m_interactableColor;
        } else
        {
            m_switchModeScheduled.colors = m_switchModeOnDemand.colors;
            m_switchModeScheduledCaption.color = m_interactableColor;
            SwitchVisualsTo(m_ramp.mode);
        }
    }

    /// <summary>
    /// The button for the active mode is disabled and greyed, and the other is enabled. For
    /// example, Scheduled makes On Demand clickable and gives the Scheduled caption
    /// m_notInteractableColor.
    /// </summary>
    void SwitchVisualsTo(AirlinerParking.ScheduleMode mode)
    {
        m_switchModeOnDemand.interactable = mode != AirlinerParking.ScheduleMode.OnDemand;
        m_switchModeOnDemandCaption.color = mode == AirlinerParking.ScheduleMode.OnDemand ? m_notInteractableColor : m_interactableColor;
        m_switchModeScheduled.interactable = mode != AirlinerParking.ScheduleMode.Scheduled;
        m_switchModeScheduledCaption.color = mode != AirlinerParking.ScheduleMode.Scheduled? m_interactableColor : m_notInteractableColor;
    }

    /// <summary>
    /// Shared by every instance. It is filled on the first read of allJobsLazy and never rebuilt
    /// afterwards.
    /// </summary>
    private static List<int> m_allJobs;

    /// <summary>
    /// Each visible service, cast to int, is one link group. This list is the group set for the
    /// normal overview.
    /// </summary>
    public static List<int> allJobsLazy
    {
        get
        {
            if( m_allJobs != null ) return m_allJobs;
            m_allJobs = ServicesManager.GetVisibleServicesList().ConvertAll(x => (int)x);
            return m_allJobs;
        }
    }

    void LinkToolCancelled(LinkTool linkTool)
    {
    }

    void LinkToolDeactivated(LinkTool linkTool)
    {
    }
    
    /// <summary>
    /// When a link session finishes, the tool goes back to showing this ramp's existing connections
    /// across all services.
    /// </summary>
    void LinkToolFinished(LinkTool linkTool)
    {
        SetupLinkTool(allJobsLazy, RelationStatus.Self | RelationStatus.Connected, LinkTool.Mode.Normal | LinkTool.Mode.DrawRelations);
    }

    /// <summary>
    /// The go-to button is shown only when the row has a connected object, so this lookup is
    /// expected to find one.
    /// </summary>
    public void OnGoToFacility( FacilityLinkerView linkerView )
    {
        var connectedObject = m_linkTool.GetConnectedObject( new List<int>() {(int) linkerView.type} );
        DependencyResolver.Get<SHCamera>( true ).GoTo( connectedObject.position );
    }

    /// <summary>
    /// Starts an interactive linking session for this row's single service, showing every candidate
    /// status, including NoPath.
    /// </summary>
    public void OnLinkObject( FacilityLinkerView linkerView )
    {
        SetupLinkTool( new List<int>() {(int)linkerView.type}, RelationStatus.Self | RelationStatus.Available | RelationStatus.Connected | RelationStatus.NoPath | RelationStatus.AvailableButConnectedToAnother, LinkTool.Mode.Linking | LinkTool.Mode.DrawRelations );
    }

    /// <summary>
    /// For each service group with no existing link, picks the nearest eligible facility and issues
    /// a link command; commands that CheckCommand blocks are skipped silently. It iterates the
    /// static cache directly, so allJobsLazy must already have been read, as the SetupLinkTool
    /// calls in ParentWindowActiveStatusChanged do.
    /// </summary>
    public void LinkAll()
    {
        foreach( var jobType in m_allJobs )
        {
            var group = new List<int>() { jobType };
            // Services that are already linked are left alone, so pressing again only fills the
            // gaps.
            if( m_linkTool.GetConnectedObject( group ) != null ) continue;
                
            // With no tag, the provider returns every non-ignored facility for the group, and
            // FindClosest then filters them by relation status.
            var availableObjects = LinkedObjectsProvider( group, null );
            if( availableObjects.Count > 0 )
            {
                var closest = FindClosest( availableObjects );
                if( closest != null )
                {
                    SoundManager.mainAudio.PlaySound("Play_Connected");
                    // This ramp's side uses mode One and the facility's side uses Multiple, the
                    // same modes SetupLinkTool passes to the tool.
                    var command = new LinkObjectCommand(m_linkedObject.id, closest.id, LinkTool.GetHashCode( group ), 4, ObjectLinker.Mode.One, ObjectLinker.Mode.Multiple );
                    CommandBlocker blocker;
                    if( m_commandManager.CheckCommand( command, out blocker ) )
                    {
                        m_commandManager.ExecuteCommand( command );
                    }
                }
            }
        }
     
        UpdateConnections();
    }

    /// <summary>
    /// Walks the rows instead of the service list, so only facilities currently shown as connected
    /// are unlinked. Each group the facility belongs to gets its own command.
    /// </summary>
    public void UnlinkAll()
    {
        SoundManager.mainAudio.PlaySound("Play_Available");
        foreach( var facilityLinkerView in m_items )
        {
            var linkedObject = facilityLinkerView.connectedObject;
            if( linkedObject == null ) continue;
            var groups = ObjectLinker.GetGroups( linkedObject.id );
            foreach( var keyPair in groups )
            {
                // Same command shape as in LinkAll, but with 0 where LinkAll passes 4.
                var command = new LinkObjectCommand( m_linkedObject.id, linkedObject.id, keyPair.Key, 0, ObjectLinker.Mode.One, ObjectLinker.Mode.Multiple );
                CommandBlocker blocker;
                if( m_commandManager.CheckCommand( command, out blocker ) )
                {
                    m_commandManager.ExecuteCommand( command );
                }
            }
        }

        UpdateConnections();
    }

    /// <summary>
    /// Forces an overview refresh after a bulk change, then rebuilds the panel so the rows and bulk
    /// buttons show the new links.
    /// </summary>
    void UpdateConnections()
    {
        SetupLinkTool(allJobsLazy, RelationStatus.Self | RelationStatus.Connected, LinkTool.Mode.Normal | LinkTool.Mode.DrawRelations, true);
        UpdatePanel();
    }

    /// <summary>
    /// Pick the closest among available
    /// </summary>
    ILinkedObject FindClosest( List<ILinkedObject> objects )
    {
        // Only candidates that are Available, Connected or AvailableButConnectedToAnother count;
        // others, such as NoPath, are skipped. The straight-line distance to this ramp decides,
        // and on a tie the first candidate found is kept. An empty or fully filtered list gives
        // null. An exception is logged, and the best candidate found before it is returned.
        ILinkedObject closest = null;
        try
        {
            float minDistance = Single.MaxValue;
            foreach( var linkedObject in objects )
            {
                var status = m_linkTool.GetLocalRelationStatus( linkedObject );
                switch( status )
                {
                    case RelationStatus.Available:
                    case RelationStatus.Connected:
                    case RelationStatus.AvailableButConnectedToAnother:
                        break;
                    default:
                        continue;
                }

                var distance = Vector3.Distance( linkedObject.position, m_linkedObject.position );
                if( distance < minDistance )
                {
                    minDistance = distance;
                    closest = linkedObject;
                }
            }
        }
        catch( Exception e )
        {
            Debug.LogError( $"Could not find the closest facility to link. exception {e}" );
        }

        return closest;
    }

    /// <summary>
    /// Resets the tool to Normal without DrawRelations before hiding this object.
    /// </summary>
    void Close( bool deactivateLinkMode )
    {
        m_linkedObject = null;
        if( deactivateLinkMode ) SetupLinkTool(allJobsLazy, RelationStatus.Self | RelationStatus.Connected, LinkTool.Mode.Normal ) ;
        gameObject.SetActive( false );
    }

    /// <summary>
    /// Every link-tool change passes through here with the same provider and the One and Multiple
    /// link modes.
    /// </summary>
    void SetupLinkTool(List<int> groups, RelationStatus relationStatus, LinkTool.Mode mode, bool force = false, string tag = null )
    {
        // Compares the enum's text form, so the sound plays only when the mode is exactly Linking
        // plus DrawRelations. OnLinkObject and the fallback in ObjectStatusHasChanged reach it;
        // the DrawRelations-only preview in PointerHandler does not.
        if (mode.ToString() == "Linking, DrawRelations")
        {
            SoundManager.mainAudio.PlaySound("Play_WindowOpen");
        }
        m_linkTool.Setup( groups, relationStatus, mode, LinkedObjectsProvider, ObjectLinker.Mode.One, ObjectLinker.Mode.Multiple, force, tag );
    }

    /// <summary>
    /// Supplies candidates to the link tool. With the tag "closest" it returns the nearest eligible
    /// facility for each group; if none is eligible, it returns that group's facilities whose
    /// status is NoPath. Any other tag returns every non-ignored facility for all job types of all
    /// groups. A null groups list gives an empty result in both branches.
    /// </summary>
    public List<ILinkedObject> LinkedObjectsProvider( List<int> groups, string tag )
    {
        if( !string.IsNullOrEmpty( tag ) && tag == "closest" )
        {
            List<ILinkedObject> availableFacilitiesForLink = new List<ILinkedObject>();
            if( groups != null )
            {
                foreach( var group in groups )
                {
                    var facilities = DependencyResolver.Get<FacilitiesManager>( true ).GetFacilities( ServicesManager.GetJobTypes((CombinedServiceType)group) ).ConvertAll<ILinkedObject>( x => x as ILinkedObject ).Where( x => x.ignoreLinking == false ).ToList();
                    if( facilities.Count > 0 )
                    {
                        var closest = FindClosest( facilities );
                        if( closest != null )
                        {
                            availableFacilitiesForLink.Add( closest );
                        }
                        else
                        {
                            availableFacilitiesForLink.AddRange( facilities.Where( x => m_linkTool.GetLocalRelationStatus( x ) == RelationStatus.NoPath ) );
                        }
                    }   
                }
            }

            return availableFacilitiesForLink;
        }
        else
        {
            List<JobType> jobTypes = new List<JobType>();
            if( groups != null )
            {
                foreach( var group in groups )
                {
                    jobTypes.AddRange( ServicesManager.GetJobTypes((CombinedServiceType)group ));
                }
            }
            return DependencyResolver.Get<FacilitiesManager>( true ).GetFacilities( jobTypes ).ConvertAll<ILinkedObject>( x => x as ILinkedObject ).Where( x => x.ignoreLinking == false ).ToList();
        }
    }

	public void ChangedActiveStatus( bool active )
	{
    
	}

	/// <summary>
	/// Refreshes only for the object this panel shows, compared by reference.
	/// </summary>
	private void LinkedObjectUpdated( ILinkedObject linkedObject )
	{
		if( m_linkedObject == linkedObject )
		{
			UpdatePanel();
		}
	}

    /// <summary>
    /// This panel never uses a left panel, and -1 means no width override.
    /// </summary>
    public bool ShouldShowLeftPanel( out float overridenWidth )
    {
        overridenWidth = -1f;
        return false;
    }

    public float GetRightPanelWidth()
    {
        return 506;
    }
    
    /// <summary>
    /// Hovering a row previews that one service's relations without entering linking mode. It is
    /// ignored while a link session is running, so it never replaces that session. On exit, the
    /// overview of all services returns.
    /// </summary>
    private void PointerHandler( FacilityLinkerView linkerView, bool entered )
    {
        if( m_linkTool.started ) return;
        if( entered )
        {
            SetupLinkTool( new List<int>() {(int)linkerView.type}, RelationStatus.Self | RelationStatus.Available | RelationStatus.Connected | RelationStatus.NoPath | RelationStatus.AvailableButConnectedToAnother, LinkTool.Mode.DrawRelations );
        }
        else
        {
            SetupLinkTool( allJobsLazy, RelationStatus.Self | RelationStatus.Connected, LinkTool.Mode.Normal | LinkTool.Mode.DrawRelations );
        }
    }
    
    /// <summary>
    /// Hovering Link All previews its effect: the "closest" tag makes the provider return only the
    /// nearest eligible facility per service.
    /// </summary>
    private void LinkAllPointerHandler( LinkingHoveringButton button, bool hovered )
    {
        if( hovered )
        {
            SetupLinkTool( allJobsLazy, RelationStatus.Self | RelationStatus.Available | RelationStatus.Connected | RelationStatus.NoPath | RelationStatus.AvailableButConnectedToAnother, LinkTool.Mode.Normal | LinkTool.Mode.DrawRelations, true, "closest" );
        }
        else
        {
            SetupLinkTool( allJobsLazy, RelationStatus.Self | RelationStatus.Connected, LinkTool.Mode.Normal | LinkTool.Mode.DrawRelations, true );
        }
    }

    /// <summary>
    /// Hovering Unlink All shows only Connected relations, leaving out Self, to mark what would be
    /// removed.
    /// </summary>
    private void UnlinkAllPointerHandler( LinkingHoveringButton button, bool hovered )
    {
        if( hovered )
        {
            SetupLinkTool( allJobsLazy, RelationStatus.Connected, LinkTool.Mode.Normal | LinkTool.Mode.DrawRelations, true );
        } else
        {
            SetupLinkTool( allJobsLazy, RelationStatus.Self | RelationStatus.Connected, LinkTool.Mode.Normal | LinkTool.Mode.DrawRelations, true );
        }
    }
    
    /// <summary>
    /// Rebuilds the whole panel from current state: the schedule lock, host rows, one row per
    /// service, bulk buttons, flight data, vehicles and supported airplane types.
    /// </summary>
    public void UpdatePanel()
    {
        var facilitiesManager = DependencyResolver.Get<FacilitiesManager>( true );

        var totalAvailable = 0;
        var totalConnected = 0;
        
        var schedulableFlightsUnlocked = DependencyResolver.Get<LockManager>( true ).IsItemAvailable( LockManager.kFeatureCategory, "SchedulableFlights" );
        LockSchedule( !schedulableFlightsUnlocked );
        
        UpdateHostingServices();
        
        foreach( var item in m_items )
        {
            // A service counts as available only if at least one of its job types' facilities
            // takes part in linking. A row without one gets a null handler, which hides it.
            var serviceable = facilitiesManager.GetFacilities( ServicesManager.GetJobTypes( item.type ) ).Where( x => x.ignoreLinking == false ).ToList().Count > 0;
            if( !serviceable )
            {
                item.SetConnectedObject( null, null );
                continue;
            }
            
            var connectedObject = m_linkTool.GetConnectedObject( new List<int>() {(int)item.type} );
            
            // Example: with three serviceable rows and one connected, totalAvailable is 3 and
            // totalConnected is 1, so both Link All and Unlink All show. With all three linked,
            // only Unlink All stays.
            item.SetConnectedObject( connectedObject, PointerHandler );
            if( connectedObject != null ) totalConnected++;
            totalAvailable++;
        }

        // The hover handlers are assigned again on every refresh, replacing the previous ones.
        m_linkAll.GetComponent<LinkingHoveringButton>().PointerHandler = LinkAllPointerHandler;
        m_unlinkAll.GetComponent<LinkingHoveringButton>().PointerHandler = UnlinkAllPointerHandler;
        
        m_linkAll.gameObject.SetActive( totalConnected < totalAvailable );
        m_unlinkAll.gameObject.SetActive( totalConnected > 0 );
        
        m_noAvailableFacilities.SetActive( totalAvailable == 0 );
        
        m_noFlightData.SetActive( m_ramp.airliner == null );
        if( m_ramp.airliner != null )
        {
            m_noFlightData.SetActive( false );
            m_servicableAirlinerInfoView.gameObject.SetActive( true );
            m_flightInformationView.gameObject.SetActive(true);

            // ETA and STA both show the inbound arrival time, and ETD and STD both show the
            // inbound std, formatted as 24-hour hours and minutes.
            m_flightInformationView.aircraft.text = m_ramp.airliner.airplaneSettings.title;
            
            TimeSlotParking currentTimeSlot = m_ramp.airliner.flightDispatcher.timeSlot;
            m_flightInformationView.flight.text = currentTimeSlot.sharedFlightName;
            
            m_flightInformationView.eta.text = currentTimeSlot.inboundFlightData.arrivalTime.ToString( "HH:mm" );
            m_flightInformationView.etd.text = currentTimeSlot.inboundFlightData.std.ToString( "HH:mm" );
            m_flightInformationView.sta.text = currentTimeSlot.inboundFlightData.arrivalTime.ToString( "HH:mm" );
            m_flightInformationView.std.text = currentTimeSlot.inboundFlightData.std.ToString( "HH:mm" );
            // The number caption shows the airliner's registration, not the shared flight name.
            m_flightNumber.text = m_ramp.airliner.entity.registrationNumber;
        }
        else
        {
            m_noFlightData.SetActive( true );
            m_flightInformationView.flight.text = string.Empty;

            m_flightInformationView.gameObject.SetActive(false);
            m_flightNumber.text = string.Empty;
        }
        
        m_vehicleList.ShowVehicleList( m_ramp, m_ramp.virtualParking );
        m_airplaneTypes.ShowSupported( m_ramp.supportedTypes );
    }

    /// <summary>
    /// For each host row, vehicleCount stays -1 when the ramp's virtual parking has no workers
    /// configured, and the row shows the service as unavailable. Otherwise it counts the attached
    /// strategy staff subscribed to the row's job type, and vehicle keeps the last match. For
    /// example, two subscribed vehicles give a count of 2, and none give 0. Row types other than
    /// PaxHosting and LuggageHosting search for JobType.Invalid.
    /// </summary>
    void UpdateHostingServices()
    {
        foreach (var hostItem in m_hostItems)
        {
            AirfieldStrategyStaff vehicle = null;
            int vehicleCount = -1;

            JobType type = JobType.Invalid;
            if (hostItem.type == CombinedServiceType.PaxHosting)
                type = (JobType)RegularJobs.HostingPassengers;
            else if (hostItem.type == CombinedServiceType.LuggageHosting)
                type = (JobType)RegularJobs.HostingLuggage;

            // The lock name is the enum member's name. A locked service hides its row whatever
            // vehicles exist.
            string lockName = hostItem.type.ToString();
            bool unlocked = m_lockManager.IsItemAvailable(LockManager.kServiceCategory, lockName);

            if (m_ramp.virtualParking.settings.workersId.Count > 0)
            {
                vehicleCount = 0;
                foreach (var attachedVehicle in m_ramp.virtualParking.attachedVehicles)
                {
                    if ((attachedVehicle as AirfieldStrategyStaff) is AirfieldStrategyStaff strategyStaff)
                    {
                        if (strategyStaff.GetSubscribedRequestTypes().Contains(type))
                        {
                            vehicle = strategyStaff;
                            vehicleCount++;
                        }
                    }
                }
            }

            if (unlocked)
            {
                hostItem.gameObject.SetActive(true);
                hostItem.SetVehicle(vehicle, vehicleCount);
            }
            else
            {
                hostItem.gameObject.SetActive(false);
            }
        }
    }

	/// <summary>
	/// Pairs with UnsubscribeFromUpdate. Each call adds another copy of the handlers, since it uses
	/// +=.
	/// </summary>
	public void SubscribeForUpdate()
    {
        m_linkTool.LinkToolCancelled += LinkToolCancelled;
        m_linkTool.LinkToolFinished += LinkToolFinished;
        m_linkTool.LinkToolDeactivated += LinkToolDeactivated;
        m_linkTool.ObjectStatusHasChanged += ObjectStatusHasChanged;
	}

	/// <summary>
	/// Closes first, which resets the tool and hides this object, then detaches the events.
	/// </summary>
	public void UnsubscribeFromUpdate()
    {
        Close( true );
        m_linkTool.LinkToolCancelled -= LinkToolCancelled;
        m_linkTool.LinkToolFinished -= LinkToolFinished;
        m_linkTool.LinkToolDeactivated -= LinkToolDeactivated;
        m_linkTool.ObjectStatusHasChanged -= ObjectStatusHasChanged;
	}

    public void UpdateDesc( int index )
    {
    }

    private int m_currentSelectedFacility = 0;
    /// <summary>
    /// Stores the index that OnUpgrade reads, then redraws.
    /// </summary>
    public void SetFacility( int index )
    {
        m_currentSelectedFacility = index;
        UpdateDesc( index );
        UpdatePanel();
    }

    void ShowUpgrade( int currentFacility )
    {
        var level1Desc = m_ramp.GetFacility( m_currentSelectedFacility );
        var financeManager = DependencyResolver.Get<FinanceManager>( true );
        var level = m_ramp.GetNextLevelPrice( currentFacility, out var price );
    }
    
    /// <summary>
    /// Upgrades the facility at the selected index through the command manager, then redraws the
    /// panel.
    /// </summary>
    void OnUpgrade()
    {
        var command = new UpgradeFacilityCommand( m_ramp.GetFacility( m_currentSelectedFacility ));
        var commandManager = DependencyResolver.Get<CommandManager>( true );
        commandManager.CheckAndExecute( command );
        UpdatePanel();
    }

    /// <summary>
    /// Moves the camera to the ramp itself, whereas OnGoToFacility targets a linked facility.
    /// </summary>
    public void GoToParking()
    {
        DependencyResolver.Get<SHCamera>(true).GoTo(m_ramp.position);
    }
}
