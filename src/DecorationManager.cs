/*
 * Holds a stencil object with its collision checker and last target result, and relays the
 * placement steps to every target in that result. ConstructionManager fills targetResult through
 * UpdateStencilDesc, and until then each relay method does nothing. TargetInputResult holds what a
 * target reports for one input. TargetResult holds the collected items with the placement verdict,
 * and TargetResultItem pairs one target with its result.
 */
using System.Collections.Generic;
using Settings;
using DrateLix;
using UnityEngine;

public class StencilDesc
{
    public CollisionChecker collisionChecker;
    public TargetResult targetResult;

    public GameObject gameObject { get; private set; }

    public GameObject spacingZone { get; set; }

    public CreationManager creationManager { get; private set; }

    /// <summary>
    /// Read through the collision checker, so it reflects that checker's latest UpdateTargets.
    /// </summary>
    public List<IConstructionTarget> suitableTargets => collisionChecker.suitableTargets;

    /// <summary>
    /// Becomes false once the stencil is destroyed, because Unity's null comparison treats
    /// destroyed objects as null.
    /// </summary>
    public bool isValid => gameObject != null && creationManager != null;

    private const float rotationSpeed = 50.0f;

	/// <summary>
	/// Constructors are chosen by the creation manager's placement destination and handed to a new
	/// collision checker.
	/// </summary>
	public StencilDesc(ConstructionManager constructionManager, GameObject stencilGameObject)
	{
        this.gameObject = stencilGameObject;
        this.creationManager = stencilGameObject.GetComponent<CreationManager>();

        List<IConstructor> constructors = constructionManager.ResolveConstructorsForDestinations(creationManager.objectInfo.placementDestination);
        collisionChecker = new CollisionChecker(constructionManager, creationManager, constructors);
	}

	/// <summary>
	/// The rightAngle flag gives a fixed 45-degree step; otherwise the turn is 50 degrees per
	/// second scaled by frame time. E.g. y 350 turned clockwise by 45 gives 395, wrapped to 35, and
	/// y 10 turned counterclockwise by 45 gives -35, raised to 325.
	/// </summary>
	public void RotateStencilObject (bool rightAngle, bool counterClockwise)
    {
        float rotationAngle = (rightAngle? 45.0f : rotationSpeed * Time.deltaTime) * (counterClockwise? -1 : 1);

        Vector3 newRotation = gameObject.transform.eulerAngles;
        newRotation.y += rotationAngle;

        if (!counterClockwise)
        {
            if (newRotation.y > 360f)
            {
                newRotation.y %= 360f;
            }
        }
        else if (newRotation.y < 0)
        {
            newRotation.y += 360f;
        }

        SetRotation(newRotation);
    }

    public void SetRotation(Vector3 newRotation)
    {
        creationManager.gameObject.transform.eulerAngles = newRotation;
    }

    public void UpdateStencilView (bool canBePlaced)
	{
        // The stencil is activated before its look is refreshed for canBePlaced.
        gameObject.SetActive(true);
		creationManager.RefreshObjectView(canBePlaced);
        creationManager.gameObjectRegistration?.UpdateObject();
	}

    public void UpdateTargets()
    {
        collisionChecker.UpdateTargets();
    }

    public void UpdateObstacles()
    {
        collisionChecker.UpdateObstacles();
    }

    public void DiscardLastChanges()
    {
        // Each relay method returns early while no target result has been assigned.
        if (targetResult == null) return;
        
        foreach (var targetResultItem in targetResult.targetItems)
        {
            targetResultItem.target.DiscardLastChanges();    
        };
    }

    public void ReceiveObject(IGameObjectInfo newObjectInfo, ObjectEditor objectEditor)
    {
        if (targetResult == null) return;
        
        foreach (var targetResultItem in targetResult.targetItems)
        {
            targetResultItem.target.ReceiveObject(newObjectInfo, objectEditor);    
        };
    }

    public void ApplyLastChanges()
    {
        if (targetResult == null) return;
		
        foreach (var targetResultItem in targetResult.targetItems)
        {
            targetResultItem.target.ApplyLastChanges();    
        };
    }
    
    public void SetupObjectEditor(ObjectEditor newObjectEditor, CreationManager stencilObjectCreationManager)
    {
        if (targetResult == null) return;

        foreach (var targetResultItem in targetResult.targetItems)
        {
            targetResultItem.target.SetupObjectEditor(newObjectEditor, stencilObjectCreationManager);    
        };
    }
}

public class TargetInputResult
{
    public IShapedObject snappedShapedObject;
    /// <summary>
    /// Used to pick the closest target, and must be within 0.01 for a snap point to win in
    /// FindBestResult.
    /// </summary>
    public float distanceToTarget;
    public DrateLix.Structures.TransformInfo transformInfo;
    /// <summary>
    /// A blocker makes FindTargets return no items.
    /// </summary>
    public bool hasBlocker;

    public TargetInputResult(IShapedObject snappedShapedObject, float distanceToTarget, DrateLix.Structures.TransformInfo transformInfo, bool hasBlocker = false)
    {
        this.snappedShapedObject = snappedShapedObject;
        this.distanceToTarget = distanceToTarget;
        this.transformInfo = transformInfo;
        this.hasBlocker = hasBlocker;
    }
}

public class TargetResult
{
    public void Clear()
    {
        targetItems.Clear();
        // Placement starts allowed; GetTargetResult turns it off on failure.
        allowPlacement = true;
    }

    public InputManager.WorldInput worldInput;
    public List<TargetResultItem> targetItems = new List<TargetResultItem>(64);
    public bool allowPlacement = true;

    /// <summary>
    /// One shared instance, returned for invalid stencils.
    /// </summary>
    public static TargetResult Empty = new TargetResult();
}

public class TargetResultItem
{
    public IConstructionTarget target;
    /// <summary>
    /// FindBestResult overwrites this with the result at the tested snap point.
    /// </summary>
    public TargetInputResult inputResult;

    public TargetResultItem(IConstructionTarget target, TargetInputResult inputResult)
    {
        this.target = target;
        this.inputResult = inputResult;
    }
}
