/*
 * Routes editor lifecycle events for an object carrying an AirfieldBuilding component.
 * Deletion-prompt queries are passed to that component. Both a move and the editor's destruction
 * hand the building to the AirfieldBuildingsManager, resolved through DependencyResolver, for
 * removal.
 */
using UnityEngine;

using DrateLix.Game.Buildings;
using DrateLix.Utilities;

public class AirfieldBuildingObjectEditor : ObjectEditor
{
    public override bool IsDeletionPromptRequired()
    {
        // Unlike the provider lookup below, this accepts a null gameObject. A missing object or
        // component means no prompt is required.
        AirfieldBuilding component = gameObject == null ? null : gameObject.GetComponent<AirfieldBuilding>();
        return component != null && component.IsDeletionPromptRequired();
    }

    public override IDeletionPromptProvider GetDeletionPromptProvider()
    {
        // A missing component gives the caller a null provider instead of an exception.
        var building = gameObject.GetComponent<AirfieldBuilding>();
        if (building == null)
        {
            return null;
        }

        return building.GetDeletionPromptProvider();
    }

    public AirfieldBuildingObjectEditor(AirfieldBuildingObjectEditorEntity entity, GameObject gameObject) : base(entity, gameObject)
    {
        
    }

    public override void WillBeMoved()
    {
         AirfieldBuilding buildingComponent = gameObject.GetComponent<AirfieldBuilding>();

        if (buildingComponent != null)
        {
            // The steps run as prepare, clear, then removal from the manager, all before the base
            // move handling.
            buildingComponent.PrepareToSave();

            buildingComponent.ClearSavables();
            DependencyResolver.Get<AirfieldBuildingsManager>().DestroyAndRemove(buildingComponent);
        }
        base.WillBeMoved();
    }

    public override void DestroyEditor()
    {
        // Base teardown runs first, and the component is looked up afterwards.
        base.DestroyEditor();
        AirfieldBuilding buildingComponent = gameObject.GetComponent<AirfieldBuilding>();
        if (buildingComponent != null)
        {
            DependencyResolver.Get<AirfieldBuildingsManager>().DestroyAndRemove(buildingComponent);
            return;
        }
    }
    
    /// <summary>
    /// The entity only forwards its id, owner type and prefab name to the base entity.
    /// </summary>
    [System.Serializable]
    public class AirfieldBuildingObjectEditorEntity : ObjectEditorEntity
    {
        public AirfieldBuildingObjectEditorEntity(ulong entityId, EntityOwnerType entityOwnerType, string stencylPrefab) : base(entityId, entityOwnerType, stencylPrefab)
        {
        }
    }
}
