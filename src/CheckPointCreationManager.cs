/*
 * Creation manager for checkpoints, following the airfield building pattern with
 * CheckPointsManager. A stencil placement creates a checkpoint of the Actor's entity type and
 * snaps it to the stencil's world pose. Editor recreation rebuilds a CheckPointEntity, registers
 * it and copies this object's local pose onto it. Editors are CheckPointObjectEditor instances
 * tagged with the CheckPoints owner type. StencilObjectCreated disables the checkpoint, hides
 * traffic objects, puts embedded lines in stencil mode and shows direction arrows.
 */
using Geometry;
using UnityEngine;
using DrateLix.Utilities;
using DrateLix.Builders;

public class CheckPointCreationManager : CreationManager
{
    public override System.Type managerType
    {
        get
        {
            return typeof(CheckPointsManager);
        }
    }

    public override T CreateObjectEditor<T>(ulong entityId, GameObject editorsGameObject)
    {
        // The as cast yields null when T cannot hold a CheckPointObjectEditor.
        return new CheckPointObjectEditor(new CheckPointObjectEditor.CheckPointObjectEditorEntity(entityId, ObjectEditor.EntityOwnerType.CheckPoints, settings.name), editorsGameObject) as T;
    }

    public override ObjectEditor CreateNewObject(Transform stencil)
    {
        System.Type entityType = GetEntityTypeForClassType();
        CheckPoint checkPoint = DependencyResolver.Get<CheckPointsManager>().CreateCheckPointByEntityType(entityType, settings.name, stencil);
        GameObject go = checkPoint.gameObject;
        // Position and rotation are set after creation, so the checkpoint ends at the stencil's
        // world pose whatever placement the manager applied.
        go.transform.position = stencil.position;
        go.transform.rotation = stencil.rotation;

        return CreateObjectEditor<CheckPointObjectEditor>(checkPoint.entity.id, go);
    }

    public override GameObject CreateNewObjectForEditor(ObjectEditor objectEditor)
    {
        // Entities of any other type leave newOb null, and the editor then holds no object.
        var checkPointEntity = objectEditor.objectEntity as CheckPoint.CheckPointEntity;
        GameObject newOb = null;

        if (checkPointEntity != null)
        {
            checkPointEntity.settingsId = objectEditor.entity.settingsId;

            var manager = DependencyResolver.Get<CheckPointsManager>();
            checkPointEntity.PrepareToSave(transform);
            var newCheckPoint = manager.CreateAndRegister(checkPointEntity);

            // Tested as a Unity object, so a missing or destroyed checkpoint skips the broadcast
            // and the pose copy.
            if (newCheckPoint)
            {
                // InitAfterLoadingBroadCast reaches components on the checkpoint and all its
                // children. DontRequireReceiver prevents an error when none of them defines it.
                newCheckPoint.BroadcastMessage("InitAfterLoadingBroadCast", SendMessageOptions.DontRequireReceiver);

                newOb = newCheckPoint.gameObject;

                // Local pose, not world pose, is copied from this stencil object.
                newOb.transform.localPosition = transform.localPosition;
                newOb.transform.localRotation = transform.localRotation;
            }
        }

        objectEditor.gameObject = newOb;
        return newOb;
    }

    public override void StencilObjectCreated()
    {
        base.StencilObjectCreated();

        // Disabling the checkpoint keeps the stencil preview from acting as a live checkpoint.
        var checkpoint = GetComponent<CheckPoint>();
        if(checkpoint != null)
        {
            checkpoint.enabled = false;
        }

        var trafficIndicators = transform.Find("TrafficSystemObjects");
        if (trafficIndicators != null)
        {
            trafficIndicators.gameObject.SetActive(false);
        }

        var embeddedLines = gameObject.GetComponentsInChildren<EmbeddedLine>();
        if (embeddedLines != null)
        {
            for (int i = 0; i < embeddedLines.Length; i++)
            {
                embeddedLines[i].InitStencil();
            }
        }

        // GetComponents searches only this object, not its children, so only arrows on the stencil
        // root are shown.
        var arrows = GetComponents<AnimatedDirectionArrow>();
        foreach (var a in arrows)
        {
            a.TryShow();
        }
    }
}
