/*
 * Editor for an object carrying a CheckPoint component. When the object is about to be moved, or
 * its editor is destroyed, the checkpoint is removed through the CheckPointsManager resolved from
 * DependencyResolver. The remaining overrides only forward to the base class.
 */
using UnityEngine;

using DrateLix.Utilities;

public class CheckPointObjectEditor : ObjectEditor
{
    public CheckPointObjectEditor(CheckPointObjectEditorEntity entity, GameObject gameObject) : base(entity, gameObject)
    {

    }

    public override void WillBeMoved()
    {
        CheckPoint checkPointComponent = gameObject.GetComponent<CheckPoint>();
        // The manager is resolved even when the component turns out to be missing.
        CheckPointsManager checkPointManager = DependencyResolver.Get<CheckPointsManager>();
        
        if (checkPointComponent != null)
        {
            checkPointComponent.PrepareToSave();

            checkPointComponent.ClearSavables();
            checkPointManager.DestroyAndRemove(checkPointComponent);
        }
        base.WillBeMoved();
    }

    public override void DidEndEditing()
    {
        base.DidEndEditing();
    }

    public override void DestroyEditor()
    {
        // The component is read before base.DestroyEditor runs. A missing component is reported
        // through Debug.LogError rather than skipped silently.
        CheckPoint checkPointComponent = gameObject.GetComponent<CheckPoint>();
        base.DestroyEditor();
        if (checkPointComponent != null)
        {
            CheckPointsManager checkPointManager = DependencyResolver.Get<CheckPointsManager>();
            checkPointManager.DestroyAndRemove(checkPointComponent);
            return;
        }
        Debug.LogError("no check point component");
    }

    /// <summary>
    /// Returns the base result unchanged.
    /// </summary>
    protected override IStoppableObject[] PopulateTerminalObjects()
    {
        return base.PopulateTerminalObjects();
    }

    [System.Serializable]
    public class CheckPointObjectEditorEntity : ObjectEditorEntity
    {
        public CheckPointObjectEditorEntity(ulong entityId, EntityOwnerType entityOwnerType, string stencilPrefab) : base(entityId, entityOwnerType, stencilPrefab)
        {
        }
    }
}
