/*
 * Creation manager for world decorations handled by TerrainManager. A stencil placement buys a
 * decoration by settings name, and editor recreation rebuilds a TerrainElementEntity through the
 * same manager. Editors are DecorationObjectEditor instances tagged WorldDecoration. A selection
 * sound plays when the stencil component starts.
 */
using UnityEngine;
using DrateLix.Utilities;

public class DecorationCreationManager : CreationManager
{
    public override System.Type managerType
    {
        get
        {
            return typeof(TerrainManager);
        }
    }

    /// <summary>
    /// Unity calls Start once per component instance, so the sound plays each time a decoration
    /// stencil is created.
    /// </summary>
    public void Start()
    {
        {
            SoundManager.mainAudio.PlaySound("Play_Select_02");
        }
    }

    public override T CreateObjectEditor<T>(ulong entityId, GameObject editorsGameObject) {
        return new DecorationObjectEditor(new DecorationObjectEditor.DecorationObjectEditorEntity(entityId, ObjectEditor.EntityOwnerType.WorldDecoration, settings.name), editorsGameObject) as T;
    }

    public override ObjectEditor CreateNewObject(Transform stencil)
    {
        // Unlike the other managers, no entity type is read from an Actor; only the settings name
        // selects the decoration.
        TerrainElement terrainElement = DependencyResolver.Get<TerrainManager>().BuyDecoration(settings.name, stencil);

        return CreateObjectEditor<DecorationObjectEditor>(terrainElement.entity.id, terrainElement.gameObject);
    }

    public override GameObject CreateNewObjectForEditor(ObjectEditor objectEditor)
    {
        var decorationEntity = objectEditor.objectEntity as TerrainElement.TerrainElementEntity;
        GameObject newOb = null;

        if(decorationEntity != null)
        {
            var manager = DependencyResolver.Get<TerrainManager>();

            // The element settings id comes from this manager's settings name, not from the editor
            // entity.
            decorationEntity.elementSettingsId = settings.name;
            decorationEntity.PrepareToSave(transform);

            var newDecoration = manager.CreateAndRegisterDecoration(decorationEntity);

            if( newDecoration )
            {
                newOb = newDecoration.gameObject;
            }
        }

        objectEditor.gameObject = newOb;
        return newOb;
    }
}
