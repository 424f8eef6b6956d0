/*
 * Decides whether the object being placed overlaps any obstacle. Targets and obstacles are
 * gathered from constructors when the checker is built, and again whenever UpdateTargets or
 * UpdateObstacles is called. CollidesWithObstacles first drops obstacles that belong to ignored
 * targets and records the centroids of obstacles a target snapped onto. It then wraps each
 * remaining obstacle shape in a FastShape and groups them by the layer they block. Finally it
 * walks the created object's shapes, from the ShapesController or else from the creation manager's
 * shape object, and stops at the first intersection.
 */
using ExtensionMethods;
using Geometry;
using System.Collections.Generic;
using UnityEngine;

public class CollisionChecker
{
  public List<IConstructor> constructors
  {
    get
    {
      return m_constructors;
    }
  }
  public List<IConstructionTarget> suitableTargets { get; } = new List<IConstructionTarget>();
  /// <summary>
  /// Rebuilt by UpdateObstacles; CollidesWithObstacles works on a copy, so removing obstacles for
  /// ignored targets leaves this list unchanged.
  /// </summary>
  public List<IShapedObject> obstacles = new List<IShapedObject>();

  private ConstructionManager m_constructionManager;
  private CreationManager m_creationManager;
  private List<IConstructor> m_constructors;

  /// <summary>
  /// Reused one-slot list that wraps the shape object's single enumerator when there is no
  /// ShapesController, so both cases can be walked as an enumerator of enumerators.
  /// </summary>
  private List<IEnumerator<Shape>> m_cachedShapesList = new List<IEnumerator<Shape>>(1);

  public CollisionChecker(ConstructionManager constructionManager, CreationManager creationManager,
    List<IConstructor> constructors)
  {
    m_constructionManager = constructionManager;
    m_creationManager = creationManager;
    m_constructors = constructors;

    UpdateTargets();
    UpdateObstacles();
  }
  
  public bool CollidesWithObstacles(List<TargetResultItem> targetResultItems)
  {
    ShapesController shapesController = m_creationManager.shapesController;
    shapesController?.InitForUsage();

    FastShape collider = null;

    // Centroids of obstacles a target snapped onto (distance under 0.01); created shapes whose
    // centroid lies within 0.01 of one are not tested.
    var exceptions = new List<Vector2>();

    ShapeLayer shapeLayer = ShapeLayer.Default;
    var modifyObstacles = new List<IShapedObject>(obstacles);

    for (int i = 0; i < targetResultItems.Count; i++)
    {
      TargetResultItem resultItem = targetResultItems[i];

      if (resultItem.target.ShouldIgnoreCollision(m_creationManager, resultItem.target))
      {
        var shapedObj = resultItem.target as IShapedObject;
        if (shapedObj != null)
          modifyObstacles.Remove(shapedObj);
        continue;
      }

      // Only the layer of the last non-ignored target survives this loop, and that one layer is
      // used below to fetch every obstacle shape.
      shapeLayer = resultItem.target.GetShapeLayer();

      if (resultItem.inputResult.snappedShapedObject != null &&
          Mathf.Abs(resultItem.inputResult.distanceToTarget) < 0.01f)
      {
        exceptions.Add(resultItem.inputResult.snappedShapedObject.GetShape(shapeLayer).centroid);
      }
    }

    // Groups obstacle FastShapes by the layer each obstacle blocks for the current placement
    // destination; the int is the obstacle's index in modifyObstacles, used to recover the object
    // on a hit.
    var obstaclesByLayer = new Dictionary<ShapeLayer, List<(FastShape, int)>>();

    for (int i = 0; i < modifyObstacles.Count; i++)
    {
      IShapedObject obstacle = modifyObstacles[i];

      ShapeLayer obstacleLayer = obstacle.ObstacleForLayer(m_creationManager.objectInfo.placementDestination);

      List<(FastShape, int)> fastShapes = obstaclesByLayer.GetOrCreate(obstacleLayer);

      Shape shape = obstacle.GetShape(shapeLayer);

      // The layer group already exists at this point, so a layer can end up with an empty list.
      if (shape == null)
        continue;

      var fastShape = new FastShape(shape);

      fastShapes.Add((fastShape, i));
    }


    foreach (var obstaclesGroupByLayer in obstaclesByLayer)
    {
      var shapesLayer = obstaclesGroupByLayer.Key;
      m_cachedShapesList.Clear();
      IEnumerator<IEnumerator<Shape>> shapesManager;
      if (shapesController != null)
      {
        shapesManager = shapesController.GetShapes(shapesLayer);
      }
      else
      {
        m_cachedShapesList.Add(m_creationManager.shapeObject.GetShapesEnumerator(shapesLayer));
        shapesManager = m_cachedShapesList.GetEnumerator();
      }

      if (shapesManager == null)
        continue;

      // The outer enumerator yields shape sequences of the created object, and each inner shape is
      // checked against every obstacle of this layer.
      while (shapesManager.MoveNext())
      {
        IEnumerator<Shape> shapes = shapesManager.Current;
        while (shapes.MoveNext())
        {
          foreach (var modWithIndex in obstaclesGroupByLayer.Value)
          {
            Shape obstacleShape = shapes.Current;
            bool shouldContinue = false;
            Vector2 shapeCentroid = obstacleShape.centroid;
            foreach (Vector2 reachingPoint in exceptions)
            {
              if (Vector2.Distance(shapeCentroid, reachingPoint) < 0.01f)
              {
                shouldContinue = true;
                break;
              }
            }

            // A match leaves the obstacle loop, so this created shape is tested against no further
            // obstacles.
            if (shouldContinue)
              break;

            // One FastShape is reused across iterations through Update and is allocated only for
            // the first shape.
            collider = collider?.Update(obstacleShape) ?? new FastShape(obstacleShape);
            // A coarse FastShape test comes first; complex obstacles get a finer second test, and
            // a miss there moves on to the next obstacle instead of reporting a hit.
            if (collider.IntersectsWith(modWithIndex.Item1))
            {
              if (modifyObstacles[modWithIndex.Item2] is IComplexShapedObject complexObstacle)
              {
                if (complexObstacle.IntersectsWith(collider, shapesLayer))
                {
                  // Draws the hit for debugging, with the created shape in green and the obstacle
                  // in red.
                  Utils.DrawPoly(collider.points, 0f, Color.green, 0f, true);
                  Utils.DrawPoly(modWithIndex.Item1.points, 0f, Color.red, 0f, true);
                  return true;
                }

                continue;
              }

              Utils.DrawPoly(collider.points, 0f, Color.green, 0f, true);
              Utils.DrawPoly(modWithIndex.Item1.points, 0f, Color.red, 0f, true);
              return true;
            }
          }
        }
      }
    }
    
    return false;
  }

  public void UpdateObstacles()
  {
    // Each of the construction manager's constructors appends by ref into the cleared list;
    // targets, by contrast, come from the list passed to this class's constructor.
    obstacles.Clear();

    for (int i = 0; i < m_constructionManager.constructors.Count; i++)
    {
      m_constructionManager.constructors[i]
        .ObstaclesForDestination(m_creationManager.objectInfo.placementDestination, m_creationManager.managerType,
          ref obstacles);
    }
  }

  public void UpdateTargets()
  {
    UpdateTargets(m_creationManager.objectInfo.placementDestination);
  }

  /// <summary>
  /// Clears and rebuilds suitableTargets by asking each constructor given at construction for
  /// targets matching the destination.
  /// </summary>
  public void UpdateTargets(GameObjectInfo.PlacementDestination placementDestination)
  {
    suitableTargets.Clear();

    for (int i = 0; i < m_constructors.Count; i++)
    {
      var constructor = m_constructors[i];
      suitableTargets.AddRange(constructor.TargetsForDestinations(placementDestination));
    }
  }
}
