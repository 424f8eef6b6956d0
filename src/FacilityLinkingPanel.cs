/*
 * Drives the ramp-linking controls for one FacilityWithSlots. Awake creates the LinkTool, and
 * ShowInfoForFacility must then set the facility and its link groups before UpdatePanel, the
 * button handlers or the hover handlers run, because all of them read those fields. The LinkTool
 * is switched between three setups: a hover preview, an interactive linking session, and idle
 * (null groups, None mode). Link and unlink requests go to the CommandManager as LinkObjectCommand
 * objects, and each is checked before it runs. After that the tool is reset and the buttons are
 * redrawn. Whatever the groups or tag, the candidate objects come from every AirlinerParking
 * building.
 */
using System.Collections.Generic;
using DrateLix.Commands;
using DrateLix.Game.Buildings;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.UI;

public class FacilityLinkingPanel : MonoBehaviour
{
    /// <summary>
    /// Link and link-all are shown only while the facility has no Connected relation; relink and
    /// unlink-all are shown only while it has one. UpdatePanel fetches a LinkingHoveringButton from
    /// each of these buttons, so each must carry that component.
    /// </summary>
    [SerializeField] private Button m_linkToRamp      = default;
    [SerializeField] private Button m_relinkRamps     = default;
    [SerializeField] private Button m_linkToAllAvailableRamps = default;
    [SerializeField] private Button m_unlinkAll       = default;

    private LinkTool                    m_linkTool    = null;
    /// <summary>
    /// Holds CombinedServiceType values, stored as ints, for the services this facility supports.
    /// It is rebuilt on each ShowInfoForFacility and passed as the group list to every non-idle
    /// tool setup.
    /// </summary>
    private List<int>                   m_linkGroups;
    private FacilityWithSlots           m_facility    = default;

    private void Awake()
    {
        m_linkTool = new LinkTool();
    }
    
    public void SubscribeForUpdate()
    {
        // Pair each call with UnsubscribeFromUpdate; with two subscribes in a row, each handler
        // runs twice per event.
        m_linkTool.LinkToolFinished += LinkToolFinished;
        m_linkTool.ObjectStatusHasChanged += ObjectStatusHasChanged;
    }

    public void UnsubscribeFromUpdate()
    {
        // The tool goes idle before the handlers detach, so no preview or linking session outlives
        // the panel's subscription.
        SetupLinkTool(null, RelationStatus.None, LinkTool.Mode.None);
        m_linkTool.LinkToolFinished -= LinkToolFinished;
        m_linkTool.ObjectStatusHasChanged -= ObjectStatusHasChanged;
    }

    public void ShowInfoForFacility(FacilityWithSlots facility)
    {
        m_facility = facility;
        // m_facility must be assigned before GetLinkGroups, which calls IsSupportingJobType on it.
        m_linkTool.linkedObject = m_facility;
        m_linkGroups = GetLinkGroups();
       
        UpdatePanel();
    }

    /// <summary>
    /// Picks the next tool setup from the status change. The tag "multiple", set by OnLinkToRamp,
    /// keeps the linking session open and carries the tag forward. A new Connected or Available
    /// status drops back to a normal view that shows only self and connected relations. Any other
    /// status reopens linking without the tag.
    /// </summary>
    void ObjectStatusHasChanged(LinkTool linkTool, ILinkedObject linkedObject, RelationStatus newRelationStatus, string tag)
    {
        if(!string.IsNullOrEmpty(tag) && tag == "multiple")
        {
            SetupLinkTool(m_linkGroups,
                RelationStatus.Self |
                RelationStatus.Available |
                RelationStatus.Connected |
                RelationStatus.NoPath |
                RelationStatus.AvailableButConnectedToAnother,
                LinkTool.Mode.Linking | LinkTool.Mode.DrawRelations,
                true,
                tag
            );
        }
        else if(newRelationStatus == RelationStatus.Connected || newRelationStatus == RelationStatus.Available)
        {
            SetupLinkTool(m_linkGroups, 
                RelationStatus.Self | 
                RelationStatus.Connected,  
                LinkTool.Mode.Normal | LinkTool.Mode.DrawRelations);
        } 
        else
        {
            SetupLinkTool(m_linkGroups,
                RelationStatus.Self |
                RelationStatus.Available |
                RelationStatus.Connected  |
                RelationStatus.NoPath |
                RelationStatus.AvailableButConnectedToAnother,
                LinkTool.Mode.Linking | LinkTool.Mode.DrawRelations,
                true
            );
        }

        // The buttons are redrawn in every branch, because a status change may add or remove the
        // facility's only Connected link.
        UpdatePanel();
    }

    public void ParentWindowActiveStatusChanged(bool active)
    {
        
    }

    /// <summary>
    /// Ignores both groups and tag and returns one entry per AirlinerParking. It returns an empty
    /// list, not null, when the manager yields null, so callers can test Count safely.
    /// </summary>
    public List<ILinkedObject> LinkedObjectsProvider(List<int> groups, string tag)
    {
        List<ILinkedObject> objects = new List<ILinkedObject>();
        List<AirfieldBuilding> parkings = DependencyResolver.Get<AirfieldBuildingsManager>().GetAirfieldBuildings(typeof(AirlinerParking));

        if (parkings != null)
        {
            objects.AddRange(parkings.ConvertAll(x => x.GetComponent<ILinkedObject>()));
        }

        return objects;
    }


    /// <summary>
    /// Adds a service once for each of its job types the facility supports. A service with two
    /// supported job types therefore appears twice; for example, 0 and 1 supported by service 3
    /// give [3, 3].
    /// </summary>
    List<int> GetLinkGroups()
    {
        List<int> linkGroups = new List<int>();

        foreach (CombinedServiceType combinedServiceType in System.Enum.GetValues(typeof(CombinedServiceType)))
        {
            List<JobType> jobs = ServicesManager.GetJobTypes(combinedServiceType);

            foreach(JobType jobType in jobs)
            {
                if(m_facility.IsSupportingJobType(jobType))
                {
                    linkGroups.Add((int)combinedServiceType);
                }
            }
        }
        return linkGroups;
    }

    /// <summary>
    /// For each link group that has no connected object yet, this links the facility to every
    /// parking whose local status is Available or AvailableButConnectedToAnother, so one group may
    /// get several links in one pass.
    /// </summary>
    private void LinkAll()
    {
        CommandManager commandManager = DependencyResolver.Get<CommandManager>();

        // m_linkGroups holds ints; the foreach casts each one to CombinedServiceType, and it is
        // cast back to int where a group list is needed.
        foreach (CombinedServiceType combinedServiceType in m_linkGroups)
        {
            if(m_linkTool.GetConnectedObject(new List<int> { (int)combinedServiceType }) == null)
            {
                List<int> singleGroup = new List<int>() { (int)combinedServiceType };
                List<ILinkedObject> tmp = LinkedObjectsProvider(singleGroup, null);

                if (tmp.Count > 0)
                {
                    foreach (ILinkedObject linkedObject in tmp)
                    {
                        RelationStatus status = m_linkTool.GetLocalRelationStatus(linkedObject);
                        if (status == RelationStatus.Available || status == RelationStatus.AvailableButConnectedToAnother)
                        {
                            // The relation value is the LinkTool hash of a single-group list, so
                            // each link records exactly one service group, with status Connected
                            // stored as its int value.
                            LinkObjectCommand linkObjectCommand = new LinkObjectCommand(m_facility.id, linkedObject.id, LinkTool.GetHashCode(singleGroup), (int)RelationStatus.Connected
                                                                         , ObjectLinker.Mode.Multiple
                                                                         , ObjectLinker.Mode.One);

                            // The sound plays before the command check, so it also plays for a
                            // link that the CommandManager then blocks.
                            SoundManager.mainAudio.PlaySound("Play_Connected");

                            if (commandManager.CheckCommand(linkObjectCommand, out CommandBlocker eventBlocker))
                            {
                                commandManager.ExecuteCommand(linkObjectCommand);
                            }
                        }
                    }
                }
            }
        }

        UpdateConnections();
    }


    /// <summary>
    /// Sends, for each related id, a LinkObjectCommand with status 0. The group value is the hash
    /// of the whole m_linkGroups list, not of single groups as LinkAll uses.
    /// </summary>
    public void OnUnlinkAll()
    {
        SoundManager.mainAudio.PlaySound("Play_Available");
        CommandManager commandManager = DependencyResolver.Get<CommandManager>();

        foreach (ulong relObjID in ObjectLinker.GetRelations(m_facility.id))
        {
            int groups = LinkTool.GetHashCode(m_linkGroups);

            LinkObjectCommand linkObjectCommand = new LinkObjectCommand(m_facility.id, relObjID, groups, 0
                                                                         , ObjectLinker.Mode.Multiple
                                                                         , ObjectLinker.Mode.One);

            if (commandManager.CheckCommand(linkObjectCommand, out CommandBlocker eventBlocker))
            {
                commandManager.ExecuteCommand(linkObjectCommand);
            }
        }

        UpdateConnections();
    }

    /// <summary>
    /// Runs after link changes: the tool goes idle and the button set is re-evaluated against the
    /// new relations.
    /// </summary>
    void UpdateConnections()
    {
        SetupLinkTool(null, RelationStatus.None, LinkTool.Mode.None);
        UpdatePanel();
    }

    /// <summary>
    /// Opens an interactive session tagged "multiple". ObjectStatusHasChanged looks for this tag to
    /// keep linking open after each link the user makes.
    /// </summary>
    public void OnLinkToRamp()
    {
        SetupLinkTool(m_linkGroups,
            RelationStatus.Self |
            RelationStatus.Available |
            RelationStatus.Connected |
            RelationStatus.NoPath |
            RelationStatus.AvailableButConnectedToAnother,
            LinkTool.Mode.Linking | LinkTool.Mode.DrawRelations,
            false,
            "multiple"
        );
    }

    public void OnLinkToAllAvailableRamps()
    {
        LinkAll();
    }



    /// <summary>
    /// Ends the session with the close sound and idles the tool; the buttons are not redrawn here.
    /// </summary>
    void LinkToolFinished(LinkTool linkTool)
    {
        SoundManager.mainAudio.PlaySound("Play_WindowClose");
        SetupLinkTool(null, RelationStatus.None, LinkTool.Mode.None);
    }
    void SetupLinkTool(List<int> groups, RelationStatus relationStatus, LinkTool.Mode mode, bool force = false, string tag = null)
	{
        // For a flags enum this string matches only when the value holds exactly Linking and
        // DrawRelations. The open sound therefore fires for linking sessions, but not for Normal
        // previews or for the idle reset.
        if(mode.ToString() == "Linking, DrawRelations")
        {
            Debug.Log("LINKING TOOL ACTIVE");
            SoundManager.mainAudio.PlaySound("Play_WindowOpen");

        }
	    // Every setup uses this panel's provider and the same Multiple/One object-linker modes, so
	    // only groups, statuses, mode, force and tag vary.
	    m_linkTool.Setup(groups, relationStatus, mode, LinkedObjectsProvider, ObjectLinker.Mode.Multiple, 
            ObjectLinker.Mode.One, force, tag);
	}

    /// <summary>
    /// While a link button is hovered, shows every relation status as a preview; leaving the button
    /// idles the tool.
    /// </summary>
    private void PointerHandler(LinkingHoveringButton button, bool hovered)
    {
        if(hovered)
        {
            SetupLinkTool(m_linkGroups, 
                RelationStatus.Self | 
                RelationStatus.Available | 
                RelationStatus.Connected | 
                RelationStatus.NoPath |
                RelationStatus.AvailableButConnectedToAnother, 
                LinkTool.Mode.Normal | LinkTool.Mode.DrawRelations, true);
        }
        else
        {
            SetupLinkTool(null, RelationStatus.None, LinkTool.Mode.None);
        }
    }

    /// <summary>
    /// The unlink-all hover previews only Connected relations, which are the ones OnUnlinkAll would
    /// remove.
    /// </summary>
    private void UnlinkPointerHandler(LinkingHoveringButton button, bool hovered)
    {
        if (hovered)
        {
            SetupLinkTool(m_linkGroups,
                RelationStatus.Connected,
                LinkTool.Mode.Normal | LinkTool.Mode.DrawRelations, true);
        }
        else
        {
            SetupLinkTool(null, RelationStatus.None, LinkTool.Mode.None);
        }
    }

    public void UpdatePanel()
    {
        bool airlinerLinked = false;

        // The lookup may return null when the facility has no relations; that case leaves
        // airlinerLinked false.
        List<ulong> m_linkedObjects = ObjectLinker.GetRelations(this.m_facility.id);

        if (m_linkedObjects != null)
        {
            foreach (ulong id in m_linkedObjects)
            {
                // Stops at the first Connected relation; relations in any other status do not
                // count as linked.
                if (ObjectLinker.GetRelationStatus(this.m_facility.id, id) == (int)RelationStatus.Connected)
                {
                    airlinerLinked = true;
                    break;
                }
            }
        }

        m_linkToRamp.gameObject.SetActive(!airlinerLinked);
        m_relinkRamps.gameObject.SetActive(airlinerLinked);
        m_linkToAllAvailableRamps.gameObject.SetActive(!airlinerLinked);
        m_unlinkAll.gameObject.SetActive(airlinerLinked);

        // These handlers are reassigned on each redraw; unlink-all gets the handler that previews
        // connected relations only.
        m_linkToRamp.GetComponent<LinkingHoveringButton>().PointerHandler = PointerHandler;
        m_relinkRamps.GetComponent<LinkingHoveringButton>().PointerHandler = PointerHandler;
        m_linkToAllAvailableRamps.GetComponent<LinkingHoveringButton>().PointerHandler = PointerHandler;
        m_unlinkAll.GetComponent<LinkingHoveringButton>().PointerHandler = UnlinkPointerHandler;
    }
}
