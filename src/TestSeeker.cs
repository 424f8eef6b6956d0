/*
 * Test actor that, on Start, computes a path from its own position to targetTransfor along
 * testRoute and draws the result as blue gizmo lines. MoveToTarget instead runs an asynchronous
 * move action along the same route. FindPath searches with the Airliners mask, while the move uses
 * the Passenger mask that the actor reports as its own.
 */
using Pathfinding;
using DrateLix.Game.Actions;
using DrateLix.Structures;
using DrateLix.Utilities;
using System.Collections.Generic;
using UnityEngine;

public class TestSeeker : MovableActor
{
    [System.Serializable]
    public new class TestSeekerEntity : MovableActor.MovableActorEntity
    {
    }

    [SerializeField]
    public Route testRoute;
    List<NodeInfo> m_path;
    public Transform targetTransfor;
    public override float speed => 0.5f;
    public override PathNode.Mask mask => PathNode.Mask.Passenger;
    /// <summary>
    /// base.Awake runs first; the entity is then replaced with a TestSeekerEntity.
    /// </summary>
    override protected void Awake()
    {
        base.Awake();

        DependencyResolver.Get<ActionManager>(true);
        m_entity = new TestSeekerEntity();
    }
    // Start is called before the first frame update
    override protected void Start()
    {
        base.Start();

        FindPath();
    }

    /// <summary>
    /// Both branches compute m_path the same way; in play mode a connection check runs first. Each
    /// call creates its own Seeker and releases it after GetPath.
    /// </summary>
    public void FindPath()
    {
        PathInfo pathInfo = PathInfo.Create(transform.position, targetTransfor.position, false, PathNode.Mask.Airliners);
        if (Application.isPlaying)
        {
            Seeker.CheckConnectionBetweenPoints(testRoute, PathInfo.Create(transform.position, targetTransfor.position, true, PathNode.Mask.Airliners), 2f);
            Seeker createdSeeker = Seeker.Create();
            m_path = testRoute.GetPath(pathInfo, createdSeeker);
            createdSeeker.Release();
        }
        else
        {
            Seeker createdSeeker = Seeker.Create();
            m_path = testRoute.GetPath(pathInfo, createdSeeker);
            createdSeeker.Release();
        }
    }

    public void MoveToTarget()
    {
        PathInfo pathInfo = PathInfo.Create(transform.position, targetTransfor.position, false, PathNode.Mask.Passenger);
        // The move is built with the Passenger mask, while FindPath uses Airliners.
        var actionMove = ActionMoveAsync.Create(this, testRoute, pathInfo);
        this.RunAction(actionMove);
    }

    public override void ActionHasBeenDone(Action action)
    {
        base.ActionHasBeenDone(action);
    }

    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();

        if (m_path == null)
            return;
        Gizmos.color = Color.blue;
        // Draws one segment per consecutive pair of nodes, raised 0.1 units, so a path with fewer
        // than two nodes draws nothing.
        for (int i = 0; i < m_path.Count - 1; i++)
        {
            NodeInfo info = m_path[i];
            NodeInfo nextInfo = m_path[i + 1];

            Gizmos.DrawLine(info.position + new Vector3(0, 0.1f, 0), nextInfo.position + new Vector3(0, 0.1f, 0));
        }
    }

    protected override Action LoadAction(Action.ActionEntity actionEntity)
    {
        return null;
    }
}
