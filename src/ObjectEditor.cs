/*
 * Wraps a placed scene object for the in-game editor, whether a check point, airfield building,
 * staff member, decoration or generic object. It resolves the object's game entity by id from the
 * matching manager and gives the object a click collider and an ObjectEditorLink component. It
 * passes edit, move and removal steps to the object's IEditableObject components, and combines
 * stop and start state across its IStoppableObject components. The static helpers rebuild an
 * editor from a saved ObjectEditorEntity by finding the scene object and choosing the editor
 * subclass from the entity's runtime type. ObjectEditorLink sits on the scene object and forwards
 * clicks, tooltips and highlighting back to its editor.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using DrateLix.Game;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using Newtonsoft.Json;
using UnityEngine;
using DrateLix.Utilities;
using DG.Tweening.Core;

public class ObjectEditor : IStoppableObject, IClickableObject
{
    /// <summary>
    /// Custom collider factory; when set, GenerateEditorCollider uses its result instead of
    /// searching for a collider or building one.
    /// </summary>
    public delegate Collider ObjectColliderResolver(GameObject gameObject);

    public virtual bool IsDeletionPromptRequired()
    {
        return false;
    }

    public virtual IDeletionPromptProvider GetDeletionPromptProvider()
    {
        return null;
    }

    private ObjectColliderResolver m_colliderResolver = null;
    public ObjectColliderResolver colliderResolver
    {
        get => m_colliderResolver;
        set => m_colliderResolver = value;
    }


    /// <summary>
    /// Serializable state saved for an edited object: entityId and entityOwnerType together decide
    /// which manager is asked for the object, and settingsId is also returned as the tooltip text.
    /// </summary>
    [Serializable]
    public class ObjectEditorEntity : Actor.ActorEntity
    {
        public ulong entityId;
        public EntityOwnerType entityOwnerType;
        public bool canRemove;
        public bool isFresh;
        public string settingsId;

        /// <summary>
        /// New entities start removable and fresh; RemoveFromFresh and StopWorking later clear
        /// isFresh, and RemoveFromFresh can also clear canRemove.
        /// </summary>
        public ObjectEditorEntity(ulong entityId, EntityOwnerType entityOwnerType, string settingsId)
        {
            this.entityId = entityId;
            this.entityOwnerType = entityOwnerType;
            this.settingsId = settingsId;
            canRemove = true;
            isFresh = true;
        }
    }

    /// <summary>
    /// Selects the manager used for lookups; Generic is looked up through the check-point manager
    /// everywhere here except ActorByEntityId, which returns null for it.
    /// </summary>
    public enum EntityOwnerType
    {
        Generic,
        CheckPoints,
        AirfieldBuilding,
        AirfieldStaff,
        WorldDecoration
    }

    #region Properties

    public void PrepareToSave()
    {
        // Unity's Equals on UnityEngine.Object also treats a destroyed object as equal to null, so
        // a destroyed object's transform is not read.
        if (!gameObject.Equals(null)) { entity.PrepareToSave(gameObject.transform); }
    }

    public ObjectEditorEntity entity;
    public GameObject m_gameObject;
    public Collider editorCollider { get; private set; }
    /// <summary>
    /// Nullable so that the first UpdateAllowPlacement call always reaches AllowPlacement; null
    /// means no placement state has been sent yet.
    /// </summary>
    protected bool? m_canPlaceObject = null;
    /// <summary>
    /// Records whether Highlight is currently switched on.
    /// </summary>
    private bool hasPlayed = false;

    private GlobalEntity m_objectEntity;

    public GameObject gameObject
    {
        get { return m_gameObject; }
        set { m_gameObject = value; }
    }

    public bool hasNoObjectInfoData { get; protected set; }

    public HasBeenStarted hasBeenStartedEvent { get; set; }
    public HasBeenStopped hasBeenStoppedEvent { get; set; }
    public BeginStopping beginStoppingEvent { get; set; }
    public Action<ObjectEditor, ulong> beginEditingEvent { get; set; }

    public Action<ObjectEditor, ulong> endEditingEvent { get; set; }

    /// <summary>
    /// Cached list of the object's IEditableObject components, filled on first read;
    /// NotifyEditableObjects clears it so the next read queries the components again.
    /// </summary>
    private List<IEditableObject> m_editableObjects;

    public List<IEditableObject> editableObjects
    {
        get
        {
            if (m_editableObjects is null)
            {
                var components = gameObject.GetComponents<IEditableObject>();
                m_editableObjects = new List<IEditableObject>(components);
            }

            return m_editableObjects;
        }
    }

    #endregion

    /// <summary>
    /// Used when restoring from saved data: resolves objectEntity from its manager, then builds the
    /// collider, which also attaches the ObjectEditorLink.
    /// </summary>
    public ObjectEditor(ObjectEditorEntity entity, GameObject gameObject)
    {
        this.entity = entity;
        this.gameObject = gameObject;
        UpdateObjectEntity();
        CreateCollider();
    }

    /// <summary>
    /// Only attaches the link; entity and objectEntity stay unset and no collider is generated
    /// here.
    /// </summary>
    public ObjectEditor(GameObject gameObject)
    {
        this.gameObject = gameObject;
        CreateObjectEditorLink();
    }
    
    private bool m_editMode;

    /// <summary>
    /// Picks the collider in priority order: the resolver's result, then an existing Collider
    /// (re-enabled, since DestroyEditorCollider only disables it), then a BoxCollider sized from
    /// the IBoundsObject bounds.
    /// </summary>
    protected virtual Collider GenerateEditorCollider()
    {
        if (m_colliderResolver is not null)
        {
            editorCollider = m_colliderResolver(gameObject);
            return editorCollider;
        }

        var foundCollider = gameObject.GetComponent<Collider>();
        if (foundCollider != null)
        {
            foundCollider.enabled = true;
            editorCollider = foundCollider;
            return foundCollider;
        }

        var boundsObject = gameObject.GetComponent<IBoundsObject>();
        var collider = gameObject.GetComponent<BoxCollider>();
        if (collider == null)
        {
            collider = gameObject.AddComponent<BoxCollider>();
            var bounds = boundsObject.GetBounds(ShapeLayer.Default);
            var size = bounds.size;
            // Gives flat objects a clickable height of at least 4 units; bounds of size (10, 2, 6)
            // become a box of (10, 4, 6).
            if (size.y <= 4f) { size.y = 4.0f; }
            collider.center = bounds.center;
            collider.size = size;
        }

        editorCollider = collider;
        return collider;
    }

    public ObjectPickingTool.SelectionPriority selectionPriority { get; } = ObjectPickingTool.SelectionPriority.Buildings;

    /// <summary>
    /// Calls AllowPlacement only when the value changes: the sequence true, true, false sends true,
    /// skips the second true, then sends false.
    /// </summary>
    public void UpdateAllowPlacement(bool canPlace)
    {
        if (m_canPlaceObject.HasValue && m_canPlaceObject == canPlace) { return; }
        m_canPlaceObject = canPlace;
        AllowPlacement(canPlace);
    }

    protected virtual void AllowPlacement(bool allow)
    {
    }

    /// <summary>
    /// Disables rather than destroys the collider, so a later GenerateEditorCollider can find it
    /// and enable it again.
    /// </summary>
    protected virtual void DestroyEditorCollider()
    {
        if (editorCollider == null) { return; }
        editorCollider.enabled = false;
    }

    public virtual void EnterEditMode()
    {
        m_editMode = true;
    }


    public virtual void ExitEditMode()
    {
        m_editMode = false;
    }

    /// <summary>
    /// The event is raised before the object is hidden, then each editable component is told that
    /// editing began.
    /// </summary>
    public virtual void BeginEditing()
    {
        beginEditingEvent?.Invoke(this, objectEntityId);
        gameObject.SetActive(false);
        editableObjects?.ForEach(editableObject =>
        {
            editableObject.BeginEditing();
        });
    }
    /// <summary>
    /// Cancels any pending creation registration on the object, notifies the editables, and closes
    /// any UI window open for this editor.
    /// </summary>
    public virtual void WillBeMoved()
    {
        gameObject.GetComponent<CreationManager.IGameObjectRegistration>()?.CancelObject();

        NotifyEditableObjects(editableObject =>
        {
            editableObject.WillBeMoved();
        });
        
        CloseActiveWindow();
    }

    public void WasMoved()
    {
        NotifyEditableObjects(editableObject =>
        {
            editableObject.WasMoved();
        });
    }

    public ObjectInfoPanelData GetObjectInfoData()
    {
        return ObjectInfoPanelDataCreator.CreateForBuildingEntityId(entity.entityId);
    }
    
    /// <summary>
    /// Reverses BeginEditing: raises endEditingEvent, shows the object again, notifies the
    /// editables, then re-enters edit mode.
    /// </summary>
    public virtual void DidEndEditing()
    {
        endEditingEvent?.Invoke(this, objectEntityId);
        gameObject.SetActive(true);
        editableObjects?.ForEach(editableObject =>
        {
            editableObject.EndEditing();
        });
        EnterEditMode();
    }

    /// <summary>
    /// Clearing the cache after the pass makes a later call re-read the components, so components
    /// added or removed in between are picked up.
    /// </summary>
    private void NotifyEditableObjects(Action<IEditableObject> lambda)
    {
        if (editableObjects is null) { return; }
        editableObjects.ForEach(lambda);
        m_editableObjects = null;
    }

    private void CloseActiveWindow()
    {
        DependencyResolver.Get<UIController>().windowManager.CloseActiveWindowFor(this);
    }

    protected virtual void RemoveObject()
    {
        // The actor is warned first; then every editable gets WillBeDestroyed before any gets
        // Destroyed, and the component list is re-read between the two passes.
        ActorByEntityId(entity)?.WillBeRemoved();

        NotifyEditableObjects(editableObject =>
        {
            editableObject.WillBeDestroyed();
        });

        NotifyEditableObjects(editableObject =>
        {
            editableObject.Destroyed();
        });
        
        CloseActiveWindow();
    }

    public virtual void DestroyEditor()
    {
        RemoveObject();
    }

    public virtual GlobalEntity objectEntity { get { return m_objectEntity; } }
    
    /// <summary>
    /// Setting the id also refreshes objectEntity from the owning manager.
    /// </summary>
    public virtual ulong objectEntityId
    {
        get => entity.entityId;
        set
        {
            entity.entityId = value;
            UpdateObjectEntity();
        }
    }

    /// <summary>
    /// Each owner type asks its own manager for the id and stores that record's entity, or null
    /// when the manager has none; Generic shares the check-point lookup.
    /// </summary>
    protected virtual GlobalEntity UpdateObjectEntity()
    {
        switch (entity.entityOwnerType)
        {
            case EntityOwnerType.Generic:
            case EntityOwnerType.CheckPoints:
                var checkPoint = DependencyResolver.Get<CheckPointsManager>().Get(entity.entityId);
                m_objectEntity = checkPoint ? checkPoint.entity : null;
                break;
            case EntityOwnerType.AirfieldBuilding:
                var airfieldBuilding = DependencyResolver.Get<AirfieldBuildingsManager>().Get(entity.entityId);
                m_objectEntity = airfieldBuilding != null ? airfieldBuilding.entity : null;
                break;
            case EntityOwnerType.AirfieldStaff:
                var airfieldStaff = DependencyResolver.Get<AirfieldStaffManager>().Get(entity.entityId);
                m_objectEntity = airfieldStaff != null ? airfieldStaff.entity : null;
                break;
            case EntityOwnerType.WorldDecoration:
                var decoration = DependencyResolver.Get<TerrainManager>().GetDecoration(entity.entityId);
                m_objectEntity = decoration != null ? decoration.entity : null;
                break;
        }

        return m_objectEntity;
    }

    /// <summary>
    /// Finds the Actor for the entity's owner; Generic and WorldDecoration yield null, so
    /// RemoveObject skips the actor step for them.
    /// </summary>
    public static Actor ActorByEntityId(ObjectEditorEntity entity)
    {
        switch (entity.entityOwnerType)
            {
                case ObjectEditor.EntityOwnerType.Generic:
                    return null;
                case ObjectEditor.EntityOwnerType.CheckPoints:
                    return DependencyResolver.Get<CheckPointsManager>().TryGetEntity(entity.entityId) as Actor;
                case ObjectEditor.EntityOwnerType.AirfieldBuilding:
                    return DependencyResolver.Get<AirfieldBuildingsManager>().Get(entity.entityId) as Actor;
                case ObjectEditor.EntityOwnerType.AirfieldStaff:
                    return DependencyResolver.Get<AirfieldStaffManager>().Get(entity.entityId) as Actor;
            }
            return null;
        }

    /// <summary>
    /// A missing id gives null; Generic entities are looked up as check points.
    /// </summary>
    public static GameObject ObjectByEntityId(ObjectEditorEntity entity)
    {
        switch (entity.entityOwnerType)
        {
            case ObjectEditor.EntityOwnerType.Generic:
            case ObjectEditor.EntityOwnerType.CheckPoints:
                CheckPoint checkPoint = DependencyResolver.Get<CheckPointsManager>().TryGetEntity(entity.entityId);
                return checkPoint ? checkPoint.gameObject : null;
            case ObjectEditor.EntityOwnerType.AirfieldBuilding:
                AirfieldBuilding airfieldBuilding = null;
                DependencyResolver.Get<AirfieldBuildingsManager>().TryGet(entity.entityId, out airfieldBuilding);
                return (airfieldBuilding != null) ? airfieldBuilding.gameObject : null;
            case ObjectEditor.EntityOwnerType.AirfieldStaff:
                AirfieldStaff airfieldStaff = null;
                DependencyResolver.Get<AirfieldStaffManager>().TryGet(entity.entityId, out airfieldStaff);
                return (airfieldStaff != null) ? airfieldStaff.gameObject : null;
            case ObjectEditor.EntityOwnerType.WorldDecoration:
                TerrainElement decoration = DependencyResolver.Get<TerrainManager>().GetDecoration(entity.entityId);
                return decoration ? decoration.gameObject : null;
        }

        return null;
    }

    /// <summary>
    /// Entity subclasses are matched before the base ObjectEditorEntity, which every entity would
    /// match; returns null when no scene object exists for the entity.
    /// </summary>
    public static ObjectEditor ObjectEditorWithEntity(ObjectEditorEntity entity)
    {
        var gameObject = ObjectByEntityId(entity);
        if (gameObject == null) { return null; }
        switch (entity)
        {
            case CheckPointObjectEditor.CheckPointObjectEditorEntity checkPointEntity:
                return new CheckPointObjectEditor(checkPointEntity, gameObject);
            case AirfieldBuildingObjectEditor.AirfieldBuildingObjectEditorEntity airfieldBuildingEntity:
                return new AirfieldBuildingObjectEditor(airfieldBuildingEntity, gameObject);
            case DecorationObjectEditor.DecorationObjectEditorEntity decorationEntity:
                return new DecorationObjectEditor(decorationEntity, gameObject);
            case ObjectEditorEntity genericEntity:
                return new ObjectEditor(genericEntity, gameObject);
            default:
                return null;
        }
    }
    
    #region IHasState
    /// <summary>
    /// Searches check points, then buildings, then staff, and returns the first match; decorations
    /// are not searched.
    /// </summary>
    public static GameObject ObjectByEntityId(ulong entityId)
    {
        CheckPoint checkPoint = DependencyResolver.Get<CheckPointsManager>().TryGetEntity(entityId);
        if (checkPoint) { return checkPoint.gameObject; }

        AirfieldBuilding airfieldBuilding = DependencyResolver.Get<AirfieldBuildingsManager>().TryGetEntity(entityId);
        if (airfieldBuilding != null) { return airfieldBuilding.gameObject; }

        AirfieldStaff airfieldStaff = DependencyResolver.Get<AirfieldStaffManager>().TryGetEntity(entityId);
        if (airfieldStaff != null) { return airfieldStaff.gameObject; }

        return null;
    }

    /// <summary>
    /// canRemove is overwritten by every non-null terminal object, so the value from the last one
    /// iterated is the one stored.
    /// </summary>
    public void RemoveFromFresh()
    {
        var canRemove = true;
        IterateTerminalObjects(o => o.NotFreshAnymore(out canRemove));
        entity.isFresh = false;
        entity.canRemove = canRemove;
    }

    /// <summary>
    /// Without a game object this returns a one-slot array holding null, which
    /// IterateTerminalObjects skips.
    /// </summary>
    protected virtual IStoppableObject[] PopulateTerminalObjects() =>
        gameObject != null ? gameObject.GetComponents<IStoppableObject>() : new IStoppableObject[1];

    /// <summary>
    /// Evaluated on every read, so each use queries the components again.
    /// </summary>
    protected IStoppableObject[] terminalObjects => PopulateTerminalObjects();

    protected virtual void IterateTerminalObjects(Action<IStoppableObject> lambda)
    {
        var termObjs = terminalObjects;
        if(termObjs is null) {return;}
        for (int i = 0; i < termObjs.Length; i++)
        {
            // Null entries are skipped, so the lambda never receives null.
            if (termObjs[i] != null)
            lambda(termObjs[i]);
        }
    }

    /// <summary>
    /// Detaches from the sender, then raises this editor's own started event.
    /// </summary>
    private void TerminalObjectHasBeenStarted(IStoppableObject terminalObject)
    {
        terminalObject.hasBeenStartedEvent -= TerminalObjectHasBeenStarted;
        hasBeenStartedEvent?.Invoke(this);
    }

    /// <summary>
    /// Unsubscribes from the finished object, then raises this editor's stopped event; each
    /// stopping object that finishes raises it once.
    /// </summary>
    private void TerminalObjectHasBeenStopped(IStoppableObject terminalObject)
    {

        terminalObject.hasBeenStoppedEvent -= TerminalObjectHasBeenStopped;
        hasBeenStoppedEvent?.Invoke(this);
    }

    private void TerminalObjectStopping(IStoppableObject terminalObject)
    {
        beginStoppingEvent?.Invoke(this);
    }

    public bool Removable()
    {
        return entity.canRemove;
    }

    /// <summary>
    /// Reports stopped only if all terminal objects are stopped; with none it reports true.
    /// </summary>
    public bool IsStopped()
    {
        bool stopped = true;
        IterateTerminalObjects(o => { stopped &= o.IsStopped(); });
        return stopped;
    }

    /// <summary>
    /// Reports stopping if any terminal object is stopping; with none it reports false.
    /// </summary>
    public bool IsStopping()
    {
        bool isStopping = false;
        IterateTerminalObjects(o => { isStopping |= o.IsStopping(); });
        return isStopping;
    }

    /// <summary>
    /// Reports only the first terminal object's description, or an empty string when there are
    /// none.
    /// </summary>
    public string stoppingStatusDescription => terminalObjects.Length == 0 ? string.Empty : terminalObjects[0].stoppingStatusDescription;

    /// <summary>
    /// Removing before re-adding keeps at most one subscription per object, and only objects still
    /// stopping are attached again.
    /// </summary>
    public void PrepareObjectStateHandlers()
    {
        IterateTerminalObjects(termObject =>
        {
            termObject.hasBeenStoppedEvent -= TerminalObjectHasBeenStopped;
            if (termObject.IsStopping()) { termObject.hasBeenStoppedEvent += TerminalObjectHasBeenStopped; }
        });
    }

    /// <summary>
    /// Objects still stopping after StopWorking are subscribed so that their completion is relayed.
    /// If none is pending, the entity stops being fresh and the stopped event fires at once;
    /// otherwise beginStoppingEvent fires.
    /// </summary>
    public void StopWorking()
    {
        bool waitingForStop = false;
        IterateTerminalObjects(termObject =>
        {
            termObject.StopWorking();
            if (termObject.IsStopping())
            {
                waitingForStop = true;
                termObject.hasBeenStoppedEvent += TerminalObjectHasBeenStopped;
            }
        });

        if (!waitingForStop) { entity.isFresh = false; TerminalObjectHasBeenStopped(this); }
        else { TerminalObjectStopping(this); }
    }

    public void StartWorking()
    {
        IterateTerminalObjects(termObject =>
        {
            termObject.StartWorking();
            // Passes this editor, so the editor's own started event fires once per terminal
            // object.
            TerminalObjectHasBeenStarted(this);
        });
    }
    /// <summary>
    /// The editor itself never blocks removal.
    /// </summary>
    public void NotFreshAnymore(out bool canRemove)
    {
        canRemove = true;
    }
    #endregion

    /// <summary>
    /// Builds one HighlightData per child mesh, with its world transform, each time it is read.
    /// </summary>
    public List<HighlightData> highlightDatas {
    get {

                MeshFilter[] meshFilters = gameObject.GetComponentsInChildren<MeshFilter>();
                var highlightDatas = new List<HighlightData>();
                foreach (var meshFilter in meshFilters)
                {
                    highlightDatas.Add(new HighlightData(meshFilter.mesh, meshFilter.transform.localToWorldMatrix));
                }

                return highlightDatas;
                }
                }

    public void Highlight(bool highlight)
    {
        if (highlight && !hasPlayed)
        { 
            hasPlayed = true;
        } 
        else if (!highlight) 
        { 
            hasPlayed = false; 
        }
    }

    /// <summary>
    /// The returned text is the settings id, flagged through isSettingsId.
    /// </summary>
    public string GetToolTipMessage(out bool isSettingsId)
    {
        isSettingsId = true;
        return entity.settingsId;
    }

    public string GetWindowName()
    {
        var gameObjectInfo = gameObject.GetComponent<GameObjectInfo>();
        return gameObjectInfo.windowName;
    }

    /// <summary>
    /// Generates the collider and attaches an ObjectEditorLink that points back to this editor.
    /// </summary>
    public void CreateCollider()
    {
        GenerateEditorCollider();
        CreateObjectEditorLink();
    }

    private void CreateObjectEditorLink()
    {
        // Each call adds another ObjectEditorLink component.
        gameObject.AddComponent<ObjectEditorLink>().objectEditor = this;
    }

    public string GetObjectName()
    {
        var actor = gameObject.GetComponent<Actor>();
        // Unity adds "(Clone)" to the names of instantiated objects, so "Tower(Clone)" becomes
        // "Tower".
        if (actor != null) { return actor.entity.name.Replace("(Clone)", ""); }
        
        var landPiece = gameObject.GetComponent<LandPiece>();
        if (landPiece != null) {return landPiece.landName;}

        return gameObject.name;
    }
    
    /// <summary>
    /// Prefers the entity's settings id, then a LandPiece's settings id, then the object name.
    /// </summary>
    public string GetObjectSettingsId()
    {
        if (entity != null) { return entity.settingsId; }
        
        var landPiece = gameObject.GetComponent<LandPiece>();
        if (landPiece != null) {return landPiece.settingsId;}

        return gameObject.name;
    }
}

/// <summary>
/// Component on the scene object that lets picking tools reach the editor; its members forward to
/// objectEditor, and only the highlight data is computed here.
/// </summary>
public class ObjectEditorLink : MonoBehaviour, IClickableObject, IObjectEditorProvider
{
    public ObjectEditor objectEditor { get; set; }
    public ObjectPickingTool.SelectionPriority selectionPriority => objectEditor.selectionPriority;

    public List<HighlightData> highlightDatas {
    get {

                MeshFilter[] meshFilters = gameObject.GetComponentsInChildren<MeshFilter>();
                var highlightDatas = new List<HighlightData>();
                foreach (var meshFilter in meshFilters)
                {
                    highlightDatas.Add(new HighlightData(meshFilter.mesh, meshFilter.transform.localToWorldMatrix));
                }

                return highlightDatas;
                }
                }

    public ObjectInfoPanelData GetObjectInfoData()
    {
        // Editors flagged hasNoObjectInfoData give no info panel.
        return objectEditor.hasNoObjectInfoData ? null : objectEditor.GetObjectInfoData();
    }

    public void DidEndEditing()
    {
        objectEditor.DidEndEditing();
    }

    public string GetToolTipMessage(out bool isSettingsId)
    {
        return objectEditor.GetToolTipMessage(out isSettingsId);
    }

    public virtual string GetWindowName()
    {
        return objectEditor.GetWindowName();
    }

    public void Highlight(bool highlight)
    {
        objectEditor.Highlight(highlight);
    }
}
