/*
 * Road placement tool for the top panel. The constructor resolves the managers and registers a
 * LineIntersectionLense, which OnDestroy unregisters. Activate collects blockers from placed
 * constructions' road shapes and from terminals, hands them to the road builder manager, and turns
 * on the snapping UI and three lenses; Deactivate turns them off again. BuildSegment turns the
 * stencil's snapped start and end into a BuildRoadCommand, runs it only if the command manager
 * approves it, and then restarts the stencil at the old end so roads can be chained. Prices and
 * tooltips come from the road builder manager's per-type settings.
 */
using System.Collections.Generic;
using DrateLix.Builders;
using DrateLix.Builders.Terminals;
using DrateLix.Commands;
using DrateLix.Lenses;
using DrateLix.Roads;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;

public class RoadBuilderTool : LineBuilderTool<TrafficRoadContentProvider, TrafficRoadContent, TrafficRoadObject, TrafficRoadObject.TrafficRoadObjectEntity>,
                                                                  ITopPanelTool
{
    private NewRoadBuilderManager m_roadBuilderManager;
    private ConstructionManager   m_constructionManager;
    private TerrainManager        m_terrainManager;
    
    private LineIntersectionLense m_lineIntersectionLense;
    private SimpleUnityLogger     m_logger;

    public RoadBuilderTool(SimpleUnityLogger logger)
    {
        m_logger            = logger;
        m_constructionManager = DependencyResolver.Get<ConstructionManager>(true);
        m_roadBuilderManager  = DependencyResolver.Get<NewRoadBuilderManager>(true);
        m_terrainManager      = DependencyResolver.Get<TerrainManager     >(true);
        
        // One lens per tool instance, registered globally; OnDestroy must unregister it.
        m_lineIntersectionLense = new LineIntersectionLense(m_roadBuilderManager, m_roadBuilderManager.intersectionLenseContent, null);
        LenseManager.Register(m_lineIntersectionLense);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        LenseManager.Unregister(m_lineIntersectionLense);
    }

    protected override void BuildSegment()
    {
        // Start and end closer than 0.01 units count as the same point, so the player gets a
        // localized notice and nothing is built.
        if (Vector3.Distance(m_stencyl.startSnapping.position, m_stencyl.endSnapping.position) < 0.01f)
        {

            m_logger.LogWarning("Can't place a road, start and end are the same");
            ScreenNotifications.Add(LocalizationManager.GetLocalized("CANT_PLACE_A_ROAD_START_AND_END_ARE_THE_SAME_ERROR"));

            return;
        }

        // The end is read before the stencil is hidden and the command runs, and the next stencil
        // starts there, so the next segment continues from this one.
        var end = m_stencyl.endSnapping.position;

        var command  = new BuildRoadCommand(typeId, m_stencyl.startSnapping.position, m_stencyl.endSnapping.position);

        if (m_commandManager.CheckCommand(command, out var blocker))
        {
            // The stencil is hidden while the command executes, then shown again with the current
            // type at the previous end.
            HideStencyl();
            m_commandManager.ExecuteCommand(command);
            ShowStencyl(m_typeId, end);
            
            LenseManager.Update<LineIntersectionLense>(lense =>
                                                       {
                                                       });
        }
        else
        {
            // failedCommand is set only for the duration of the error log and then cleared.
            m_commandManager.failedCommand = command;
            m_logger.LogError($"Couldn't build road {blocker.description}");
            m_commandManager.failedCommand = null;
        }
    }
    
    // we want to snap the road to the closest angle/grid.
    public override bool useGridSnapping => true;

    public override void Activate(IInputManager manager)
    {
        base.Activate(manager);

        m_uiController?.ShowHelper(UIController.UIHelperWindow.Road, true);
        m_uiController?.GetRoadSnappingPanel().gameObject.SetActive(true);

        // Blockers are rebuilt from the current constructions on every activation.
        var blockers = new List<Blocker>();
        if (m_constructionManager != null)
        {
            foreach (var gameObjectInfo in m_constructionManager.m_objects)
            {
                var shapedObject = gameObjectInfo.shapeObject;
                if (shapedObject != null)
                {
                    // Each construction that has a shape object contributes its Road-layer shape,
                    // tagged with its placement destination.
                    var shape = shapedObject.GetShape(ShapeLayer.Road, false);
                    
                    blockers.Add(new Blocker(shape, gameObjectInfo.placementDestination));
                }
            }

            // Terminal shapes are added only when m_constructionManager is non-null, since this
            // loop sits inside that check.
            foreach (var terminal in DependencyResolver.Get<TerminalBuilder>(true).terminals)
            {
                blockers.Add(new Blocker(terminal.shape, GameObjectInfo.PlacementDestination.terminal));     
            }
        }

        // PrepareToPlacingObjects runs before the new blocker list is assigned.
        m_roadBuilderManager.PrepareToPlacingObjects();

        m_roadBuilderManager.blockerObjects = blockers;

        LenseManager.Activate<ConnectionPointsLense>(lense => lense.Setup("Roads", m_typeId));
        LenseManager.Activate<LineIntersectionLense>(lense => lense.Setup(m_typeId));
        LenseManager.Activate<SpacingAreaLense     >(x     => x.SetupForRoadAreas()   );
    }

    public override void Deactivate()
    {
        base.Deactivate();
        
        m_uiController?.ShowHelper(UIController.UIHelperWindow.Road, false);
        m_uiController?.GetRoadSnappingPanel().gameObject.SetActive(false); 
        
        LenseManager.Deactivate<ConnectionPointsLense>();
        LenseManager.Deactivate<LineIntersectionLense>();
        LenseManager.Deactivate<SpacingAreaLense     >();
    }

    protected override float GetCost(TypeId typeId)
    {
        return m_roadBuilderManager.GetCostForTypeId(typeId);
    }

    protected override ILineBuilder<TrafficRoadContentProvider, TrafficRoadContent, TrafficRoadObject,
        TrafficRoadObject.TrafficRoadObjectEntity> GetLineBuilder()
    {
        return m_roadBuilderManager;
    }

    public float GetPriceFor(string itemName)
    {
        return GetCost(itemName);
    }

    public string GetToolTipFor(string itemName)
    {
        // Unknown item names give an empty tooltip; otherwise the localized format receives the
        // visible name as {0} and the money-formatted cost as {1}.
        if (!m_roadBuilderManager.lineBuilderTypesSettings.TryGetValue(itemName, out var lineSize))
            return ""; // shouldn't happen.

        return string.Format(LocalizationManager.GetLocalized("ROAD_BUILDING_COST_STRING"), lineSize.visibleName,
                             StringFormatHelper.ConvertToMoneyFormat(lineSize.cost, 2));;
    }
}
