/*
 * Places, moves, removes and reloads buildable objects by snapping a temporary stencil copy of a
 * prefab onto construction targets. A stencil is built from building or decoration settings.
 * UpdateStencilDesc then runs GetTargetResult, which picks the closest target, gathers every
 * accepting target and keeps the first snap point all of them agree on, before those targets
 * accept the stencil. Placed objects are tracked as ObjectEditors keyed by entity id and as
 * IGameObjectInfo entries, which GetData exposes and which SaveGame and Loaded turn to and from
 * saved entities. The target result, input data and best-item list are buffers shared by every
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Actor;
using Settings;
using DrateLix;
using DrateLix.Builders;
using DrateLix.Structures;
using DrateLix.Utilities;
using TrafficSystem;
using UnityEngine;
using UnityEngine.Pool;

public class ConstructionManager : ISaveData, IDataProvider<IGameObjectInfo>
{
    /// <summary>
    /// The stencil most recently made by CreateStencilForObject; PrepareToLoadGame releases only
    /// this one.
    /// </summary>
    private StencilDesc m_activeStencil;

    private Dictionary<string, BuildingsSettingsCommon> m_buildingSettingsCommon;
    private Dictionary<string, BuildingsSettingsCommon> m_decorationSettingsCommon;
    private Dictionary<string, LandPieceSettingsCommon> m_landSettingsCommon;

    private bool m_editorCollidersEnabled;

    public List<IConstructor> constructors
    {
        get { return m_constructors; }
    }
    
    /// <summary>
    /// Each settings table is fetched from SettingsProvider on first use and cached; a null result
    /// is not cached, so the lookup repeats on the next access.
    /// </summary>
    public Dictionary<string, BuildingsSettingsCommon> buildingSettings => m_buildingSettingsCommon ?? (m_buildingSettingsCommon = SettingsProvider.Get<Dictionary<string, BuildingsSettingsCommon>>("BuildingsCommon"));
    public Dictionary<string, BuildingsSettingsCommon> decorationSettings => m_decorationSettingsCommon ?? (m_decorationSettingsCommon = SettingsProvider.Get<Dictionary<string, BuildingsSettingsCommon>>(SettingsProvider.DecorationsCommon));
    public Dictionary<string, LandPieceSettingsCommon> landSettings => m_landSettingsCommon ?? (m_landSettingsCommon = SettingsProvider.Get<Dictionary<string, LandPieceSettingsCommon>>(SettingsProvider.LandPiecesCommon));

    private List<IConstructor> m_constructors = new List<IConstructor>();
    /// <summary>
    /// The same list GetData returns; RegisterObject keeps its entries unique.
    /// </summary>
    public List<IGameObjectInfo> m_objects = new List<IGameObjectInfo>();

    /// <summary>
    /// Editors of placed objects keyed by objectEntityId; Dictionary.Add throws if an id is added
    /// twice.
    /// </summary>
    private Dictionary<ulong, ObjectEditor> m_objectEditors = new Dictionary<ulong, ObjectEditor>();
    /// <summary>
    /// Editors made by PlaceNewObject since the last RemoveFreshEditors call; loaded editors are
    /// never added here.
    /// </summary>
    private List<ObjectEditor> m_freshlyCreatedObjectEditors = new List<ObjectEditor>();

    /// <summary>
    /// These fire around placement, moves and removal; the bool on the move events is true when the
    /// move is an upgrade.
    /// </summary>
    public Action<ObjectEditor, ulong> PlaceNewObjectEvent;
    public Action<ObjectEditor, ulong> RemoveObjectEvent;
    public Action<ObjectEditor, ulong> PrepareToRemoveObjectEvent;
    public Action<ObjectEditor, ulong, bool> MoveObjectEvent;
    public Action<ObjectEditor, ulong, bool> PrepareToMoveObjectEvent;

    /// <summary>
    /// Reused by every GetTargetResult call, so each returned TargetResult is this same object,
    /// emptied again by the next call.
    /// </summary>
    private readonly TargetResult m_cachedTargetResult = new TargetResult();
    private InputData m_cachedInputData = new InputData(Vector3.zero, Vector3.zero);
    /// <summary>
    /// Output buffer of FindBestResult, copied into the target result by AddRange before the next
    /// call clears it.
    /// </summary>
    private List<TargetResultItem> m_bestTargetResultItems = new List<TargetResultItem>(64);

    private SpacingAreaLense m_spacingLense;

    public ConstructionManager() { }

    /// <summary>
    /// Calls RemoveFromFresh only on editors whose entity is still marked fresh, then empties the
    /// list either way.
    /// </summary>
    public void RemoveFreshEditors()
    {
        foreach (var objectEditor in m_freshlyCreatedObjectEditors)
        {
            if (objectEditor.entity.isFresh)
            {
                objectEditor.RemoveFromFresh();
            }
        }
 
        m_freshlyCreatedObjectEditors.Clear();
    }

	/// <summary>
	/// Loads the prefab named by the building or decoration settings and returns its T component
	/// without instantiating anything, so the euler reset below acts on the loaded prefab object
	/// itself.
	/// </summary>
	public T ActorPrefabBySettingsId<T>(string settingsId, ActorEntity actorEntity = null)
	{
		GetCommonSettings(settingsId, out var commonSetting);
		Component spawnGameObject = (ResourceLoader.Load(commonSetting.prefab) as GameObject).GetComponent<CreationManager>();
		T myComponent = spawnGameObject.gameObject.GetComponent<T>();

		spawnGameObject.gameObject.transform.eulerAngles = Vector3.zero;
		
		return myComponent;
	}

    /// <summary>
    /// Instantiates the settings prefab at the origin as a stencil, makes its PrimitiveColor 65
    /// percent opaque when one is present, and wraps it in a StencilDesc that also becomes the
    /// active stencil.
    /// </summary>
    public StencilDesc CreateStencilForObject(BuildingsSettingsCommon settings)
    {
        GameObject prefab = ResourceLoader.Load<GameObject>(settings.prefab);
        if (prefab == null)
        {
            Debug.LogError($"couldn't find a prefab with the name: {settings.prefab}");
        }
        
        GameObject stencilGameObject = UnityEngine.Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);

		// Set stencil transparency
		if (stencilGameObject.GetComponent<PrimitiveColor>() != null)
		{
			Color stencilColor = stencilGameObject.GetComponent<PrimitiveColor>().color;
			stencilColor.a = 0.65f;
			stencilGameObject.GetComponent<PrimitiveColor>().color = stencilColor;		
		}

		var creationManager = stencilGameObject.GetComponent<CreationManager>();
        creationManager.SetupWithBuildingSettings(settings);
        creationManager.StencilObjectCreated();

        // The StencilDesc constructor chooses constructors from the creation manager's placement
        // destination.
        m_activeStencil = new StencilDesc(this, stencilGameObject);

        return m_activeStencil;
    }

    /// <summary>
    /// Building settings win over decorations when both hold the id; if neither does, settings is
    /// null when passed on.
    /// </summary>
    public StencilDesc CreateStencilForObject(string settingsId)
    {
        if (!buildingSettings.TryGetValue(settingsId, out var settings))
            decorationSettings.TryGetValue(settingsId, out settings);
            
        return CreateStencilForObject(settings);
    }

    /// <summary>
    /// Ignores null or destroyed stencils; otherwise it clears the active reference, lets the last
    /// targets discard their changes, then destroys the stencil object.
    /// </summary>
    public void ReleaseStencilObject(StencilDesc stencilObject)
    {
        if (stencilObject == null || !stencilObject.isValid)
            return;
        m_activeStencil = null;
        
        stencilObject.DiscardLastChanges();
        stencilObject.creationManager.DestroyStencilObject();
    }

    /// <summary>
    /// The view is refreshed after the update so its look matches the new allowPlacement.
    /// </summary>
    public TargetResult UpdateStencilDescAndView(StencilDesc stencil, InputManager.WorldInput worldInput)
    {
        var targetResult = UpdateStencilDesc(stencil, worldInput);
        
        stencil.UpdateStencilView(targetResult.allowPlacement);
        
        return targetResult;
    }

    private TargetResult UpdateStencilDesc(StencilDesc stencil, InputManager.WorldInput worldInput)
    {
        // Invalid stencils get the shared TargetResult.Empty.
        if (!stencil.isValid) return TargetResult.Empty;
        // Undoes what the targets accepted on the previous update; this must run before
        // GetTargetResult, because stencil.targetResult is the cached result that call clears.
        stencil.DiscardLastChanges();

        // The raw input position is the starting point; the snap below overrides it when placement
        // is allowed.
        stencil.creationManager.transform.position = worldInput.position;
        var targetResult= GetTargetResult(stencil.creationManager, stencil.collisionChecker, stencil.suitableTargets, worldInput);
        stencil.targetResult = targetResult;
        
        // Snaps the stencil to the first item's transform, which FindBestResult set from the
        // winning snap point.
        if (targetResult.targetItems.Count > 0 && targetResult.allowPlacement)
        {
            stencil.creationManager.transform.position = targetResult.targetItems[0].inputResult.transformInfo.position;
            stencil.creationManager.transform.rotation = targetResult.targetItems[0].inputResult.transformInfo.rotation;
        }
       
        // Every target in the result previews the stencil; DiscardLastChanges on the next update
        // reverts this.
        if (targetResult.allowPlacement)
        {
            foreach (var targetResultItem in targetResult.targetItems)
            {
                targetResultItem.target.AcceptInput(stencil.creationManager);
            }
        }

        return targetResult;
    }

    /// <summary>
    /// Moves the object onto the closest target's snap point for the duration of the search,
    /// collects all targets accepting it there, narrows them with FindBestResult and then checks
    /// obstacles; the original position and rotation are restored before returning, so the caller
    /// applies any snap itself.
    /// </summary>
    private TargetResult GetTargetResult(
        IConstructionObject constructionObject,
        CollisionChecker collisionChecker,
        IList<IConstructionTarget> constructionTargets,
        InputManager.WorldInput worldInput)
    {
        var returnObject = m_cachedTargetResult;
        // Clear resets allowPlacement to true, so only the explicit failures below turn it off.
        returnObject.Clear();
        returnObject.worldInput = worldInput; 
        
        var oldPosition = constructionObject.position;
        var oldRotation = constructionObject.rotation;
        m_cachedInputData.position = worldInput.position;
        // Both fields of the shared InputData take the world position.
        m_cachedInputData.mousePosition = worldInput.position;
        var inputData = m_cachedInputData;

        var targetItem = FindClosestTarget(constructionObject, constructionTargets, inputData);

        if (targetItem != null)
        {
            constructionObject.position = targetItem.inputResult.transformInfo.position;
            inputData.position = targetItem.inputResult.transformInfo.position;
            
            var targetItems = FindTargets(constructionObject, constructionTargets, inputData);
            // allowPlacement comes straight from FindBestResult; even when it is false, the items
            // it last tested are still copied in.
            returnObject.targetItems.AddRange(FindBestResult(targetItems, constructionObject, inputData, out returnObject.allowPlacement));
            if (returnObject.allowPlacement)
            {
                // The snapped rotation is applied before the obstacle check and undone at the end
                // together with the position.
                constructionObject.rotation = targetItem.inputResult.transformInfo.rotation;
            
                if (collisionChecker.CollidesWithObstacles(returnObject.targetItems))
                {
                    returnObject.allowPlacement = false;
                }
            }
        }

        // An empty item list never counts as placeable; for example a null closest target leaves
        // the list empty and lands here.
        if (returnObject.targetItems.Count == 0) returnObject.allowPlacement = false;
        
        constructionObject.rotation = oldRotation;
        constructionObject.position = oldPosition;

        return returnObject;
    }

    /// <summary>
    /// Finds the closest target to the construction manager's InputObject.
    /// </summary>
    private TargetResultItem FindClosestTarget(IConstructionObject constructionObject, IList<IConstructionTarget> constructionTargets, InputData inputData)
    {
        float closestDistance = float.MaxValue;
        TargetResultItem resultItem = null;

        for (int i = 0; i < constructionTargets.Count; i++)
        {
            var target = constructionTargets[i];
            List<TargetInputResult> inputResults = target.CanAcceptInput(constructionObject, inputData);

            if (inputResults != null)
            {
                foreach (var inputResult in inputResults)
                {
                    // The strict less-than keeps the first result on ties; if no target returns
                    // results, null is returned.
                    if (inputResult.distanceToTarget < closestDistance)
                    {
                        closestDistance = inputResult.distanceToTarget;
                        resultItem = new TargetResultItem(target, inputResult);
                    }
                }
            }
        }

        return resultItem;
    }

    /// <summary>
    /// Finds all constructors that accept towards our looked at item. Returns all targets that are accepting the item
    /// </summary>
    private List<TargetResultItem> FindTargets(IConstructionObject constructionObject, IList<IConstructionTarget> constructionTargets, InputData inputData)
    {
        List<TargetResultItem> returnValue = new List<TargetResultItem>();

        for (int i = 0; i < constructionTargets.Count; i++)
        {
            IConstructionTarget target = constructionTargets[i];
            List<TargetInputResult> inputResults = target.CanAcceptInput(constructionObject, inputData);
            if (inputResults != null)
            {
                foreach (var inputResult in inputResults)
                {
                    // One blocker anywhere vetoes the whole placement: gathered items are dropped
                    // and an empty list is returned at once.
                    if (inputResult.hasBlocker)
                    {
                        returnValue.Clear();
                        return returnValue;
                    }

                    TargetResultItem item = new TargetResultItem(target, inputResult);
                 
                    returnValue.Add(item);
                }
            }
        }

        return returnValue;
    }

    /// <summary>
    /// Find the best result that matches snap points that we are aligned to.
    /// </summary>
    private List<TargetResultItem> FindBestResult(List<TargetResultItem> targetItems, IConstructionObject constructionObject, InputData inputData, out bool allowPlacement)
    {
        allowPlacement = false;
        m_bestTargetResultItems.Clear();
        
        // Tries each item's snap transform in order as a candidate and keeps the first one at
        // which every gathered target accepts the object within 0.01 units.
        for (int i = 0; i < targetItems.Count; i++)
        {
            bool found = true;
            TargetResultItem itemToTest = targetItems[i];

            constructionObject.position = itemToTest.inputResult.transformInfo.position;
            inputData.position = itemToTest.inputResult.transformInfo.position;
            
            m_bestTargetResultItems.Clear();
            
            // Loop through all possible options
            for (int j = 0; j < targetItems.Count; j++)
            {
                // Called with its third argument set to true; a null reply fails the candidate,
                // but the remaining targets are still queried.
                var result = targetItems[j].target.CanAcceptInput(constructionObject, inputData, true);

                if (result == null)
                {
                    found = false;
                    continue;
                }

                // Each accepted result is written into the item in place and the item appended, so
                // a target with several results appears several times; a result farther than 0.01
                // stops that target's loop and fails the candidate.
                foreach (var input in result)
                {
                    if (Math.Abs(input.distanceToTarget) > 0.01f)
                    {
                        found = false;
                        break;
                    }
                        
                    // set our new item input result to the object
                    targetItems[j].inputResult = input;
                    m_bestTargetResultItems.Add(targetItems[j]);
                }
            }

            // Example: with items A and B, if B reports 0.3 at A's point but both report 0 at B's
            // point, the second candidate wins and allowPlacement becomes true.
            if (found == false) continue; // continue with the next snap transform

            // Loop completed, so we know that we snapped into the right position
            allowPlacement = true;
            break;
        }

        // When no candidate wins, this holds the partial list from the last candidate tried, with
        // allowPlacement false.
        return m_bestTargetResultItems;
    }
    
    /// <summary>
    /// Returns a new list of the registered constructors that support the destination, in
    /// registration order.
    /// </summary>
    public List<IConstructor> ResolveConstructorsForDestinations(GameObjectInfo.PlacementDestination placementDestination)
    {
        List<IConstructor> constructors = new List<IConstructor>();
        
        for (int i = 0; i < m_constructors.Count; i++)
        {
            var constructor = m_constructors[i];
            if (constructor.SupportsDestination(placementDestination))
            {
                constructors.Add(constructor);
            }
        }

        return constructors;
    }

    /// <summary>
    /// Returns null for unknown ids.
    /// </summary>
    public ObjectEditor GetObjectEditor(ulong id)
    {
        if (!m_objectEditors.ContainsKey(id))
            return null;

        return m_objectEditors[id];
    }

    /// <summary>
    /// Puts every tracked editor into or out of edit mode.
    /// </summary>
    public void EnableEditorColliders(bool enable)
    {
        foreach (ObjectEditor editor in m_objectEditors.Values)
        {
            if (enable)
            {
                editor.EnterEditMode();
            }
            else
            {
                editor.ExitEditMode();
            }
        }
    }

    /// <summary>
    /// Builds a stencil for settingsId, snaps it through UpdateStencilDesc, turns it into a real
    /// object through its creation manager, lets the snapped targets take the new object and tracks
    /// its editor; returns the new entity id, or 0 when placement is refused.
    /// </summary>
    public ulong PlaceNewObject(string settingsId, InputManager.WorldInput worldInput, Vector3? relatedPosition, Vector3 snappedPosition, float rotation)
    {
        StencilDesc stencilObject = CreateStencilForObject(settingsId);
        stencilObject.SetRotation(new Vector3(0, rotation, 0));

        stencilObject.gameObject.transform.position = snappedPosition;

        TargetResult targetResult = UpdateStencilDesc(stencilObject, worldInput);
        
        if (!targetResult.allowPlacement)
        {
            // Objects in the stencil hierarchy that handle BuildingUpdate get one chance to react
            // before a single retry; DontRequireReceiver avoids an error when none do.
            stencilObject.gameObject.BroadcastMessage("BuildingUpdate", SendMessageOptions.DontRequireReceiver);
            targetResult = UpdateStencilDesc(stencilObject, worldInput);
        }

        if (!targetResult.allowPlacement)
        {
            // On failure the targets' previews are discarded and the stencil destroyed before
            // returning 0.
            Debug.LogWarning($"Can't place new {settingsId}");
            stencilObject.DiscardLastChanges();
            ReleaseStencilObject(stencilObject);
            return 0;
        }

        EmbeddedLinesController embeddedLinesCtrl = stencilObject.creationManager.objectInfo.gameObject.GetComponent<EmbeddedLinesController>();
        // Except for allWalls objects, the stencil is shifted by relatedPosition minus the
        // midpoint of its first embedded line; e.g. a line from (0,0,0) to (2,0,0) has midpoint
        // (1,0,0), so relatedPosition (5,0,3) shifts it by (4,0,3).
        if (stencilObject.creationManager.objectInfo.placementDestination != GameObjectInfo.PlacementDestination.allWalls && relatedPosition != null && embeddedLinesCtrl != null && embeddedLinesCtrl.embeddedLines.Count > 0)
        {
            EmbeddedLine line = embeddedLinesCtrl.embeddedLines[0];
            Vector3 lineCenter = Vector3.Lerp(line.lineStart.position, line.lineEnd.position, 0.5f);
            Vector3 relPosition = relatedPosition.GetValueOrDefault() - lineCenter;
            stencilObject.gameObject.transform.position += relPosition;
        }

        stencilObject.creationManager.gameObjectRegistration?.UpdateObject();
        ObjectEditor objectEditor = stencilObject.creationManager.CreateNewObject(stencilObject.gameObject.transform);
        GameObject spawnedObject = objectEditor.gameObject;
        AkSoundEngine.PostEvent("Play_Place_Building", spawnedObject);

        IGameObjectInfo gameObjectInfo = spawnedObject.GetComponent<IGameObjectInfo>();

        // The targets of the stencil's last result get the editor, then the object, then commit
        // their previewed changes, in that order.
        stencilObject.SetupObjectEditor(objectEditor, stencilObject.creationManager);
        stencilObject.ReceiveObject(gameObjectInfo, objectEditor);
        stencilObject.ApplyLastChanges();

        RegisterObject(gameObjectInfo);
        // Add throws if this id is already tracked.
        m_objectEditors.Add(objectEditor.objectEntityId, objectEditor);
        m_freshlyCreatedObjectEditors.Add(objectEditor);

        objectEditor.EnterEditMode();

        // The stencil is released once the real object exists.
        ReleaseStencilObject(stencilObject);
        
        // A failing listener is only logged, so the new id is still returned.
        try
        {
            PlaceNewObjectEvent?.Invoke(objectEditor, objectEditor.entity.entityId);
        }
        catch (Exception e)
        {
            Debug.LogError($"Failed in {nameof(PlaceNewObjectEvent)} {e}");
        }

        return objectEditor.entity.entityId;
    }
    
    /// <summary>
    /// Follows the upgradeId chain from fromSettingsId and returns the first upgrade LockManager
    /// reports available under "Buildings", skipping locked steps; e.g. A to B (locked) to C
    /// (available) returns C. Returns null at an unknown id or an empty upgradeId, and the counter
    /// ends the walk after 21 steps, which also stops a looping chain.
    /// </summary>
    public string GetFirstAvailableUpgrade(string fromSettingsId)
    {
        int i = 20;
        var current = fromSettingsId;
        do
        {
            if (!buildingSettings.TryGetValue(current, out BuildingsSettingsCommon setting))
                return null;

            if (string.IsNullOrEmpty(setting.upgradeId))
                return null;

            if (DependencyResolver.Get<LockManager>().IsItemAvailable("Buildings", setting.upgradeId))
                return setting.upgradeId;

            current = setting.upgradeId;
        }
        while (i-- > 0);
        
        return null;
    }

	/// <summary>
	/// Rebuilds an existing object at worldInput for the same editor, optionally switching to
	/// upgradeSettingsId first; listeners hear PrepareToMoveObjectEvent before anything changes and
	/// MoveObjectEvent after the collider is rebuilt.
	/// </summary>
	public void MoveObject(ulong id, InputManager.WorldInput worldInput, Vector3 snappedPosition, float rotation, string upgradeSettingsId)
	{
		ObjectEditor objectEditor = GetObjectEditor(id);
        if (objectEditor == null)
        {
            Debug.LogError($"Could not find editor for entity {id}");
            return;
        }

		bool isUpgrade = !string.IsNullOrEmpty(upgradeSettingsId);
		
		PrepareToMoveObjectEvent?.Invoke(objectEditor, objectEditor.objectEntityId, isUpgrade);

		objectEditor.gameObject.GetComponent<Actor>().PrepareToSave();
		var gameObjectInfo = objectEditor.gameObject.GetComponent<IGameObjectInfo>();

		// The old info is unregistered before the rebuild, and the info found on the rebuilt
		// object is registered after it.
		UnregisterObject(gameObjectInfo);

		if (isUpgrade)
		{
			// Changing settingsId here makes the stencil below use the upgraded settings.
			objectEditor.entity.settingsId = upgradeSettingsId;
		}

		StencilDesc stencilObject = CreateStencilForObject(objectEditor.entity.settingsId);
		stencilObject.SetRotation(new Vector3(0, rotation, 0));

		stencilObject.gameObject.transform.position = worldInput.position; 
        
		stencilObject.creationManager.gameObjectRegistration?.UpdateObject();
		// The existing editor receives the new object, so its dictionary entry is left as is.
		stencilObject.creationManager.CreateNewObjectForEditor(objectEditor);

		var gameObject = objectEditor.gameObject;
		
		var newGameObjectInfo = gameObject.GetComponent<IGameObjectInfo>();

		RegisterObject(newGameObjectInfo);

		// Snaps the stencil so its targets can take the rebuilt object and apply their changes.
		UpdateStencilDesc(stencilObject, worldInput);
		stencilObject.ReceiveObject(newGameObjectInfo, objectEditor);
		stencilObject.ApplyLastChanges();

		ReleaseStencilObject(stencilObject);

		objectEditor.CreateCollider();

		// Objects with a TrafficController flag the traffic system to rebuild its routes.
		if (gameObject.TryGetComponent<TrafficController>(out var controller))
        {
            DependencyResolver.Get<TrafficSystem.TrafficSystemManagerSystem>().needToRebuildRoute = true;
        }
        
		MoveObjectEvent?.Invoke(objectEditor, objectEditor.objectEntityId, isUpgrade);
	}

    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException for an unknown id. Listeners get
    /// PrepareToRemoveObjectEvent before the editor is destroyed and RemoveObjectEvent after it is
    /// untracked and unregistered.
    /// </summary>
    public void RemoveObject(ulong entityId)
    {
        ObjectEditor editor = m_objectEditors[entityId];
        
        PrepareToRemoveObjectEvent?.Invoke(editor, entityId);
        AkSoundEngine.PostEvent("Play_Remove_Building", editor.gameObject);
        editor.DestroyEditor();
        
        m_objectEditors.Remove(entityId);

        IGameObjectInfo gameObjectInfo = editor.gameObject.GetComponent<IGameObjectInfo>();
        UnregisterObject(gameObjectInfo);
        
        RemoveObjectEvent?.Invoke(editor, entityId);
    }

    public void RegisterObject(IGameObjectInfo gameObjectInfo)
    {
        // The Contains check keeps each info once, at linear cost per call.
        if (m_objects.Contains(gameObjectInfo)) return; // just to be sure;

        m_objects.Add(gameObjectInfo);
    }

    public void UnregisterObject(IGameObjectInfo gameObjectInfo)
    {
        // Removing an info that isn't listed does nothing.
        m_objects.Remove(gameObjectInfo);
    }

    public void RegisterConstructor(IConstructor constructor)
    {
        m_constructors.Add(constructor);
    }

    /// <summary>
    /// Recreates an editor for each saved entity, snaps it at its saved position through
    /// GetTargetResult, lets the resulting targets accept and receive it, then tracks and registers
    /// it; entities whose editor can't be created are logged and skipped.
    /// </summary>
    private void InitObjectEditors(List<ObjectEditor.ObjectEditorEntity> editors)
    {
        var inputData = new InputManager.WorldInput(Vector3.zero, SHCamera.active.ScreenPointToRay(Vector3.zero));

        // Spawn objects
        for (int i = 0; i < editors.Count; i++)
        {
            ObjectEditor.ObjectEditorEntity editor = editors[i];
            ObjectEditor objectEditor = ObjectEditor.ObjectEditorWithEntity(editor);

            if (objectEditor != null)
            {
                CreationManager creationManager = objectEditor.gameObject.GetComponent<CreationManager>();
                List<IConstructor> constructors = ResolveConstructorsForDestinations(creationManager.objectInfo.placementDestination);
                // Each object gets its own collision checker built from the constructors for its
                // destination.
                var collisionChecker = new CollisionChecker(this, creationManager, constructors);

                inputData.position = creationManager.gameObject.transform.position;
                inputData.inputRay = SHCamera.active.ScreenPointToRay(creationManager.gameObject.transform.position);

                var targetResult = GetTargetResult(creationManager, collisionChecker, collisionChecker.suitableTargets, inputData);

                foreach (TargetResultItem resultItem in targetResult.targetItems)
                {
                    // Each target found at the saved position accepts and receives the loaded
                    // object.
                    resultItem.target.AcceptInput(creationManager);
                    resultItem.target.ReceiveObject(creationManager.objectInfo, objectEditor);
                }

                m_objectEditors.Add(objectEditor.objectEntityId, objectEditor);

                // Objects saved as fresh lose that state on load.
                if (editor.isFresh)
                {
                    objectEditor.RemoveFromFresh();
                }

                IGameObjectInfo gameObjectInfo = objectEditor.gameObject.GetComponent<IGameObjectInfo>();
                RegisterObject(gameObjectInfo);
            }
            else
            {
                Debug.LogError("Couldn't create object editor for " + editor.settingsId);
            }
        }
    }

    /// <summary>
    /// Looks in buildings first, then decorations; the out value and the return value are the same
    /// object, null when neither holds the id.
    /// </summary>
    public BuildingsSettingsCommon GetCommonSettings(string settingsId, out BuildingsSettingsCommon settings)
    {
        if (buildingSettings.TryGetValue(settingsId, out settings))
            return settings;
        
        if (decorationSettings.TryGetValue(settingsId, out settings))
            return settings;

        return null;
    }

    public void NewGame(GameSetup gameSetup)
    {
    }

    public void NewGameLoaded(GameSetup gameSetup)
    {
    }

    public void SaveGame(SaveData saveData)
    {
        saveData.gameObjects = new List<ObjectEditor.ObjectEditorEntity>(m_objectEditors.Count);
        foreach (ObjectEditor editor in m_objectEditors.Values)
        {
            try
            {
                // A PrepareToSave failure is logged and the entity is still saved.
                editor.PrepareToSave();
            }
            catch (Exception)
            {
                Debug.LogError($"Couldn't save object editor {editor.entity.settingsId} {editor.entity.entityId}");
            }

            saveData.gameObjects.Add(editor.entity);
        }
    }

    public void PrepareToLoadGame()
    {
        m_objectEditors.Clear();
        ReleaseStencilObject(m_activeStencil);
        // m_objects is replaced, not cleared, so a list obtained earlier from GetData keeps its
        // old entries.
        m_objects = new List<IGameObjectInfo>();
    }

    public void LoadGame(SaveData saveData)
    {
        m_objectEditors.Clear();
    }

    public void Loaded(SaveData saveData)
    {
        // Editors are rebuilt only here, from saveData.gameObjects.
        InitObjectEditors(saveData.gameObjects);
    }

    public IList<IGameObjectInfo> GetData()
    {
        // Returns the live list, not a copy.
        return m_objects;
    }
}

/// <summary>
/// Input handed to construction targets; GetTargetResult fills both fields from the world position.
/// </summary>
public class InputData
{
    public Vector3 position;
    public Vector3 mousePosition;

    public InputData(Vector3 position, Vector3 mousePosition)
    {
        this.position = position;
        this.mousePosition = mousePosition;
    }
}
