/*
 * Models an airliner door that feeds passengers through a queue and route, builds the waypoint
 * lists for walking between the ground, the door and the cabin, and releases queued passengers at
 * a timed interval while the aircraft is on the ground. The current queue and route are either the
 * door's own serialized ones or those of an attached trap unit; SetupAsNew, SetupFromSave,
 * SetupQueues and OnUnitAttached all write that pair. The persisted entity holds the attachment
 * and the release timer. GroundSetup registers the door for GameUpdate ticks and GroundStop
 * unregisters it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Pathfinding;
using DrateLix.Airliners;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using UnityEngine;

public class AirlinerDoor : AirlinerSection, IGameUpdate
{
    /// <summary>
    /// Persisted door state: currentTime is the countdown in seconds to the next release, attached
    /// and attachedId identify the unit at the door, and serviceInterval is the number of seconds
    /// added to the timer per released passenger.
    /// </summary>
    [System.Serializable]
    public class AirlinerDoorEntity : AirlinerSectionEntity
    {
        public float currentTime;
        public bool attached;
        public ulong attachedId;
        public float serviceInterval = 10;
        public AirlinerDoorEntity(Guid guid) : base(guid) { }
    }
    // Settings
    [SerializeField] private Queue m_queue;
    [SerializeField] private Route m_route;

    /// <summary>
    /// Distance along the parent's forward axis between the behind-door point and where passengers
    /// spawn.
    /// </summary>
    [SerializeField] private float spawnLength = 3;

    // Runtime
    private Queue m_currentQueue = null;
    private Route m_currentRoute = null;
    private Airliner m_airliner;

    public enum DoorPosition
    {
        First,
        Middle,
        Last
    }

    public Route defaultRoute => m_route;

    public DoorPosition doorPosition;
    private StairPathway m_stairPathway;

    // Helpers
    public Queue queue
    {
        get
        {
            // Resolved lazily because SetupFromSave clears it for attached doors. It stays null
            // only when the resolved source has no queue.
            if (m_currentQueue == null)
            {
                SetupQueues();
            }
            return m_currentQueue;
        }
    }
    public Route route => m_currentRoute;
    /// <summary>
    /// Negating the door's local x means that, once rotated by the parent's rotation, this offset
    /// moves a door at local x 1.8 back 1.8 units toward the parent's x = 0 plane, ignoring parent
    /// scale.
    /// </summary>
    private Vector3 behindOffset => new Vector3(-transform.localPosition.x, 0, 0);
    public Vector3 paxSpawnPosition
    {
        get
        {
            float x = 0;
            // A First door spawns at -spawnLength and a Last door at +spawnLength. A Middle door
            // picks either side with equal odds, because Random.Range(0, 2) on ints returns only 0
            // or 1. With the default of 3, x is -3 or +3.
            switch (doorPosition)
            {
                case DoorPosition.First:
                    x = -spawnLength;
                    break;
                case DoorPosition.Middle:
                    x = UnityEngine.Random.Range(0, 2) == 0 ? spawnLength : -spawnLength;
                    break;
                case DoorPosition.Last:
                    x = spawnLength;
                    break;
            }
            return behindDoorPosition + transform.parent.forward * x;
        }
    }

    public Vector3 behindDoorPosition => atDoorPosition + transform.parent.rotation * behindOffset;
    public Vector3 atDoorPosition
    {
        get
        {
            var pos = transform.position;
            // All door-based points share the height stepPosition, whatever the door's own y.
            pos.y = stepPosition;
            return pos;
        }
    }
    /// <summary>
    /// Moves out along the door's forward axis by stepPosition; the path builders then set its y to
    /// 0 to place it on the ground.
    /// </summary>
    public Vector3 onGroundPosition => atDoorPosition + transform.forward * stepPosition;

    public AirlinerDoorEntity entity { get => GetEntity<AirlinerDoorEntity>(); set => m_entity = value; }

    public StairPathway stairPathway => m_stairPathway;

    protected override void Awake()
    {
        base.Awake();
        // The stair pathway is an optional child; HasStair reports whether one was found, and the
        // stair path methods need it to exist.
        m_stairPathway = GetComponentInChildren<StairPathway>();
    }
    public override void SetupAsNew()
    {
        entity = new AirlinerDoorEntity(guid);
        // Without a configured queue, the current queue and route are left untouched.
        if (m_queue != null)
        {
            m_queue.Create();
            m_currentQueue = m_queue;
            m_currentRoute = m_route;
        }
    }
    public override void SetupFromSave()
    {
        base.SetupFromSave();
        // For an attached door both are cleared, so the first read of queue resolves them through
        // SetupQueues.
        if (entity.attached)
        {
            m_currentQueue = null;
            m_currentRoute = null;
        }
        else
        {
            m_currentQueue = m_queue;
            m_currentRoute = m_route;

        }
    }
    /// <summary>
    /// Falls back to the door's own queue and route when the entity is missing, the id doesn't
    /// resolve, or the actor isn't staff. Staff that isn't a trap also keeps the door's own queue
    /// and route.
    /// </summary>
    public void SetupQueues()
    {
        if (entity == null)
        {
            Debug.LogWarning("this section wasn't added to the section controller " + name, gameObject);
            m_currentQueue = m_queue;
            m_currentRoute = m_route;
            return;
        }
        // Only a resolved staff actor changes the outcome; only a trap contributes its own queue
        // and route.
        if (ActorsManager.TryGet(entity.attachedId, out var actor))
        {

            if (actor is AirfieldStaff staff)
            {
                attachingUnit = staff;
                if (attachingUnit is AirfieldTrap h)
                {
                    m_currentQueue = h.queue;
                    m_currentRoute = h.route;
                }
                else
                {
                    m_currentQueue = m_queue;
                    m_currentRoute = m_route;
                }
                return;
            }
        }
        m_currentQueue = m_queue;
        m_currentRoute = m_route;
    }


    protected override void Start()
    {
        m_airliner = GetComponentInParent<Airliner>();
        base.Start();
        route?.Scan();
        // Reading queue here can trigger SetupQueues when the current queue is still null.
        queue?.ResetPositions();
    }

    #region Path creation
    /// <summary>
    /// Walks from the ground point up to the door.
    /// </summary>
    public List<NodeInfo> GetInPathToDoor()
    {
        var path = new List<NodeInfo>();
        var p1 = onGroundPosition;
        p1.y = 0;
        NodeInfo point1 = NodeInfo.Create(p1);
        path.Add(point1);
        NodeInfo point0 = NodeInfo.Create(atDoorPosition);
        path.Add(point0);
        return path;
    }
    /// <summary>
    /// Continues from behind the door to the cabin spawn point.
    /// </summary>
    public List<NodeInfo> GetInPathFromDoor()
    {
        var path = new List<NodeInfo>();
        NodeInfo point1 = NodeInfo.Create(behindDoorPosition);
        path.Add(point1);
        NodeInfo point0 = NodeInfo.Create(paxSpawnPosition);
        path.Add(point0);
        return path;
    }

    public List<NodeInfo> GetInPathForStair()
    {
        var path = new List<NodeInfo>();
        
        var stairPath = stairPathway.path;
        // The stair path is walked in reverse here and forward in GetOutPathForStair, so its
        // stored order runs from the door end toward the ground end.
        for (int i = stairPath.Count-1; i >= 0; --i)
        {
            var point = stairPath[i];
            path.Add(NodeInfo.Create(point.position));
        }

        // The cabin leg is appended after the stairs, so the passenger finishes at
        // paxSpawnPosition.
        path.AddRange(GetInPathFromDoor());
        
        return path;
    }

    public List<NodeInfo> GetOutPathForStair()
    {
        var path = new List<NodeInfo>();
        NodeInfo point2 = NodeInfo.Create(behindDoorPosition);
        path.Add(point2);
        NodeInfo point0 = NodeInfo.Create(atDoorPosition);
        path.Add(point0);
        
        var stairPath = stairPathway.path;
        for (int i = 0; i < stairPath.Count; ++i)
        {
            var point = stairPath[i];
            path.Add(NodeInfo.Create(point.position));
        }

        return path;
    }

    /// <summary>
    /// The exit path without stairs: behind the door, then the door, then the ground point at y 0.
    /// </summary>
    public List<NodeInfo> GetOutPath()
    {
        var path = new List<NodeInfo>();
        NodeInfo point2 = NodeInfo.Create(behindDoorPosition);
        path.Add(point2);
        NodeInfo point0 = NodeInfo.Create(atDoorPosition);
        path.Add(point0);

        var p1 = onGroundPosition;
        p1.y = 0;
        NodeInfo point1 = NodeInfo.Create(p1);
        path.Add(point1);
        return path;
    }

    public bool HasStair()
    {
        // Uses Unity's implicit bool conversion, which is false when the component is missing or
        // destroyed.
        return m_stairPathway;
    }

    #endregion


    #region Queues
    #region Entity management functions
    protected override void OnUnitAttached(AirfieldStaff attachableUnit)
    {
        // A null unit means detach. It only acts if something is attached: it restores the door's
        // own queue and route, zeroes the timer and resets serviceInterval to loadingInterval.
        if (attachableUnit == null)
        {
            if (entity.attached)
            {
                entity.currentTime = 0;
                entity.attached = false;
                entity.attachedId = GlobalEntity.InvalidId;
                m_currentQueue = m_queue;
                m_currentRoute = m_route;
                entity.serviceInterval = entity.loadingInterval;
            }

        }
        else
        {

            // A trap always takes over the queue and route and restarts the timer, even when
            // another unit is already attached. Other staff only record their id when nothing is
            // attached and leave the queue and timer alone.
            if (attachableUnit is AirfieldTrap trap)
            {
                entity.currentTime = 0;
                entity.attached = true;
                entity.attachedId = attachableUnit.entityId;
                m_currentQueue = trap.queue;
                m_currentRoute = trap.route;

            }
            else
            {
                if (!entity.attached)
                {
                    entity.attached = true;
                    entity.attachedId = attachableUnit.entityId;
                }
            }
        }
    }
    #endregion
    public override void GroundSetup()
    {
        base.GroundSetup();
        ObserversManager<IGameUpdate>.Add(this);
        route?.Scan();
        queue?.ResetPositions();
        // Every ground session starts from loadingInterval instead of the default of 10 or a value
        // from a previous session.
        entity.serviceInterval = entity.loadingInterval;

    }

    public override void GroundStop()
    {
        ObserversManager<IGameUpdate>.Remove(this);
    }

    public void GameUpdate()
    {
        var localEntity = entity;
        // Worked example with serviceInterval 10: at currentTime 0, tick = 1 + floor(0 / 10) = 1,
        // and releasing one passenger sets the timer to 10. If a frame overshoots to -25, tick = 1
        // + floor(2.5) = 3. If nothing is released, the timer stays at or below 0 and the release
        // is retried on the next frame.
        if (localEntity.currentTime <= 0)
        {
            if (m_currentQueue != null && m_currentQueue.canRelease)
            {
                int tick = 1 + Mathf.FloorToInt(-localEntity.currentTime / localEntity.serviceInterval);
                int released = m_currentQueue.ReleaseNext(tick);
                Debug.Log($"queue release {tick} : {released}");
                Debug.Log($"queue {localEntity.currentTime}");
                localEntity.currentTime += released * localEntity.serviceInterval;

            }
            else
            {
                // With no queue, or one that can't release, the timer is clamped to 0 so no
                // negative backlog builds up.
                localEntity.currentTime = 0;
            }
            return;
        }

        localEntity.currentTime -= Time.deltaTime;
    }
    #endregion
}
