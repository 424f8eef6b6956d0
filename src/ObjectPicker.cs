/*
 * Finds the clickable object under the cursor, highlights it, shows its tooltip and info panel,
 * and reports clicks. Start records the press position and target, Update refreshes the hover
 * state each frame, and Finish counts a click only if the mouse moved at most 10 pixels before
 * Release clears everything. While a linked object is hovered, a LinkTool is pointed at it to draw
 * its relations and is reset when hovering ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Settings;
using DrateLix.Commands;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Utilities;

public class ObjectPicker: DrateLix.Object
{
    private IInputManager m_inputManager;
    private UIController m_uiController;
    private IClickableObject m_clickableObject;

    /// <summary>
    /// Reused buffer for RaycastNonAlloc, so at most 32 hits are considered per ray.
    /// </summary>
    private RaycastHit[] m_raycastResults = new RaycastHit[32];

    private Vector2 m_startMouseDownPosition;

    public bool openWindows = true;

    public Action<IClickableObject> HandleClick;
    
    public ObjectPicker(IInputManager inputManager, UIController uiController)
    {
        m_inputManager = inputManager;
        m_uiController = uiController;
    }

    /// <summary>
    /// Returns the hit so the caller can tell whether the press began on something clickable; the
    /// stored object is what Finish acts on.
    /// </summary>
    public (IClickableObject, GameObject) Start()
    {
        m_startMouseDownPosition = m_inputManager.mousePosition;
        var raycastResult = Raycast();
        m_clickableObject = raycastResult.Item1;
        return raycastResult;
    }

    public void Update(bool isOverUI)
    {
        // Updates colliders to moved transforms so the raycast below sees this frame's positions.
        Physics.SyncTransforms();
        // With the cursor hidden, hover state is dropped and all highlights cleared.
        if (!Cursor.visible)
        {
            m_clickableObject = null;
            Highlighter.Clear();
            HideToolTip();
            return;
        }

        if (isOverUI)
        {
            if (m_clickableObject != null)
            {
                Highlighter.Highlight(m_clickableObject, false, m_inputManager.mousePosition);
                m_clickableObject = null;
                HideToolTip();
            }
            return;
        }

        var raycastResult = Raycast();
        var clickable = raycastResult.Item1;
        // Moving onto a different object, or onto nothing, unhighlights the old one first.
        if (m_clickableObject != null && clickable != m_clickableObject)
        {
            Highlighter.Highlight(m_clickableObject, false, m_inputManager.mousePosition);
            HideToolTip();
            m_clickableObject = null;
        }

        if (clickable != null)
        {
            // The info panel refreshes only when the hovered object changes or the panel was
            // hidden, not every frame.
            if (clickable != m_clickableObject || m_uiController.IsObjectPanelHidden())
            {
                var infoPanelData = clickable.GetObjectInfoData();
                if (infoPanelData != null)
                {
                    m_uiController.ShowObjectInfoPanel(infoPanelData);
                }
            }

            m_clickableObject = clickable;
            Highlighter.Highlight(m_clickableObject, true, m_inputManager.mousePosition);
            var message = m_clickableObject.GetToolTipMessage(out var isSettingsId);
            // Debug tooltips show an actor's or linked editor's entity id; other objects then show
            // nothing.
            if (m_uiController.enabledDebugToolTip)
            {
                if (m_clickableObject is Actor actor)
                {
                    ShowToolTip(actor.entity.id.ToString());
                } else
                {
                    var objectLink = (m_clickableObject as ObjectEditorLink);
                    if (objectLink != null)
                    {
                        ShowToolTip(objectLink.objectEditor.objectEntityId.ToString());
                    }
                }

            } else if (isSettingsId)
            {
                // Here the message is a settings id that ShowToolTipSettings turns into a title.
                ShowToolTipSettings(message);
            }else
            {
                ShowToolTip(message);
            }
        }

        if (m_clickableObject != null)
        {
            // Uses the hovered object's ILinkedObject component or, failing that, the terminal
            // facility of an AirfieldFacilitiesBuilding.
            var objectLink = m_clickableObject as ObjectEditorLink;
            ILinkedObject linkedObject = null;
            if (objectLink != null)
            {
                linkedObject = objectLink.gameObject.GetComponent<ILinkedObject>();
                if (linkedObject == null)
                {
                    var airfieldFacilitiesBuilding = objectLink.gameObject.GetComponent<AirfieldFacilitiesBuilding>();
                    if (airfieldFacilitiesBuilding != null)
                    {
                        linkedObject = airfieldFacilitiesBuilding.GetFacility((AirfieldFacilitiesManager.BuildingType.Terminal));
                    }
                }
            }
            // Reconfigured only when the linked object changes: Normal mode first, then with
            // DrawRelations added. Hovering nothing resets to Normal and clears the link.
            if (linkedObject != null && m_linkTool.linkedObject != linkedObject)
            {
                m_linkTool.linkedObject = linkedObject;
                SetupLinkTool(allJobsLazy, RelationStatus.Self | RelationStatus.Connected, LinkTool.Mode.Normal);
                SetupLinkTool(allJobsLazy, RelationStatus.Self | RelationStatus.Connected,
                    LinkTool.Mode.Normal | LinkTool.Mode.DrawRelations);
            }
        } else if (m_linkTool.linkedObject != null)
        {
            SetupLinkTool(allJobsLazy, RelationStatus.Self | RelationStatus.Connected, LinkTool.Mode.Normal);
            m_linkTool.linkedObject = null;
        }
    }

    public void ShowToolTip(string message)
    {
        if (!Global.tooltipBlocked)
        {
            m_uiController.ShowToolTip(message);
        }
    }

    /// <summary>
    /// The tooltip honours Global.tooltipBlocked, but the info panel is hidden regardless.
    /// </summary>
    public void HideToolTip()
    {
        if (!Global.tooltipBlocked)
        {
            m_uiController.HideToolTip();
        }

        m_uiController.HideObjectInfoPanel();
    }

    /// <summary>
    /// Checks building settings, then airfield staff, then terminal staff; the first match wins,
    /// and no match or an empty title shows nothing.
    /// </summary>
    private void ShowToolTipSettings(string settingsId)
    {
        var title = string.Empty;
        BuildingsSettingsCommon buildingSettings;
        StaffSettings staffSettings;
        StaffSettings staffSettingsTerminal;
        if (DependencyResolver.Get<ConstructionManager>().buildingSettings.TryGetValue(settingsId, out buildingSettings))
        {
            title = buildingSettings.title;
        } else if (DependencyResolver.Get<AirfieldStaffManager>().staffSettings.TryGetValue(settingsId, out staffSettings))
        {
            title = staffSettings.title;
        } else if (DependencyResolver.Get<TerminalStaffManager>().staffSettings.TryGetValue(settingsId, out staffSettingsTerminal))
        {
            title = staffSettingsTerminal.title;
        }

        if (!string.IsNullOrEmpty(title))
        {
            ShowToolTip(title);
        }
    }

    /// <summary>
    /// Squared distance 100 means 10 pixels: a move of (6, 8) gives 100 and is a click, while (8,
    /// 8) gives 128 and is a drag. ignoreDiff lifts this limit for HandleClick only, not for
    /// opening the window.
    /// </summary>
    public void Finish(bool ignoreDiff = false)
    {
        var diff =(m_inputManager.mousePosition - m_startMouseDownPosition);
        if (openWindows && m_clickableObject != null && diff.sqrMagnitude <= 100f)
        {
            m_uiController.windowManager.OpenObjectWindow(m_clickableObject);
        }

        if (m_clickableObject != null)
        {
            if (ignoreDiff || diff.sqrMagnitude <= 100f)
            {
                HandleClick?.Invoke(m_clickableObject);
            }
        }

        SetupLinkTool(allJobsLazy, RelationStatus.Self | RelationStatus.Connected, LinkTool.Mode.Normal);
        Release();
    }

    public void Release()
    {
        if (m_clickableObject != null)
        {
            Highlighter.Highlight(m_clickableObject, false, m_inputManager.mousePosition);
            HideToolTip();
            m_clickableObject = null;
        }
    }

    /// <summary>
    /// Keeps the hit with the highest selectionPriority, ties going to the nearer one: priority 100
    /// at distance 5 loses to 400 at 20. When physics hit only non-clickable colliders,
    /// NonPhysicsRaycast is tried and the returned GameObject stays null.
    /// </summary>
    private (IClickableObject, GameObject) Raycast()
    {
        var worldInput = m_inputManager.GetWorldInput();
        var inputRay = worldInput.inputRay;
        IClickableObject result = null;
        GameObject foundObject = null;
        int count;
        if ((count = Physics.RaycastNonAlloc(inputRay, m_raycastResults)) > 0)
        {
            var closest = 0f;
            for (int i = 0; i < count; i++)
            {
                var clickable = m_raycastResults[i].transform.GetComponent<IClickableObject>();
                var thisObject = m_raycastResults[i].transform.gameObject;
                if (clickable != null)
                {
                    if (result == null || (int) clickable.selectionPriority > (int) result.selectionPriority)
                    {
                        result = clickable;
                        closest = m_raycastResults[i].distance;
                        foundObject = thisObject;
                    } else if (clickable.selectionPriority == result.selectionPriority && closest > m_raycastResults[i].distance)
                    {
                        result = clickable;
                        closest = m_raycastResults[i].distance;
                        foundObject = thisObject;
                    }
                }
            }
                        
            if (result == null)
            {
                Vector3 intersection;
                var nonPhysResult = NonPhysicsRaycast.Raycast(worldInput, out intersection);
                if (nonPhysResult != null && nonPhysResult is IClickableObject)
                {
                    result = nonPhysResult as IClickableObject;
                }
            }

        }

        return (result, foundObject);
    }

    private static List<int> m_allJobs;
    /// <summary>
    /// Built from the visible services on first access, then cached in a static shared by all
    /// pickers.
    /// </summary>
    public static List<int> allJobsLazy
    {
        get
        {
            if (m_allJobs != null)
            {
                return m_allJobs;
            }

            m_allJobs = ServicesManager.GetVisibleServicesList().ConvertAll(x => (int)x);
            return m_allJobs;
        }
    }

    private LinkTool m_linkTool = new LinkTool();
    private void SetupLinkTool(List<int> groups, RelationStatus relationStatus, LinkTool.Mode mode, bool force = false,
        string tag = null)
    {
        m_linkTool.Setup(groups, relationStatus, mode, LinkedObjectsProvider, ObjectLinker.Mode.Multiple,
            ObjectLinker.Mode.Multiple, force, tag);
    }

    /// <summary>
    /// Group ints are cast back to CombinedServiceType to collect job types; a null list yields
    /// none. Facilities with ignoreLinking are dropped, while every airliner parking's
    /// ILinkedObject is appended without that filter.
    /// </summary>
    public List<ILinkedObject> LinkedObjectsProvider(List<int> groups, string tag)
    {
        var jobTypes = new List<JobType>();
        if (groups != null)
        {
            foreach (var group in groups)
            {
                jobTypes.AddRange(ServicesManager.GetJobTypes((CombinedServiceType) group));
            }
        }

        var simpleFacilities = DependencyResolver.Get<FacilitiesManager>().GetFacilities(jobTypes)
            .ConvertAll(x => (ILinkedObject) x).Where(x => !x.ignoreLinking).ToList();
        var parking = DependencyResolver.Get<AirfieldBuildingsManager>()
            .GetAirfieldBuildings(typeof(AirlinerParking));
        if (parking != null)
        {
            simpleFacilities.AddRange(parking.ConvertAll(x => x.GetComponent<ILinkedObject>()));
        }
        return simpleFacilities;
    }
}
