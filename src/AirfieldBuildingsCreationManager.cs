/*
 * Creation manager for airfield buildings, backed by AirfieldBuildingsManager. A stencil placement
 * buys a new building, and editor recreation rebuilds one from a saved AirfieldBuildingEntity.
 * Results are wrapped in AirfieldBuildingObjectEditor instances tagged with the AirfieldBuilding
 * owner type and the settings name. SetupWithBuildingSettings must run before any editor is made,
 * since each one reads settings.name. StencilObjectCreated turns the preview object into an inert
 * stencil.
 */
using UnityEngine;
using DrateLix.Utilities;
using DrateLix.Game.Buildings;
using DrateLix.Builders;

public class AirfieldBuildingsCreationManager : CreationManager
{
    /// <summary>
    /// Names AirfieldBuildingsManager as the manager responsible for objects made here.
    /// </summary>
    public override System.Type managerType { get {
            return typeof(AirfieldBuildingsManager);
    } }

    /// <summary>
    /// Always builds an AirfieldBuildingObjectEditor; the as cast gives null when T cannot hold
    /// one.
    /// </summary>
    public override T CreateObjectEditor<T>(ulong entityId, GameObject editorsGameObject) { 
        return new AirfieldBuildingObjectEditor(new AirfieldBuildingObjectEditor.AirfieldBuildingObjectEditorEntity(entityId, ObjectEditor.EntityOwnerType.AirfieldBuilding, settings.name), editorsGameObject) as T;
    }

    public override ObjectEditor CreateNewObject(Transform stencil)
    {
        // The entity type comes from the Actor component on this stencil, so the bought building
        // matches the previewed actor class.
        System.Type entityType = GetEntityTypeForClassType();
        AirfieldBuilding airfieldBuilding = DependencyResolver.Get<AirfieldBuildingsManager>().BuyBuilding(entityType, settings.name, stencil);

        return CreateObjectEditor<AirfieldBuildingObjectEditor>(airfieldBuilding.entity.id, airfieldBuilding.gameObject);
    }

    public override GameObject CreateNewObjectForEditor(ObjectEditor objectEditor)
    {
        // Only AirfieldBuildingEntity is handled. Any other entity leaves newOb null, and the
        // editor's gameObject is then set to null.
        var airfieldBuildingEntity = objectEditor.objectEntity as AirfieldBuilding.AirfieldBuildingEntity;
        GameObject newOb = null;

        if ( airfieldBuildingEntity != null )
        {
            var manager = DependencyResolver.Get<AirfieldBuildingsManager>();

            // Copies the settings id from the editor entity and hands this stencil's transform to
            // PrepareToSave before the manager creates and registers the building.
            airfieldBuildingEntity.settingsId = objectEditor.entity.settingsId;
            airfieldBuildingEntity.PrepareToSave(transform);

            var newAirfieldBuilding = manager.CreateAndRegister(airfieldBuildingEntity);
            newAirfieldBuilding.BroadcastMessage("InitAfterLoadingBroadCast", SendMessageOptions.DontRequireReceiver);

            if ( newAirfieldBuilding )
            {
                newOb = newAirfieldBuilding.gameObject;
            }
        }

        // Assigned on every path, so a failed creation leaves the editor holding no object.
        objectEditor.gameObject = newOb;

        return newOb;
    }

    public override void StencilObjectCreated()
    {
        base.StencilObjectCreated();

        foreach (var go in new[] { gameObject })
        {
            if (go == null)
                continue;

            // Arrows are read from the building component's object. The building is then disabled
            // so the stencil does not run its behaviour.
            var airfieldBuilding = go.GetComponent<AirfieldBuilding>();
            var arrows = airfieldBuilding.GetComponents<AnimatedDirectionArrow>();
            foreach (var a in arrows)
            {
                a.TryShow();
            }

            if(airfieldBuilding != null)
            {
                airfieldBuilding.enabled = false;
            }

            var embeddedLines = go.GetComponentsInChildren<EmbeddedLine>();
            if (embeddedLines != null)
            {
                for (int i = 0; i < embeddedLines.Length; i++)
                {
                    embeddedLines[i].InitStencil();
                }
            }

            // Transform.Find with a plain name searches direct children only, so nested traffic
            // objects elsewhere are not hidden.
            var trafficIndicators = go.transform.Find("TrafficSystemObjects");
            if (trafficIndicators != null)
            {
                trafficIndicators.gameObject.SetActive(false);
            }
        }
    }
}
