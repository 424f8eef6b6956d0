/*
 * Editor for a decoration object. A move or the editor's destruction removes the object's
 * TerrainElement through TerrainManager.DestroyDecoration, and an object without that component is
 * skipped silently.
 */
using UnityEngine;

using DrateLix.Utilities;

public class DecorationObjectEditor : ObjectEditor
{
    public DecorationObjectEditor(DecorationObjectEditorEntity entity, GameObject gameObject) : base(entity, gameObject)
    {
        // The inherited flag is set for every decoration editor instance at construction.
        hasNoObjectInfoData = true;
    }

    public override void WillBeMoved()
    {
        TerrainElement terrainElement = gameObject.GetComponent<TerrainElement>();
        if (terrainElement != null)
        {
            DependencyResolver.Get<TerrainManager>().DestroyDecoration(terrainElement);
        }
        base.WillBeMoved();
    }

    public override void DestroyEditor()
    {
        base.DestroyEditor();
        TerrainElement terrainElement = gameObject.GetComponent<TerrainElement>();
        if (terrainElement != null)
        {
            DependencyResolver.Get<TerrainManager>().DestroyDecoration(terrainElement);
        }
    }

    [System.Serializable]
    public class DecorationObjectEditorEntity : ObjectEditorEntity
    {
        public DecorationObjectEditorEntity(ulong entityId, EntityOwnerType entityOwnerType, string stencilPrefab) : base(entityId, entityOwnerType, stencilPrefab)
        {
        }
    }
}
