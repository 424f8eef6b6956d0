/*
 * Base MonoBehaviour for stencil objects that preview and place new objects. After
 * SetupWithBuildingSettings supplies the settings, CreateNewObject or CreateNewObjectForEditor
 * clones the stencil and wraps the result in an ObjectEditor; subclasses ask a game manager
 * instead of cloning. An optional IGameObjectRegistration component is told about registration,
 * cancellation and stencil setup. RefreshObjectView tints every renderer by placement validity and
 * caches the last state to skip repeat calls. Most accessors are plain GetComponent lookups and
 * return null when the component is absent.
 */
using System;
using UnityEngine;
using DrateLix.Game.Buildings;
using DrateLix.Builders;
using Geometry;

[GameObjectReferences.UsingGameObjectReferences]
public class CreationManager : MonoBehaviour, IConstructionObject
{
    GameObject m_spacingAreaForNormalObject;

    /// <summary>
    /// Starts true, so a first RefreshObjectView(true) returns at once and only a false call begins
    /// tinting.
    /// </summary>
    private bool m_prevState = true;

    /// <summary>
    /// Set only through SetupWithBuildingSettings; each CreateObjectEditor reads settings.name, so
    /// that call must come first.
    /// </summary>
    protected Settings.BuildingsSettingsCommon settings { get; private set; }

    public void SetSpacingAreaObjectForState(GameObject spacingAreaObject)
    {
        m_spacingAreaForNormalObject = spacingAreaObject;
    }

    #region IConstructionObject

    /// <summary>
    /// Null-conditional, so this reads null until settings are supplied.
    /// </summary>
    public string objectPrefab { 
        get {
            return settings?.prefab;
        }
    }

    public virtual void SetupWithBuildingSettings(Settings.BuildingsSettingsCommon settings)
    {
        this.settings = settings;
    }

    public GameObjectInfo objectInfo { get => GetComponent<GameObjectInfo>(); }
    public IBoundsObject boundsObject { get => GetComponent<IBoundsObject>(); }
    public IShapedObject shapeObject { get => GetComponent<IShapedObject>(); }
    public ShapesController shapesController { get => GetComponent<ShapesController>(); }

    public IGameObjectRegistration gameObjectRegistration { get => GetComponent<IGameObjectRegistration>(); }

    #endregion

    public virtual System.Type managerType { get {
            return null;
    } }

    /// <summary>
    /// Instantiates a copy of this stencil, then replaces its rotation with the stencil's world
    /// rotation and moves it by the stencil's localPosition in its own axes. Example: localPosition
    /// (0,0,2) on a copy rotated 90° about Y shifts it 2 units along its forward axis, which is
    /// world +X. The rotation argument therefore matters only during Instantiate.
    /// </summary>
    public GameObject CreateNewGameObject(Vector3 position, Quaternion rotation, Transform parent)
    {
        GameObject go;
        if (parent != null)
        {
            go = Instantiate(gameObject, position, rotation, parent);
        }
        else
        {
            go = Instantiate(gameObject, position, rotation);
        }

        go.transform.rotation = transform.rotation;
        go.transform.Translate(gameObject.transform.localPosition);

        return go;
    }

    /// <summary>
    /// Clones the stencil, lets a registration component record the new object, and returns a
    /// generic editor with entity id 0.
    /// </summary>
    public ObjectEditor CreateNewObject(Vector3 position, Quaternion rotation, Transform parent)
    {
        var newObject = CreateNewGameObject(position, rotation, parent);

        var registration = newObject.GetComponent<IGameObjectRegistration>();
        if(registration != null)
        { 
            registration.RegisterObject(newObject);
        }

        return CreateObjectEditor<ObjectEditor>(0, newObject);
    }

    /// <summary>
    /// The as cast returns null when T is a subclass, since a plain ObjectEditor is created here.
    /// </summary>
    public virtual T CreateObjectEditor<T>(ulong entityId, GameObject editorsGameObject) where T: ObjectEditor
    {
        return new ObjectEditor(new ObjectEditor.ObjectEditorEntity(entityId, ObjectEditor.EntityOwnerType.Generic, settings.name), editorsGameObject) as T;
    }

    /// <summary>
    /// Uses the stencil's world pose and no parent.
    /// </summary>
    public ObjectEditor CreateNewObject()
    {
        return CreateNewObject(transform.position, transform.rotation, null);
    }

    /// <summary>
    /// The default ignores the stencil transform; subclasses use it to place through their
    /// managers.
    /// </summary>
    public virtual ObjectEditor CreateNewObject(Transform stencil)
    {
        return CreateNewObject();
    }

    public virtual GameObject CreateNewObjectForEditor(ObjectEditor objectEditor)
    {
        // With no parent, Instantiate treats these local values as world position and rotation.
        GameObject newObject = CreateNewGameObject(transform.localPosition, transform.localRotation, null);

        var registration = newObject.GetComponent<IGameObjectRegistration>();
        if (registration != null)
        {
            registration.RegisterObject(newObject);
        }

        objectEditor.gameObject = newObject;

        return newObject;
    }

    /// <summary>
    /// Cancels any registration before destroying the stencil; Unity performs Destroy at the end of
    /// the current frame.
    /// </summary>
    public virtual void DestroyStencilObject()
    {
        GetComponent<IGameObjectRegistration>()?.CancelObject();
        Destroy(gameObject);
    }

    public virtual void StencilObjectCreated()
    {
        // Passes null as the previous object. Subclass overrides call this first.
        GetComponent<IGameObjectRegistration>()?.SetupWithObject(null);
    }

    /// <summary>
    /// Prefers the registration's StencilObject over this object. A null result makes
    /// RefreshObjectView treat the stencil as having nothing to tint.
    /// </summary>
    protected virtual Renderer[] GetAllRenderers()
    {
        var registration = gameObjectRegistration;
        GameObject go = gameObject;
        if (registration != null)
        {
            go = registration.StencilObject;
        }
        if(go == null)
        {
            return null;
        }
        return go.GetComponentsInChildren<Renderer>();
    }

    public virtual void RefreshObjectView(bool isPlacementAllowed)
    {
        if(m_prevState == isPlacementAllowed)
        {
            return;
        }

        m_prevState = isPlacementAllowed;

        var renderers = GetAllRenderers();
        if (renderers == null)
        {
            // Stores the opposite state so the next call with the same value retries instead of
            // being skipped.
            m_prevState = !isPlacementAllowed;
            return;
        }

        // Created on first use and reused for every later tint.
        if (m_propBlock == null)
            m_propBlock = new MaterialPropertyBlock();

        Color c = new Color(0.19607843f, 0.72156864f, 0.98039216f);

        if (!isPlacementAllowed)
        {
            c = Color.red;
        }
        // A property block overrides _Color per renderer without changing the shared materials.
        m_propBlock.SetColor("_Color", c);

        foreach (Renderer r in renderers)
        {
            // Sets the block for each material slot index, so renderers with several materials are
            // tinted on every submesh.
            for (int i = 0; i < r.sharedMaterials.Length; i++)
            {
                r.SetPropertyBlock(m_propBlock, i);
            }
        }
    }

    protected Type GetEntityTypeForClassType()
    {
        // Requires an Actor component on this object to find the entity type.
        return Actor.GetEntityType(GetComponent<Actor>());
    }

    /// <summary>
    /// Optional component through which an object handles its own creation. This class calls
    /// RegisterObject, CancelObject, SetupWithObject and StencilObject.
    /// </summary>
    public interface IGameObjectRegistration
    {
        GameObject CreateNewGameObject(Transform t);
        GameObject CreateNewGameObjectForEditor(Transform t, ObjectEditor objectEditor);

        GameObject StencilObject { get; }

        bool SetupWithObject(GameObject oldObject);
        void RegisterObject(GameObject gameObject);
        void CancelObject();
        void UpdateObject();
    }

    private MaterialPropertyBlock m_propBlock;

    public Vector3 position {
        get {
            return transform.position;
        }
        set {
            transform.position = value;
        }
    }

    public Quaternion rotation
    {
        get
        {
            return transform.rotation;
        }
        set
        {
            transform.rotation = value;
        }
    }

    /// <summary>
    /// Width and height read the Default shape layer and need an IBoundsObject component on this
    /// object.
    /// </summary>
    public float width
    {
        get
        {
            return boundsObject.GetWidth(ShapeLayer.Default);
        }
    }

    public float height
    {
        get
        {
            return boundsObject.GetHeight(ShapeLayer.Default);
        }
    }
}
