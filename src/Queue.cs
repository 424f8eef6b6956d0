/*
 * Runs a line of people identified by ulong ids over a list of slot positions, which are generated
 * by a slot creator component or, per index, by an overrider. A person first reserves the current
 * entry slot (headingToQueue); on arriving there they join the line at index lastPaxSlot, and
 * leaving shifts everyone behind them up. For an unbounded line the entry slot moves back or
 * forward by entryPointDiff as the line grows and shrinks. Listener delegates are told every new
 * position, and the head is let go through a firstCanPass/firstReady flag handshake. InitBroadCast
 * creates the listener map and must run before listener calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;

public class Queue : MonoBehaviour, IQueue, ISavable
{
    /// <summary>
    /// Stores the facing as Euler angles so it survives serialization. The quaternion and m_setup
    /// are not serialized, so after loading the getter rebuilds the quaternion on first read.
    /// </summary>
    [Serializable]
    public struct QueueSlot
    {
        public SerializableVector3 position;

        [field: NonSerialized]
        private bool              m_setup;
        [field: NonSerialized]
        private Quaternion        m_direction;
        private SerializableVector3 m_savedDirection;

        public SerializableVector3 paxPosition;

        public Quaternion direction
        {
            get
            {
                // A default-constructed slot also has m_setup false, so it reads as the rotation
                // of zero Euler angles.
                if (!m_setup)
                {
                    m_direction = Quaternion.Euler(m_savedDirection.x,m_savedDirection.y,m_savedDirection.z);
                    m_setup = true;
                }
                return m_direction;
            }
            set
            {
                m_direction = value;
                m_savedDirection = value.eulerAngles;
            }
        }

        public QueueSlot(Vector3 position,Quaternion direction,Vector3 offset)
        {
            this.position = position;
            paxPosition = position + offset;
            m_direction = direction;
            m_savedDirection = direction.eulerAngles;
            m_setup       = true;
        }
    }

    /// <summary>
    /// The saved state of one queue. queue holds ids by line index and is padded with zeros, so
    /// lastPaxSlot, not queue.Count, is the line length. headingToQueue maps each approaching id to
    /// the slot index it was sent to.
    /// </summary>
    [Serializable]
    public class QueueEntity : GlobalEntity
    {
        public int lastPaxSlot;
        public int currentEntrySlot;
        public float distance;

        public List<ulong> queue = new List<ulong>();
        public Dictionary<ulong, int> headingToQueue = new Dictionary<ulong, int>();

        public List<QueueSlot> slots = new List<QueueSlot>();
        public StateFlags flags;
    }

    /// <summary>
    /// Bit flags. The first two form the hand-off with the head person; notifyListeners defers a
    /// broadcast to Update.
    /// </summary>
    public enum StateFlags
    {
        firstCanPass = 1 << 0,
        firstReady = 1 << 1,
        notifyListeners = 1 << 2
    }
    
    /// <summary>
    /// In an unbounded line, how far the entry slot jumps each time it moves.
    /// </summary>
    [SerializeField] private int entryPointDiff = 6;
    /// <summary>
    /// In an unbounded line, the smallest gap between the entry slot and the line's end before the
    /// entry jumps back.
    /// </summary>
    [SerializeField] private int minDistanceFromEntryPoint = 2;

    private int m_fixedLength = -1; // if -1 line is unlimited
    
    private QueueManager m_queueManager;

    private bool m_isClearing;
    
    [NonSerialized] public QueueEntity m_entity;

    public QueueEntity entity
    {
        get => m_entity;
        set => m_entity = value;
    }

    public ICheckPointQueueOverrider overrider;

    public int Count
    {
        get
        {
            if (entity == null)
            {
                return 0;
            }
            return entity.lastPaxSlot;
        }
    }

    [SerializeField,ConfirmsInterface(typeof(IQueueSlotCreator))] 
    private MonoBehaviour m_slotsCreator;

    private IQueueSlotCreator m_creator;
    
    public event Action<int> lengthChanged;

    private void Awake()
    {
        // This is null if the assigned component does not implement IQueueSlotCreator.
        m_creator = m_slotsCreator as IQueueSlotCreator;
    }

    private Dictionary<ulong,IQueueDelegate> m_listeners;
    
    private void InitBroadCast()
    {
        m_listeners = new Dictionary<ulong, IQueueDelegate>();
        m_queueManager = DependencyResolver.Get<QueueManager>(true);
        // A value of -1 or less marks the line as unbounded; a positive value fixes it.
        m_fixedLength = m_creator.maxLength;
  
        m_queueManager.AddQueue(this);
    }

    private void PrepareToDestroyBroadCast()
    {
        m_queueManager.RemoveQueue(this);
    }

    public string savableName => "CheckPointQueue";
    
    public void Create()
    {
        entity = new QueueEntity();
        // By default the entry starts at slot 5. The id list is pre-padded with 12 zero entries.
        entity.currentEntrySlot = entryPointDiff - 1;
        entity.queue = new List<ulong>(new ulong[12]);
    }

    internal bool IsFull()
    {
        Debug.LogWarning($"f = {m_fixedLength} last pax { entity.lastPaxSlot} heading {entity.headingToQueue.Count}");
        // People still approaching count toward fullness. Example: fixed length 5, 2 in line and 1
        // heading gives 5 > 4, so not full; with 2 heading it is full. An unbounded line is never
        // full.
        return m_fixedLength > 0 && !(m_fixedLength > entity.lastPaxSlot + 1 + entity.headingToQueue.Count);
    }

    public GlobalEntity Save()
    {
        return entity;
    }

    public void Load(GlobalEntity globalEntity)
    {
        QueueEntity queue = globalEntity as QueueEntity;
        entity = queue;
        if (entity == null)
        {
            Create();
            return;
        }

        // A slot with a zero paxPosition marks the saved slot list as unusable. The whole list is
        // then dropped, and currentSlotPosition regenerates it later through ResetPositions.
        bool hasCorruption = false;
        for (int i = 0; i < entity.slots.Count; i++)
        {
           if((Vector3)entity.slots[i].paxPosition == Vector3.zero)
           {
               hasCorruption = true;
           }
        }

        if (!hasCorruption)
        {
            return;
        }

        entity.slots.Clear();
    }

    public void Loaded(GlobalEntity savedEntity)
    {
       
    }

    public ISavableBehaviorPolicy behaviorPolicy => ISavableBehaviorPolicy.Default;
    
    public Vector3 currentSlotPosition
    {
        get
        {
            // Slots are built lazily the first time an entry position is asked for.
            if (entity.slots.Count == 0)
            {
                ResetPositions();
            }

            return (Vector3) entity.slots[entity.currentEntrySlot].paxPosition;
        }
    }

    private QueueSlot currentSlot => entity.slots[entity.currentEntrySlot];
    /// <summary>
    /// The slot of the last person standing in line.
    /// </summary>
    private QueueSlot queueEnd => entity.slots[entity.lastPaxSlot - 1];

    private void OccupyNextEmptySlot(ulong id)
    {
        // Example: entry 5 with minDistance 2. Once lastPaxSlot reaches 4, the check 5-2 < 4
        // holds, so the entry moves to 11 and slots are added if the list is too short.
        if (m_fixedLength == -1 && entity.currentEntrySlot - minDistanceFromEntryPoint < entity.lastPaxSlot)
        {
            entity.currentEntrySlot += entryPointDiff;
            AddSlotsIfNeeded();
        }

        // The id list grows in blocks of 20 zeros.
        if (entity.queue.Count <= entity.lastPaxSlot)
        {
            entity.queue.AddRange(new List<ulong>(new ulong[20]));
        }

        entity.queue[entity.lastPaxSlot] = id;
        entity.lastPaxSlot += 1;

        if (m_fixedLength > 0 && m_fixedLength <= entity.lastPaxSlot)
        {
            Debug.LogError(" CCC ");
        }

        lengthChanged?.Invoke(entity.lastPaxSlot);
    }

    private void NotifyListenersAboutNewSlot()
    {
        List<ulong> erroredEntries = new List<ulong>();
        
        // Every approaching person is pointed at the current entry slot, facing back along the
        // line. Ids without a listener are collected and removed after the loop.
        foreach (ulong k in entity.headingToQueue.Keys.ToList())
        {
            if (m_listeners.TryGetValue(k, out var listener))
            {
                listener.SetNewPosition(currentSlot.paxPosition,currentSlot.direction * Vector3.back);
            }
            else
            {
                Debug.LogWarning(" queue listeners got corrupted ");
                erroredEntries.Add(k);
            }
        }
        
        erroredEntries.ForEach((x)=> { entity.headingToQueue.Remove(x); });
    }

    public void AddListener(IQueueDelegate dlg, UInt64 id)
    {
        m_listeners[id] = dlg;
    }

    public void RemoveListener(UInt64 id)
    {
        if (m_listeners.ContainsKey(id))
        {
            m_listeners.Remove(id);
        }
    }

    public void PersonHasArrived(ulong id)
    {
        if (entity.headingToQueue.ContainsKey(id))
        {
            // The person joins only if the entry slot they were sent to is still current;
            // otherwise they are sent on to the new entry slot.
            if (entity.headingToQueue[id] == entity.currentEntrySlot)
            {
                int oldSlot = entity.currentEntrySlot;
                OccupyNextEmptySlot(id);
                entity.headingToQueue.Remove(id);
                m_listeners[id].SetNewPositionInLine(queueEnd);
                
                // Joining can push the entry slot back, and the others still approaching then need
                // the new target. Update sends it on the next frame.
                if (oldSlot != entity.currentEntrySlot)
                {
                    m_entity.flags.Set(StateFlags.notifyListeners);
                }
            }
            else
            {
                entity.headingToQueue[id] = entity.currentEntrySlot;
                m_listeners[id].SetNewPositionInLine(currentSlot);
            }                              
        }
        else if (entity.queue.Count != 0 && entity.queue[0] == id)
        {
            // This is the head of the line. It passes at once if a release was already requested;
            // otherwise it records that it is ready.
            if (entity.flags.HasFlag(StateFlags.firstCanPass))
            {
                ReleaseOne();
            }
            else
            {
                entity.flags.Set(StateFlags.firstReady);
            }
        }
        else
        {
            Debug.LogWarning($"queue is empty for checkpoint queue: {entity.id} mover:{id}");
        }
    }

    public bool ReservePosition(ulong id)
    {
        bool result = false;

        if (!entity.headingToQueue.ContainsKey(id))
        {
            // This makes sure the current entry index has a slot before it is recorded.
            AddSlotsIfNeeded();
            entity.headingToQueue.Add(id, entity.currentEntrySlot);
            result = true;
        }
        else
        {
            Debug.LogWarning("queue already contains id");
        }

        return result;
    }

    public bool GetPersonPosition(ulong id, out Vector3 position)
    {
        bool result = false;
        position = Vector3.zero;

        if (entity.headingToQueue.ContainsKey(id))
        {
            // An approaching person reports the slot they were sent to. A person in line reports
            // the slot at their index.
            var slot = entity.slots[entity.headingToQueue[id]];
            position = slot.paxPosition;
            result = true;
        }
        else if (entity.queue.Contains(id))
        {
            int index = entity.queue.FindIndex((personId) => { return personId == id; });

            var slot = entity.slots[index];
            position = slot.paxPosition;
            
            result = true;
        }

        return result;
    }

    public bool canRelease => Count > 0 && m_listeners.ContainsKey(entity.queue[0]);

    public void FreePosition(ulong id)
    {
        // Clear dismisses people whose handlers may call back into this method. The flag stops
        // those calls from reshuffling the line mid-clear.
        if (m_isClearing)
        {
            return;
        }

        if (entity.headingToQueue.ContainsKey(id))
        {
            entity.headingToQueue.Remove(id);
        }
        else
        {
            if (entity.queue.Contains(id))
            {
                int index = entity.queue.FindIndex((personId) => { return personId == id; });
                // RemoveAt shifts every later id down one index, so each of them is sent to the
                // slot for their new index.
                entity.queue.RemoveAt(index);
                entity.lastPaxSlot -= 1;
                lengthChanged?.Invoke(entity.lastPaxSlot);

                for (int i = index; i < entity.lastPaxSlot; i++)
                {
                    var listener = m_listeners[entity.queue[i]];
                    QueueSlot slot = entity.slots[i];
                    listener.SetNewPositionInLine(slot);
                }

                // Example: entry 11 and 4 in line give 11-4 = 7 > 6, so the entry returns to 5 and
                // approaching people are redirected.
                if (m_fixedLength == -1 && entity.currentEntrySlot - entity.lastPaxSlot > entryPointDiff)
                {
                    entity.currentEntrySlot -= entryPointDiff;
                    NotifyListenersAboutNewSlot();
                }
            }
        }

        // The listener is dropped in every case, whether the id was approaching, in line or
        // unknown.
        m_listeners.Remove(id);
    }

    public void RetainNext()
    {
        entity.flags.Unset(StateFlags.firstCanPass);
    }
    
    /// <summary>
    /// amount is ignored: at most one person is released.
    /// </summary>
    public int ReleaseNext(int amount = 1)
    {
        int count = 0;

        if (ReleaseOne())
        {
            count = 1;
        }
        
        return count;
    }
    
    public bool ReleaseOne()
    {
        // When nobody can go yet, firstCanPass is set so the next head arrival in PersonHasArrived
        // passes straight through.
        if (Count > 0 && m_listeners.ContainsKey(entity.queue[0]))
        {
            m_listeners[entity.queue[0]].QueueFinished();
            
            entity.flags.Unset(StateFlags.firstCanPass);
            entity.flags.Unset(StateFlags.firstReady);
            return true;
        }

        entity.flags.Set(StateFlags.firstCanPass);
        return false;
    }

    public void Clear()
    {
        m_isClearing = true;
        
        // People in line are dismissed first, then people still approaching; the id entries are
        // zeroed but the padded list keeps its size.
        for (int i = 0; i < entity.lastPaxSlot; i++)
        {
            ulong id = entity.queue[i];
            if (m_listeners.TryGetValue(id, out IQueueDelegate person))
            {
                m_listeners.Remove(id);
                person.DismissedFromQueue();
            }
            else
            {
                Debug.LogWarning("queue actor wasn't listening");
            }

            entity.queue[i] = 0;
        }

        // The keys are copied because entries are removed while looping.
        foreach (var key in entity.headingToQueue.Keys.ToList())
        {
            if (m_listeners.TryGetValue(key, out var person))
            {
                m_listeners.Remove(key);
                entity.headingToQueue.Remove(key);
                person.DismissedFromQueue();
            }
            else
            {
                Debug.LogWarning("queue actor wasn't listening");
                entity.headingToQueue.Remove(key);
            }
        }

        entity.headingToQueue.Clear();
        m_listeners.Clear();

        // Clear puts the entry at entryPointDiff, whereas Create uses entryPointDiff - 1.
        entity.currentEntrySlot = entryPointDiff;
        entity.lastPaxSlot = 0;
        lengthChanged?.Invoke(entity.lastPaxSlot);
        m_isClearing = false;
    }

    public void ResetPositionsAndMoveUsers()
    {
        ResetPositions();
        
        // Index 0 is skipped, so the head keeps its position. People still approaching go to the
        // entry slot's position, not its paxPosition.
        for (int i = 1; i < entity.lastPaxSlot; i++)
        {
            Debug.Log($"i = {i} listener id {entity.queue[i]}");
            var listener = m_listeners[entity.queue[i]];
            QueueSlot slot = entity.slots[i];
            listener.SetNewPositionInLine(slot);
        }

        foreach (var key in entity.headingToQueue.Keys)
        {
            m_listeners[key].SetNewPosition(entity.slots[entity.currentEntrySlot].position, Vector3.zero);
        }
    }

    /// <summary>
    /// Keeps the current slot count, with a minimum of entryPointDiff + 1, or m_fixedLength for a
    /// fixed-length line. A fixed-length line has its entry at the last allowed slot,
    /// m_fixedLength - 1.
    /// </summary>
    public void ResetPositions()
    {
        if (entity == null)
        {
            return;
        }

        int total = entity.slots.Count();
        // With entryPointDiff 6, a list of 0 to 5 slots becomes 7 slots with the entry at slot 6.
        if (total < entryPointDiff)
        {
            total = entryPointDiff + 1;
            entity.currentEntrySlot = entryPointDiff;
        }

        if (m_fixedLength > total)
        {
            total = m_fixedLength;
        }

        // All slots are rebuilt from scratch, so any positions cached earlier by listeners are out
        // of date until they are sent new ones.
        entity.slots.Clear();
        ReallocatePositionsCached(total);

        if (m_fixedLength != -1)
        {
            entity.currentEntrySlot = m_fixedLength - 1;
        }
    }

    public bool Contains(ulong id)
    {
        return m_listeners.ContainsKey(id);
    }

    private void ReallocatePositionsCached(int total)
    {
        // Resetting the creator first lets path-based creators rebuild their data before slot 0 is
        // asked for. Slot 0 receives a default slot as its previous slot.
        m_creator.QueueReset();
        
        QueueSlot previousSlot = new QueueSlot();
        for (int i = 0; i < total; i++)
        {
            QueueSlot result;
            // The overrider, when present, takes precedence for each index it claims; every slot
            // is built from the one before it.
            if (overrider != null && overrider.NeedOverrideQueue(i))
            {
                result = overrider.GetPosition(i, previousSlot);
            }
            else
            {
                result = m_creator.GetPosition(i, previousSlot);
            }
                
            previousSlot = result;
            entity.slots.Add(result);
        }
    }

    private void AddNewSlots(int count)
    {
        // This continues from the last slot, so it needs a non-empty list; callers reach it only
        // after slots exist.
        QueueSlot previousSlot = entity.slots.Last();
        
        int max = entity.slots.Count;
        for (int i = max; i < max + count; i++)
        {
            QueueSlot result;
            if (overrider != null && overrider.NeedOverrideQueue(i))
            {
                result = overrider.GetPosition(i, previousSlot);
            }
            else
            {
                result = m_creator.GetPosition(i, previousSlot);
            }
            
            entity.slots.Add(result);
            previousSlot = result;
        }
    }
    
    private void AddSlotsIfNeeded()
    {
        // Only unbounded lines grow, 30 slots at a time, once the entry index reaches past the
        // list.
        if (m_fixedLength == -1 && entity.slots.Count <= entity.currentEntrySlot)
        {
            AddNewSlots(30);
        }
    }

    private void Update()
    {
        // Broadcasting here defers it to the frame after PersonHasArrived moved the entry slot.
        if (entity != null && entity.flags.HasFlag(StateFlags.notifyListeners))
        {
            NotifyListenersAboutNewSlot();
            m_entity.flags.Unset(StateFlags.notifyListeners);
        }
    }

    private void OnDrawGizmos()
    {
        if (entity == null || entity.slots.Count == 0)
        {
            return;
        }
        
        Gizmos.color = Color.blue;
        
        for (int i = 1; i < entity.slots.Count; i++)
        {
            var previousSlot = entity.slots[i - 1];
            var slot         = entity.slots[i];

            Gizmos.DrawLine(previousSlot.position, slot.position);
        }

        Gizmos.color = Color.red;

        for (int i = 1; i < entity.slots.Count; i++)
        {
            var previousSlot = entity.slots[i - 1];
            var slot         = entity.slots[i];
            Gizmos.DrawLine(previousSlot.paxPosition, slot.paxPosition);

            Vector3 pos = slot.paxPosition;
            // Each cube is lifted by 0.1 per index so that slots sharing a position stay visible.
            pos.y += 0.1f * i;
            Gizmos.DrawCube(pos, Vector3.one * 0.1f);
        }
    }
}
