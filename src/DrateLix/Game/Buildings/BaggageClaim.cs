/*
 * Runs a baggage claim belt: it takes a flight's passenger luggage onto a belt animator, sends
 * each waiting passenger listener to a numbered pickup slot, and frees slots as bags are
 * collected. A session start calls ProcessFlight, which records the flight's luggage in the saved
 * entity. Each bag either goes onto the belt or is parked as awaited until Update sees it
 * delivered. The animator then calls back LuggageHasReachedTheBelt, LuggageIsAboutToBeRemoved and
 * LuggageWillBeRemoved as bags move. Slot occupancy lives in the entity's pickupSlotsListeners,
 * indexed the same as m_pickupSlots, and listeners that find no slot queue up and wait in crowd
 * positions.
 */
using System;
using System.Collections.Generic;
using Pathfinding;
using DrateLix.Core;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;
using Random = DrateLix.Core.Random;

namespace DrateLix.Game.Buildings
{
    /// <summary>
    /// InitAnimator looks this component up with GetComponent, and the attribute makes Unity add it
    /// to the object so that lookup finds it.
    /// </summary>
    [RequireComponent(typeof(BaggageClaimAnimator))]
    public sealed class BaggageClaim : CheckPoint, BaggageClaimAnimator.IDelegate, IBaggageClaim, ISessionWorker, IStoppableObject
    {
        /// <summary>
        /// Serializable state of the claim, kept apart from runtime-only data such as the listener
        /// map and the slot geometry built in Init.
        /// </summary>
        [Serializable]
        public class BaggageClaimEntity : CheckPointEntity
        {
            /// <summary>
            /// Set when a flight starts and cleared once processingFlights is empty; LateInit reads
            /// it to restart the belt.
            /// </summary>
            public bool requestInProgress;
            /// <summary>
            /// Working, Stopping or Stopped; Stopping turns into Stopped when the last tracked
            /// flight is removed.
            /// </summary>
            public AirfieldBuilding.State workingState;

            /// <summary>
            /// Ids of bags put on the belt; FindOrAddLuggagge returns early for ids already here,
            /// so it never puts the same bag on the belt twice.
            /// </summary>
            public List<ulong> activeLuggageIdList = new List<ulong>();
            /// <summary>
            /// One entry per pickup slot, at the same index as m_pickupSlots, holding the luggage
            /// id whose listener owns the slot or EmptySlot.
            /// </summary>
            public List<ulong> pickupSlotsListeners = new List<ulong>();
            /// <summary>
            /// Bags that reached the belt before any listener registered for them; AddListener
            /// checks this list to place a late listener.
            /// </summary>
            public List<ulong> luggageWithoutListeners = new List<ulong>();
            /// <summary>
            /// First-in first-out luggage ids whose listener found no empty slot; ids whose
            /// listener is gone are skipped when a slot frees up.
            /// </summary>
            public Queue<ulong> listenersWaitingForSlot = new Queue<ulong>();
            /// <summary>
            /// Bags of a combined luggage service that are not delivered yet; Update moves them on
            /// once they are.
            /// </summary>
            public List<ulong> awaitedLuggage = new List<ulong>();
            /// <summary>
            /// Delivered bags with a stamped processing time, consumed from the front by Update.
            /// </summary>
            public List<ProcessingUnit> processingLuggage = new List<ProcessingUnit>();
            /// <summary>
            /// Flight id to the luggage ids ProcessFlight newly took for that flight; bags already
            /// active when the flight started are not listed.
            /// </summary>
            public Dictionary<ulong, List<ulong>> processingFlights = new Dictionary<ulong, List<ulong>>();

            public BaggageClaimEntity(string prefabName) : base(prefabName)
            {
            }
        }

        /// <summary>
        /// Pairs a delivered bag with the game time Update stamped for it, ten minutes after
        /// delivery was seen.
        /// </summary>
        [Serializable]
        public class ProcessingUnit
        {
            public ulong luggageId;
            public DateTime processedTime;

            public ProcessingUnit(ulong luggageId, DateTime processedTime)
            {
                this.luggageId = luggageId;
                this.processedTime = processedTime;
            }
        }

        public BaggageClaimEntity entity => GetEntity<BaggageClaimEntity>();

        /// <summary>
        /// Geometry of one pickup slot taken from a route internal point; distance is the sort key
        /// that makes index 0 the nearest slot.
        /// </summary>
        private struct PickupSlot
        {
            public Vector3 baggageIn;
            public Vector3 baggageOut;
            public Vector3 holderPosition;
            public float distance;
        }

        /// <summary>
        /// Replaced in InitAnimator by this object's own component.
        /// </summary>
        [SerializeField] private BaggageClaimAnimator m_beltAnimator = null;

        [SerializeField] private RouteSimpleSurround m_route = null;
        /// <summary>
        /// Requested slot count; Init builds at most as many slots as the route has internal
        /// points.
        /// </summary>
        [SerializeField] private int m_pickupSlotsNumber;
        List<PickupSlot> m_pickupSlots = new List<PickupSlot>();
        /// <summary>
        /// Route nodes taken by pickup slots; InitCrowd leaves nodes in this set out of the crowd
        /// positions.
        /// </summary>
        private HashSet<PathNode> m_pathNodesReservedForPickupSlots = new HashSet<PathNode>();
        /// <summary>
        /// Marks a free slot in pickupSlotsListeners, so a luggage id equal to ulong.MaxValue would
        /// read as a free slot.
        /// </summary>
        const ulong EmptySlot = ulong.MaxValue;

        /// <summary>
        /// Luggage id to the passenger listener collecting it; the indexer reads below throw
        /// KeyNotFoundException for an id with no listener.
        /// </summary>
        Dictionary<ulong, IBaggageClaimListener> m_luggageListeners = new Dictionary<ulong, IBaggageClaimListener>();
        /// <summary>
        /// Set by OnPause so that ProcessFlight and LateInit don't start the belt while paused.
        /// </summary>
        bool m_isPaused = false;
        private TransferableObjectsManager m_transferProvider;
        private ICrowd m_crowd;
        private CheckPointsManager m_checkPointsManager;

        /// <summary>
        /// Dictionary.Add throws if a flightId that is still tracked is processed again. The list
        /// is registered before the loop, and FindOrAddLuggagge fills it in place.
        /// </summary>
        public void ProcessFlight(ulong flightId)
        {
            List<ulong> listOfProcessingLuggage = new List<ulong>();
            entity.processingFlights.Add(flightId, listOfProcessingLuggage);
            foreach (var luggage in m_transferProvider.GetTransferableObjects(flightId, TransferableObjectType.Luggage))
            {
                FindOrAddLuggagge(listOfProcessingLuggage, luggage.entity.id);
            }

            // Set even while paused, so the work is not lost; the belt starts later through
            // OnResume or LateInit.
            entity.requestInProgress = true;
            if (!m_isPaused)
                m_beltAnimator.StartBelt();
        }


        /// <summary>
        /// Ends a session: every bag of the flight leaves the claim's bookkeeping and the belt,
        /// then the flight is dropped. An unknown flightId only runs the empty-flights check.
        /// </summary>
        void AbandonFlight(ulong flightId)
        {
            if (entity.processingFlights.TryGetValue(flightId, out var flightLuggageList))
            {
                foreach (var luggageId in flightLuggageList)
                {
                    // Releases the bag's crowd spot and slot without touching the flight lists, so
                    // iterating flightLuggageList here stays valid.
                    RemoveLuggageObject(luggageId);
                }

                // The animator hands back the bag objects it held, and unparenting moves them to
                // the scene root, off the belt.
                var luggageGameObject = m_beltAnimator.RemoveLuggages(flightLuggageList);
                foreach (var luggageGameObj in luggageGameObject)
                {
                    luggageGameObj.transform.SetParent(null);
                }
            }

            entity.processingFlights.Remove(flightId);
            // With no flight left the request is over, and a pending stop completes with the
            // stopped event.
            if (entity.processingFlights.Count == 0)
            {
                entity.requestInProgress = false;
                if (entity.workingState == AirfieldBuilding.State.Stopping)
                {
                    entity.workingState = AirfieldBuilding.State.Stopped;
                    hasBeenStoppedEvent?.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Removes the id from every flight's list, remembers the last flight that held it, and
        /// drops that flight once its list is empty.
        /// </summary>
        void RemoveLuggageFromFlight(ulong luggageId)
        {
            ulong flightToRemove = 0;
            foreach (var flightLuggage in entity.processingFlights)
            {
                if (flightLuggage.Value.Remove(luggageId))
                    flightToRemove = flightLuggage.Key;
            }

            if (entity.processingFlights.TryGetValue(flightToRemove, out var flightLuggageL))
            {
                if (flightLuggageL.Count == 0)
                    entity.processingFlights.Remove(flightToRemove);
            }

            // Same completion step as in AbandonFlight: with two flights tracked, the claim only
            // reaches Stopped after the second flight's list has emptied.
            if (entity.processingFlights.Count == 0)
            {
                entity.requestInProgress = false;
                if (entity.workingState == AirfieldBuilding.State.Stopping)
                {
                    entity.workingState = AirfieldBuilding.State.Stopped;
                    hasBeenStoppedEvent?.Invoke(this);
                }
            }
        }

        public Vector3 GetLookPositionFrom(Vector3 viewerPosition)
        {
            return transform.position;
        }

        /// <summary>
        /// The index in pickupSlotsListeners is the slot index, so a listener with a slot looks at
        /// that slot's baggageIn point and one without looks at the building.
        /// </summary>
        public Vector3 GetLookPositionAtPickupPoint(ulong luggageId)
        {
            int pickupSlotIndex = entity.pickupSlotsListeners.FindIndex(x => x == luggageId);
            if (pickupSlotIndex >= 0)
                return m_pickupSlots[pickupSlotIndex].baggageIn;
            return transform.position;
        }

        /// <summary>
        /// Reserves a crowd spot for the bag's owner and returns whether that succeeded; result is
        /// filled from the crowd in both cases.
        /// </summary>
        public bool GetRandomWaitingPosition(ulong luggageId, out Vector3 result)
        {
            bool hasPosition = m_crowd.ReservePosition(luggageId);
            m_crowd.GetPersonPosition(luggageId, out result);
            return hasPosition;
        }

        /// <summary>
        /// Gives the animator the index of the slot this bag's listener owns, with the time the
        /// pickup takes.
        /// </summary>
        public void ListenerReachedTheSlot(ulong luggageId, float pickupDuration)
        {
            m_beltAnimator.AssignSlotForLuggage(entity.pickupSlotsListeners.FindIndex(x => x == luggageId), luggageId, pickupDuration);
        }

        /// <summary>
        /// The listener is stored or replaced first, because OccupyPickupSlot reads it back from
        /// the map.
        /// </summary>
        public void AddListener(ulong luggageId, IBaggageClaimListener listener)
        {
            m_luggageListeners[luggageId] = listener;

            // Only a bag already on the belt and not yet in a slot needs placing now; otherwise
            // LuggageHasReachedTheBelt places it when it arrives.
            if (entity.pickupSlotsListeners.Contains(luggageId) is false && entity.luggageWithoutListeners.Contains(luggageId))
            {
                var nearestSlot = FindNearestEmptyPickupSlot();
                if (nearestSlot >= 0)
                {
                    OccupyPickupSlot(nearestSlot, luggageId);

                    entity.luggageWithoutListeners.Remove(luggageId);
                }
                else
                {
                    entity.listenersWaitingForSlot.Enqueue(luggageId);
                }
            }
        }

        /// <summary>
        /// Ignores ids without a listener; otherwise the bag leaves its flight, then its crowd spot
        /// and slot are released.
        /// </summary>
        public void RemoveListener(ulong luggageId)
        {
            if (m_luggageListeners.ContainsKey(luggageId) is false)
                return;

            m_luggageListeners.Remove(luggageId);

            RemoveLuggageFromFlight(luggageId);
            RemoveLuggageObject(luggageId);
        }

        /// <summary>
        /// Takes the bag off the active list and frees its crowd spot; its slot passes to the next
        /// queued listener, or becomes EmptySlot when none is waiting.
        /// </summary>
        void RemoveLuggageObject(ulong luggageId)
        {
            entity.activeLuggageIdList.Remove(luggageId);
            m_crowd.FreePosition(luggageId);
            var pickupSlot = entity.pickupSlotsListeners.FindIndex(x => x == luggageId);
            if (pickupSlot >= 0)
            {
                // TrySetupNewPickupListener returns true when no queued listener took the slot.
                if (TrySetupNewPickupListener(pickupSlot))
                    FreePickupSlot(pickupSlot);
            }
        }


        protected override void Awake()
        {
            base.Awake();
            m_type = Type.BaggageClaim;
        }

        protected override void EarlyInit()
        {
            // Builds crowd positions from m_pathNodesReservedForPickupSlots as it stands at this
            // point; Init is where the set gets filled.
            InitCrowd(m_pathNodesReservedForPickupSlots);
            base.EarlyInit();
        }

        public override void OnPause()
        {
            base.OnPause();
            m_isPaused = true;
            // Stops the belt whatever work is pending; OnResume starts it again even when no
            // request is in progress.
            m_beltAnimator.StopBelt();
        }

        public override void OnResume()
        {
            base.OnResume();
            m_isPaused = false;
            m_beltAnimator.StartBelt();
        }

        /// <summary>
        /// Builds the pickup slots from the route's internal points, sorts them by distance, then
        /// binds the animator and registers one pickup point per slot index.
        /// </summary>
        protected override void Init()
        {
            m_checkPointsManager = DependencyResolver.Get<CheckPointsManager>();

            var internalPoints = m_route.internalConnections;
            bool enoughInternalPoints = true;
            Random random = DependencyResolver.Get<Random>();
            // Example: 3 requested with 5 internal points gives 3 random distinct points; 7
            // requested with 5 points gives count 5 and takes points 0 to 4 in order.
            int count = Math.Min(m_pickupSlotsNumber, internalPoints.Count);

            // Below one slot, count is zero or less and the loop builds nothing.
            if (m_pickupSlotsNumber < 1)
                Debug.LogWarning("too few pickup slots nobody could ever use this");
            else if (m_pickupSlotsNumber > count)
                enoughInternalPoints = false;

            for (int _ = 0; _ < count; _++)
            {
                PickupSlot pickupSlot = new PickupSlot();
                RouteSimpleSurround.InternalPoint? internalPoint = null;
                if (enoughInternalPoints)
                {
                    // Redraws until it lands on a node not already taken by an earlier slot.
                    do
                    {
                        int rndIndex = random.FromRange(0, internalPoints.Count - 1);
                        internalPoint = internalPoints[rndIndex];
                    } while (m_pathNodesReservedForPickupSlots.Contains(internalPoint.Value.pathNode));
                }
                else
                {
                    internalPoint = internalPoints[_];
                }

                pickupSlot.holderPosition = (Vector3) internalPoint.Value.pathNode.position;
                // baggageIn and baggageOut both take the point's lookAt position.
                pickupSlot.baggageIn = internalPoint.Value.lookAt;
                pickupSlot.baggageOut = internalPoint.Value.lookAt;
                pickupSlot.distance = internalPoint.Value.distance;
                m_pickupSlots.Add(pickupSlot);
                m_pathNodesReservedForPickupSlots.Add(internalPoint.Value.pathNode);
            }

            // Ascending distance, so FindNearestEmptyPickupSlot, which takes the lowest empty
            // index, returns the nearest free slot.
            m_pickupSlots.Sort((x, y) => x.distance.CompareTo(y.distance));

            m_transferProvider = DependencyResolver.Get<TransferableObjectsManager>();

            // Bound after the slots exist so each slot index can be registered as an animator
            // pickup point.
            InitAnimator();

            for (int i = 0; i < m_pickupSlots.Count; i++)
            {
                m_beltAnimator.AddPickupPoint(i, m_pickupSlots[i].holderPosition);
            }

            base.Init();
        }

        protected override void InitAfterLoading()
        {
            m_beltAnimator.LateLoad();
            base.InitAfterLoading();
            // A claim that was Stopped shows the disabled building icon again.
            if (entity.workingState == AirfieldBuilding.State.Stopped)
            {
                trackingIconGroup.Add(m_disabledBuildingIconPrefab);
            }
        }

        protected override void LateInit()
        {
            base.LateInit();
            // Restarts the belt for a request still in progress, unless paused.
            if (entity.requestInProgress && !m_isPaused)
                m_beltAnimator.StartBelt();
        }

        protected override void SetupAsNew()
        {
            base.SetupAsNew();
            // One EmptySlot per slot that Init builds, which is fewer than requested when the route
            // has fewer internal points.
            int slotCount = Math.Min(m_pickupSlotsNumber, m_route.internalConnections.Count);
            for (int i = 0; i < slotCount; i++)
            {
                entity.pickupSlotsListeners.Add(EmptySlot);
            }
        }

        /// <summary>
        /// Animator callback: a bag with a listener gets the nearest empty slot or is queued, and a
        /// bag without one is kept for AddListener.
        /// </summary>
        public void LuggageHasReachedTheBelt(ulong luggageId)
        {
            if (m_luggageListeners.ContainsKey(luggageId))
            {
                var nearestSlot = FindNearestEmptyPickupSlot();
                if (nearestSlot >= 0)
                    OccupyPickupSlot(nearestSlot, luggageId);
                else
                    entity.listenersWaitingForSlot.Enqueue(luggageId);
            }
            else
            {
                entity.luggageWithoutListeners.Add(luggageId);
            }
        }

        /// <summary>
        /// Tells the bag's listener to begin its pickup; a listener must be registered for
        /// luggageId.
        /// </summary>
        public void LuggageIsAboutToBeRemoved(ulong luggageId, GameObject luggage)
        {
            m_luggageListeners[luggageId].StartPickupBaggage();
        }

        /// <summary>
        /// Order: the bag leaves its flight, its listener finishes, the slot passes to a queued
        /// listener or is freed, and the belt stops once it carries nothing.
        /// </summary>
        public void LuggageWillBeRemoved(ulong luggageId, GameObject luggage)
        {
            RemoveLuggageFromFlight(luggageId);
            m_luggageListeners[luggageId].FinishPickupBaggage();
            var pickupSlot = entity.pickupSlotsListeners.FindIndex(x => x == luggageId);
            if (pickupSlot >= 0 && TrySetupNewPickupListener(pickupSlot))
                FreePickupSlot(pickupSlot);

            if (m_beltAnimator.HasLuggage() == false)
                m_beltAnimator.StopBelt();
        }

        /// <summary>
        /// Returns null and logs an error when the transfer manager has no object for the id.
        /// </summary>
        public GameObject GetLuggage(ulong luggageId)
        {
            var transferable = m_transferProvider.GetTransferableObject(luggageId);
            if (transferable == null)
            {
                Debug.LogError("could not get luggage from its id");

                return null;
            }

            return transferable.gameObject;
        }

        /// <summary>
        /// Dequeues until it finds an id that still has a listener and discards the others. The
        /// chosen listener leaves its waiting spot, which is freed. Returns true only when no
        /// listener took the slot.
        /// </summary>
        bool TrySetupNewPickupListener(int pickupSlot)
        {
            bool noListenerFound = true;
            while (entity.listenersWaitingForSlot.Count != 0)
            {
                var newListener = entity.listenersWaitingForSlot.Dequeue();
                if (m_luggageListeners.ContainsKey(newListener))
                {
                    OccupyPickupSlot(pickupSlot, newListener);
                    m_crowd.FreePosition(newListener);
                    noListenerFound = false;
                    break;
                }
            }

            return noListenerFound;
        }

        void InitAnimator()
        {
            m_beltAnimator = GetComponent<BaggageClaimAnimator>();
            m_beltAnimator.SetDelegate(this);
        }

        /// <summary>
        /// Crowd spots are the route nodes not in reservedNodes, laid out with the route's cell
        /// size.
        /// </summary>
        void InitCrowd(HashSet<PathNode> reservedNodes)
        {
            var crowd = GetComponent<BaggageClaimCrowd>();
            List<Vector3> list = new List<Vector3>();
            for (var i = 0; i < m_route.nodes.Count; i++)
            {
                var node = m_route.nodes[i];
                // skip now reserved nodes
                if (reservedNodes.Contains(node))
                    continue;
                list.Add((Vector3) node.position);
            }

            crowd.RecreateNodes(list, m_route.CellSize);
            m_crowd = crowd;
        }

        /// <summary>
        /// Sends the listener to the slot's holder position, then records its bag in the slot
        /// entry.
        /// </summary>
        void OccupyPickupSlot(int pickupSlot, ulong luggageId)
        {
            m_luggageListeners[luggageId].GoToPickupSlot(m_pickupSlots[pickupSlot].holderPosition);
            entity.pickupSlotsListeners[pickupSlot] = luggageId;
        }

        void FreePickupSlot(int pickupSlot)
        {
            entity.pickupSlotsListeners[pickupSlot] = EmptySlot;
        }

        /// <summary>
        /// Returns the lowest index holding EmptySlot, or -1 when all slots are taken; since slots
        /// are sorted by distance, this is the nearest free one.
        /// </summary>
        int FindNearestEmptyPickupSlot()
        {
            int nearestSlot = -1;
            for (int i = 0; i < entity.pickupSlotsListeners.Count; i++)
            {
                if (entity.pickupSlotsListeners[i] == EmptySlot)
                {
                    nearestSlot = i;
                    break;
                }
            }

            return nearestSlot;
        }

        /// <summary>
        /// Returns true with no change for a bag already active, and false when the id has no
        /// object. A passenger bag joins the flight list: it is awaited if the combined luggage
        /// service is on and the bag is undelivered, and otherwise it goes straight onto the belt.
        /// </summary>
        bool FindOrAddLuggagge(List<ulong> list, ulong luggageId)
        {
            if (entity.activeLuggageIdList.FindIndex(x => x == luggageId) >= 0)
                return true;
            var luggage = m_transferProvider.GetTransferableObject(luggageId);
            if (luggage != null && luggage.IsPassengers)
            {
                list.Add(luggageId);
                if (Global.enabledCombinedServices.Contains(CombinedServiceType.Luggage) && luggage.entity.isDelivered is false)
                {
                    entity.awaitedLuggage.Add(luggageId);
                }
                else
                {
                    entity.activeLuggageIdList.Add(luggageId);
                    m_beltAnimator.AddLuggage(luggage.gameObject, luggageId);
                }
            }

            return luggage != null;
        }

        /// <summary>
        /// Only a passenger whose luggage entity exists and is not cabin luggage gets a
        /// take-luggage action; any other passenger gets null.
        /// </summary>
        public override DrateLix.Game.Actions.Action CreateServeAction(IMover mover, GlobalEntity actionEntity, Actions.ActionCheckPoint.BestOptionFinder bestOptionFinder)
        {
            var passenger = mover as Passenger;
            if (passenger.entity.luggageEntity != null && passenger.entity.luggageEntity.isCabin is false)
                return Actions.ActionTakeLuggage.Create(passenger,
                    new Actions.ActionTakeLuggage.ActionTakeLuggageEntity(passenger.entity, entity));
            return null;
        }

        void Update()
        {
            // Does nothing while game time is paused.
            if (TimeManager.isPaused) return;
            // The index advances only when nothing is removed, so RemoveAt doesn't skip the next
            // bag. Missing bags are dropped, and delivered ones are stamped with now plus ten
            // minutes.
            for (int i = 0; i < entity.awaitedLuggage.Count;)
            {
                var luggageId = entity.awaitedLuggage[i];
                var luggage = m_transferProvider.GetTransferableObject(luggageId);
                if (luggage == null)
                {
                    entity.awaitedLuggage.RemoveAt(i);
                    continue;
                }

                if (luggage.entity.isDelivered)
                {
                    entity.awaitedLuggage.RemoveAt(i);
                    entity.processingLuggage.Add(new ProcessingUnit(luggageId, TimeManager.Now.AddMinutes(10)));
                }
                else
                    i++;
            }

            // Works from the front of the list, discarding any bag whose object no longer exists.
            while (entity.processingLuggage.Count > 0)
            {
                var unit = entity.processingLuggage[0];
                var luggage = m_transferProvider.GetTransferableObject(unit.luggageId);
                if (luggage == null)
                {
                    entity.processingLuggage.RemoveAt(0);
                    continue;
                }

                if (unit.processedTime <= TimeManager.Now)
                    break;
                entity.activeLuggageIdList.Add(unit.luggageId);
                m_beltAnimator.AddLuggage(luggage.gameObject, unit.luggageId);
                entity.processingLuggage.RemoveAt(0);
            }
        }

        #region SESSIONS

        public void StartSession(SessionData data)
        {
            // The session's processId is used as the flight id.
            ProcessFlight(data.processId);
        }

        public void StopSession(ulong processId)
        {
            AbandonFlight(processId);
        }

        public HasBeenStarted hasBeenStartedEvent { get; set; }
        public HasBeenStopped hasBeenStoppedEvent { get; set; }

        public string stoppingStatusDescription => string.Empty;

        public bool Removable()
        {
            return true;
        }

        public bool IsStopped()
        {
            return entity.workingState == AirfieldBuilding.State.Stopped;
        }

        public bool IsStopping()
        {
            return entity.workingState == AirfieldBuilding.State.Stopping;
        }

        public void StopWorking()
        {
            // Stops at once when no flight is tracked and the manager reports no load for this
            // claim; otherwise it enters Stopping, which AbandonFlight or RemoveLuggageFromFlight
            // later completes.
            if (entity.processingFlights.Count == 0 && !m_checkPointsManager.HasAnyLoad(entity.id))
            {
                entity.workingState = AirfieldBuilding.State.Stopped;
                hasBeenStoppedEvent?.Invoke(this);
            }
            else
            {
                entity.workingState = AirfieldBuilding.State.Stopping;
            }

            // The disabled icon is shown for both Stopped and Stopping.
            trackingIconGroup.Add(m_disabledBuildingIconPrefab);
        }

        public void StartWorking()
        {
            entity.workingState = AirfieldBuilding.State.Working;
            hasBeenStartedEvent?.Invoke(this);
            trackingIconGroup.Remove(m_disabledBuildingIconPrefab);
        }

        public void NotFreshAnymore(out bool canRemove)
        {
            // Starts the claim working and always allows removal.
            StartWorking();
            canRemove = true;
        }

        private const string m_disabledBuildingIconPrefab = "Prefabs/UI/TrackingIcons/DisabledBuilding";

        #endregion
    }
}
