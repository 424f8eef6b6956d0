/*
 * Models an airport passenger as two halves: a Unity component (Passenger, derived from Human) and
 * its serializable PassengersEntity, which holds needs, satisfaction totals, luggage, ticket
 * status and the current IStrategy. Behaviour comes from strategies. RunStrategy stops the running
 * action, destroys the old strategy, then hands the entity to the new one before starting it.
 * After that, the ActionHasBeenDone and ActionHasBeenStopped callbacks from Human are forwarded to
 * the strategy, which picks and runs the next action. When a save is loaded, actions are rebuilt
 * through the strategy's LoadAction, which dispatches on entity type through LoadActionWithRoute,
 * LoadActionUniversal and LoadActionMover. Indoor or outdoor visibility follows Entrance triggers
 * and roof events, and listeners are told about ticket, need and destruction changes.
 */
using System.Collections.Generic;
using UnityEngine;
using Terminals = DrateLix.Builders.Terminals;
using System.Linq;
using System;
using Node = XNode.Node;
using Actions = DrateLix.Game.Actions;
using DrateLix;
using DrateLix.Time;
using DrateLix.Structures;
using DrateLix.Utilities;
using ExtensionMethods;
using Gateways = DrateLix.Game.Gateways;
using Staff = DrateLix.Game.Staff;
using Buildings = DrateLix.Game.Buildings;
using Pathfinding;

/// <summary>
/// Scene-side half of a passenger. Persistent data is reached through entity, while this component
/// handles animation parameters, luggage parenting, layers, renderers and trigger reactions. It
/// forwards every action callback to entity.strategy, so a passenger without a strategy cannot load
/// or react to actions.
/// </summary>
public class Passenger : Human, IClickableObject, ActionRest.IRester, IMover
{
    /// <summary>
    /// Observers added with AddListener. In this class, OnStatusChanged fires from the hasTicket
    /// setter, OnUpdateNeeds fires after each UpdateNeeds call, and OnDestroyed fires from
    /// NotifyListeners.
    /// </summary>
    public interface IListener
    {
        void OnNeedChanged (PassengerNeed needType, PassengerNeedSettings settings);
        void OnStatusChanged (bool hasTicket);
        void OnHappinessChanged (float newHappiness);
        void OnUpdateNeeds ();

        void OnDestroyed ();
    }

    /// <summary>
    /// Contract a passenger behaviour must meet. SetPassenger comes before Start on a fresh run
    /// (RunStrategy, SetupAsNew) and before Loaded after a save (SetupFromSave). LoadAction
    /// rebuilds saved action entities. The two action callbacks come through Passenger, and the
    /// strategy raises finished with the passenger and a success flag.
    /// </summary>
    public interface IStrategy
    {
        void Start();
        void Loaded();
        void OnDestroy();
        void SetPassenger(PassengersEntity passenger);
        Actions.Action LoadAction(Actions.Action.ActionEntity actionEntity);
        void ActionHasBeenStopped(Actions.Action action);
        void ActionHasBeenDone(Actions.Action action);
        event System.Action<Passenger, bool> finished;
    }

    /// <summary>
    /// Held on the component, not the entity, so listeners belong to this view instance and are not
    /// carried inside PassengersEntity.
    /// </summary>
    private List<IListener> m_listeners = new List<IListener>();

    /// <summary>
    /// Ordered record of strategy-graph nodes this passenger went through; GetNodeTint reads it to
    /// color nodes.
    /// </summary>
    public PaxFlowHistory flowHistory = new PaxFlowHistory();

    static int m_maxFails = 1;

    public ObjectPickingTool.SelectionPriority selectionPriority { get; } = ObjectPickingTool.SelectionPriority.TerminalStaff;

    protected FlightData m_flightData;

    [Serializable]
    public class PassengersEntity : HumanEntity
    {
        /// <summary>
        /// Bit flags, so Panic (1) and Hurry (2) can be combined in m_modifiers, giving 3 for both.
        /// </summary>
        public enum StateModificators
        {
            Panic = 1 << 0,
            Hurry = 1 << 1
        }

        /// <summary>
        /// Reads the view's transform, so it needs view to be set; the checkpoint searches use it
        /// as the starting point for distances.
        /// </summary>
        public Vector3 position
        {
            get
            {
                return view.transform.position;
            }
        }
        /// <summary>
        /// True while the passenger is inside the terminal. Each Entrance trigger and each
        /// SwitchInsideMode call on a Gate or Entrance flips it, and UpdateVisibility reads it to
        /// choose the layer and material.
        /// </summary>
        public bool inside;

        public TransferableObject.TransferableObjectEntity luggageEntity;
        /// <summary>
        /// Whether the luggage object is parented to one of the body containers. AttachLuggage sets
        /// it; DetachLuggage and PassedLuggage clear it; panic and rest hide or show luggage only
        /// while it is true.
        /// </summary>
        public bool holdLuggage;
        /// <summary>
        /// Base walking speed; Passenger.speed multiplies it by m_speedMutiplier, for example 0.2 *
        /// 0.5 = 0.1 while touching another passenger.
        /// </summary>
        public float speed = 0.2f;

        public string prefabName;

        public string paxType;

        public bool isHidden = false;

        [System.NonSerialized] public Settings.PassengerTypeSettings settings;

        /// <summary>
        /// Kept in SortNeeds order except right after FindHighestNeed shuffles it.
        /// </summary>
        public List<PassengerNeed> needs = new List<PassengerNeed>();
        /// <summary>
        /// Holds only the non-core needs created by InitWithSettings. These are the same
        /// PassengerNeed objects as in needs, so value changes show in both lists.
        /// </summary>
        public List<PassengerNeed> visibleNeeds = new List<PassengerNeed>();

        public Settings.PaxServiceClass serviceClass;

        [NonSerialized]
        [Obsolete]
        public Dictionary<PassengerNeed.Type, NeedStatistics> needStatistics = new Dictionary<PassengerNeed.Type, NeedStatistics>();


        public FlagWrapper<StateModificators> m_modifiers;

        /// <summary>
        /// Sum of the sensitivity of every need requested so far. Together with satisfied, it forms
        /// the ratio used by paxContent and AssessRating.
        /// </summary>
        public float requested;
        /// <summary>
        /// Sum of each satisfied demand weighted by quality (see NeedSatisfied). It grows only when
        /// the satisfied need matches lastRequestedNeedType.
        /// </summary>
        public float satisfied;

        public TimeSpan timeSpentRested;

        public float moneySpent;

        public TimeSpan queueDuration;

        [NonSerialized] public Passenger view;

        /// <summary>
        /// Set by NeedRequested. NeedSatisfied adds to satisfied only for this type, so only
        /// satisfying the most recent request earns credit.
        /// </summary>
        public PassengerNeed.Type lastRequestedNeedType;

        /// <summary>
        /// Game time of the last UpdateNeeds call; the minutes elapsed since then drive need
        /// growth.
        /// </summary>
        internal DateTime lastNeedUpdateTime;

        public bool hasTicket;

        /// <summary>
        /// Reset to 0 by PaxTransferStrategy whenever a non-wait action completes.
        /// </summary>
        public int m_failCounter;

        /// <summary>
        /// Saved with the entity so a loaded passenger resumes the same behaviour.
        /// Passenger.m_strategy reads this field, so assigning here replaces the behaviour at once.
        /// </summary>
        public IStrategy strategy;

        /// <summary>
        /// luggageEntity may be null for a passenger without luggage; SetupAsNew and SetupFromSave
        /// then create no luggage object.
        /// </summary>
        public PassengersEntity(TransferableObject.TransferableObjectEntity luggageEntity)
            : base()
        {
            this.luggageEntity = luggageEntity;
        }

        public void PrepareToSave()
        {

        }

        /// <summary>
        /// Sorts ascending. Needs whose wasRequested is false come before those marked true,
        /// because false compares below true, and ties go by value, lowest first. Example: {A
        /// requested, 3}, {B not, 9}, {C not, 2} becomes C, B, A.
        /// </summary>
        void SortNeeds()
        {
            needs.Sort((PassengerNeed need1, PassengerNeed need2) =>
            {
                int reqDiff = need1.wasRequested.CompareTo(need2.wasRequested);
                if (reqDiff == 0)
                {
                    return need1.value.CompareTo(need2.value);
                }
                return reqDiff;
            });
        }

        /// <summary>
        /// Stores the failure flag in wasRequested and re-sorts, so a need that could not be
        /// satisfied moves behind all unflagged needs. A null need is ignored.
        /// </summary>
        public void MarkNeed(PassengerNeed need, bool wasFailedToSatisfy)
        {
            if (need != null)
            {
                need.wasRequested = wasFailedToSatisfy;
                SortNeeds();
            }
        }

        /// <summary>
        /// Resets the first need of that type to minimum and re-sorts. If the passenger has no need
        /// of that type, nothing changes.
        /// </summary>
        public void SatisfyNeed(PassengerNeed.Type needType, float minimum)
        {
            PassengerNeed satisfiedNeed = needs.Find((PassengerNeed need) => need.type == needType);
            if (satisfiedNeed != null)
            {
              satisfiedNeed.value = minimum;
              SortNeeds();
            }
        }

        /// <summary>
        /// Adds the demand's sensitivity to requested, then records the type so a later
        /// NeedSatisfied for the same type counts toward satisfied.
        /// </summary>
        public void NeedRequested(PassengerNeed.Type needType)
        {
            float demand = settings.demands[needType].sensitivity;
            requested += demand;
            lastRequestedNeedType = needType;
        }

        /// <summary>
        /// Despite its name, this does not compare values. After a random shuffle, it returns the
        /// first need whose value has reached needThreshold and that is not a core need. The result
        /// is a random qualifying need, or null when none qualifies.
        /// </summary>
        public PassengerNeed FindHighestNeed(DrateLix.Core.Random random)
        {
            PassengerNeed max = null;
            random.Shuffle(needs);

            foreach (PassengerNeed need in needs)
            {
                if (need.value >= settings.needThreshold && !PassengerNeed.IsCoreNeed(need.type))
                {
                    max = need;
                    break;
                }
            }

            return max;
        }

        /// <summary>
        /// Advances every need by the game minutes since the last update. Example: last update
        /// 10:00 and now 10:30 gives delta 30. If the clock has not moved forward, no need changes
        /// and the timestamp is kept.
        /// </summary>
        public void UpdateNeeds ()
        {
            DateTime now = TimeManager.Now;
            if (now > lastNeedUpdateTime)
            {
                float delta = (float)(now - lastNeedUpdateTime).TotalMinutes;
                foreach (PassengerNeed need in needs)
                {
                    need.UpdateNeed(delta);
                }
                lastNeedUpdateTime = now;
            }
        }

        /// <summary>
        /// Quality is scaled by qualitySensitivity. Example: qualitySensitivity 0.5 and quality 0.6
        /// give 1 - 0.5 * 0.4 = 0.8, and a demand of 2 adds 1.6 to satisfied. The need value drops
        /// to lowestValue whether or not this type was the last one requested.
        /// </summary>
        public void NeedSatisfied(PassengerNeed.Type needType, float quality)
        {
            float demand = settings.demands[needType].sensitivity;
            float sensitivity = settings.demands[needType].qualitySensitivity;
            float adjustedSatisfaction = 1 - sensitivity * (1 - quality); 
            SatisfyNeed(needType, settings.demands[needType].lowestValue);

            // add discounted satisfaction to global satisfaction
            if (needType == lastRequestedNeedType)
            {
                satisfied += demand * adjustedSatisfaction;
            }
        }

        /// <summary>
        /// Resolves the checkpoints serving this need type and applies the switch rule of
        /// GetBestCheckPoint. The result is null when nothing qualifies.
        /// </summary>
        public CheckPoint.CheckPointEntity GetBestSatisfaction(PassengerNeed.Type needType, CheckPoint.CheckPointEntity current = null)
        {
            CheckPointsManager checkPointsManager = DrateLix.Utilities.DependencyResolver.Get<CheckPointsManager>();
            return GetBestCheckPoint(current, checkPointsManager.GetCheckPointsForType(needType));
        }

        /// <summary>
        /// Finds the nearest checkpoint by the manager's weight for this position and speed. It
        /// returns that checkpoint only when it beats the current one's weight by more than 60.
        /// Example: current 100 and best 30 differ by 70, so it switches; best 50 differs by 50, so
        /// it returns null and the caller keeps the current one.
        /// </summary>
        public CheckPoint.CheckPointEntity GetBestCheckPoint(CheckPoint.CheckPointEntity current, List<CheckPoint> checkPoints)
        {
            CheckPointsManager checkPointsManager = DrateLix.Utilities.DependencyResolver.Get<CheckPointsManager>();
            CheckPoint.CheckPointEntity best = null;
            float bestDistance;
            CheckPoint bestCheckPoint = checkPointsManager.ChooseNearestCheckPoint(checkPoints, position, speed, out bestDistance);
            // With no current checkpoint this stays float.MaxValue, so any found checkpoint passes
            // the 60 margin.
            float currentDistance = float.MaxValue;
            if (current != null)
            {
                CheckPoint currentCheckPoint = checkPointsManager.Get(current.id);
                currentDistance = checkPointsManager.GetCheckPointWeight(currentCheckPoint, position, speed);
            }
            if (bestCheckPoint != null && currentDistance - bestDistance > 60.0f)
            {
                best = bestCheckPoint.entity;
            }
            return best;
        }

        /// <summary>
        /// Binds the type settings, starts need growth from now, and creates one need per demand
        /// with a random starting value within that demand's range. Core needs are left out of
        /// visibleNeeds, and the list is sorted at the end.
        /// </summary>
        public void InitWithSettings(Settings.PassengerTypeSettings settings)
        {
            this.settings = settings;
            paxType = settings.typeName;
            var random = DrateLix.Utilities.DependencyResolver.Get<DrateLix.Core.Random>();
            lastNeedUpdateTime = TimeManager.Now;
            needStatistics.Clear();
            needs.Clear();
            foreach (var need in settings.demands)
            {
                PassengerNeed.Type needType = need.Key;
                PassengerNeedSettings parameters = need.Value;
                IntRange range = new IntRange(parameters.range);
                int value = random.FromRange(range);
                PassengerNeed newNeed = new PassengerNeed(needType, value, parameters.speed);
                needs.Add(newNeed);
                if (!PassengerNeed.IsCoreNeed(needType))
                {
                    visibleNeeds.Add(newNeed);
                }
            }
            SortNeeds();
        }
    }

    /// <summary>
    /// Stops the running action while entity.strategy still holds the old strategy, so the stop
    /// callback reaches the old strategy and not the new one. The old strategy then gets OnDestroy.
    /// The new strategy receives the entity before Start, since the Start methods here use the
    /// passenger. With no previous strategy, the running action is left alone.
    /// </summary>
    public static void RunStrategy(PassengersEntity entity, IStrategy strategy)
    {
        if (entity.strategy != null)
        {
            if (entity.view != null && entity.view.currentAction != null)
            {
                entity.view.StopCurrentAction();
            }
            entity.strategy.OnDestroy();
        }
        strategy.SetPassenger(entity);
        entity.strategy = strategy;
        strategy.Start();
    }

    /// <summary>
    /// Returns early if isHidden is already true, so repeated calls keep the flag and active state
    /// consistent. Deactivating the GameObject also stops its triggers and rendering.
    /// </summary>
    public void Hide()
    {
        if (entity.isHidden)
        {
            return;
        }
        entity.isHidden = true;
        gameObject.SetActive(false);
    }

    public void Show()
    {
        if (!entity.isHidden)
        {
            return;
        }
        entity.isHidden = false;
        gameObject.SetActive(true);
    }

    /// <summary>
    /// Same satisfied/requested ratio as AssessRating, but without the 0.5 default used there when
    /// requested is 0.
    /// </summary>
    public float paxContent
    {
        get
        {
            return entity.satisfied / entity.requested;
        }
    }

    /// <summary>
    /// The setter is private and notifies every listener with the new value after storing it in the
    /// entity.
    /// </summary>
    public bool hasTicket
    {
        get
        {
            return entity.hasTicket;
        }
        private set
        {
            entity.hasTicket = value;
            m_listeners.ForEach((Passenger.IListener listener) =>
            {
                listener.OnStatusChanged(value);
            });
        }
    }

    /// <summary>
    /// The setter links the entity back to this view, which entity.position and the strategies
    /// reaching entity.view depend on.
    /// </summary>
    public PassengersEntity entity
    {
        get
        {
            return this.GetEntity<PassengersEntity>();
        }
        set
        {
            value.view = this;
            m_entity = value;
        }
    }

    protected TransferableObject TransferableObject;

    [SerializeField] protected Transform m_armRightContainer;
    [SerializeField] protected Transform m_armLeftContainer;
    [SerializeField] protected Transform m_backContainer;
    [SerializeField] protected Transform m_beltContainer;
    [SerializeField] protected Transform m_crossBeltContainer;


    /// <summary>
    /// Copy of the entity id taken in Start, shown in the inspector.
    /// </summary>
    [SerializeField] protected ulong m_entityId;

    /// <summary>
    /// Collected once in Init; SetVisibility toggles only these, so renderers added later are not
    /// affected.
    /// </summary>
    Renderer[] m_renderers;

    public FlightData flightData
    {
        get
        {
            return m_flightData;
        }
        set
        {
            m_flightData = value;
        }
    }

    public Settings.PassengerTypeSettings settings
    {
        get
        {
            return this.GetEntity<PassengersEntity>().settings;
        }
    }

    public string paxType
    {
        get
        {
            return entity.paxType;
        }
    }

    public TransferableObject transferableObject
    {
        get
        {
            return this.TransferableObject;
        }
    }

    public Passenger.PassengersEntity debugEntity;

    public override Pathfinding.PathNode.Mask mask
    {
        get
        {
            return Pathfinding.PathNode.Mask.Passenger;
        }
    }
    /// <summary>
    /// Effective speed: entity speed times the contact multiplier set by the Passenger trigger.
    /// </summary>
    public override float speed
    {
        get
        {
            return entity.speed * m_speedMutiplier;
        }
    }

    /// <summary>
    /// Alias for entity.strategy rather than a separate field, so a strategy replaced by
    /// RunStrategy is used at once by the forwarding methods.
    /// </summary>
    private IStrategy m_strategy
    {
        get
        {
            return entity.strategy;
        }
    }

    public void AddListener(IListener newListener)
    {
        m_listeners.Add(newListener);
    }

    public void RemoveListener(IListener listener)
    {
        m_listeners.Remove(listener);
    }

    /// <summary>
    /// Records the id and lets the layers manager pick this passenger's layer once the base setup
    /// is done.
    /// </summary>
    protected override void Start()
    {
        base.Start();
        m_entityId = entity.id;
      
        var manager = DrateLix.Utilities.DependencyResolver.Get<ObjectLayersManager>(true);
        manager.DetermineLayerForPassenger(gameObject);
    }

    /// <summary>
    /// Fresh passenger path: base setup, then the luggage object is fetched or created from the
    /// luggage entity, then log types are registered, and finally any strategy the entity already
    /// carries is started.
    /// </summary>
    protected override void SetupAsNew()
    {
        base.SetupAsNew();
        if (entity.luggageEntity != null)
        {
            var luggageManager = DrateLix.Utilities.DependencyResolver.Get<TransferableObjectsManager>(true);
            TransferableObject = luggageManager.GetOrCreateLuggage(entity.luggageEntity);
        }
        LoadLogsTypes();
        // A strategy the passenger was created with (an emitter's) gets its passenger first, as RunStrategy does.
        m_strategy?.SetPassenger(entity);
        m_strategy?.Start();
    }

    public IStrategy currentStrategy
    {
        get
        {
            return this.entity.strategy;
        }
    }

    /// <summary>
    /// Maps action types to log item types. The Count check keeps repeated calls from adding the
    /// same keys again, which Dictionary.Add would reject with an exception.
    /// </summary>
    void LoadLogsTypes()
    {
        if (m_actionsType.Count == 0)
        {
            m_actionsType.Add(typeof(Actions.ActionQueue), (int)GameLogItem.Type.Queue);
            m_actionsType.Add(typeof(Actions.ActionMove), (int)GameLogItem.Type.Move);
            m_actionsType.Add(typeof(Actions.ActionSimpleVerification), (int)GameLogItem.Type.Verification);
            m_actionsType.Add(typeof(Actions.SecurityInternalAction), (int)GameLogItem.Type.SecurityInternal);
        }
    }

    /// <summary>
    /// Loaded passenger path. The strategy gets the passenger before base setup runs, so any action
    /// reloading done through LoadAction can reach the view. Loaded runs after the luggage object
    /// exists. m_strategy is used without a null check, so a saved passenger needs a strategy.
    /// </summary>
    protected override void SetupFromSave()
    {
        m_strategy.SetPassenger(entity);

        base.SetupFromSave();
        if (entity.luggageEntity != null)
        {
            var luggageManager = DrateLix.Utilities.DependencyResolver.Get<TransferableObjectsManager>(true);
            TransferableObject = luggageManager.GetOrCreateLuggage(entity.luggageEntity);
        }
        m_strategy.Loaded();

        LoadLogsTypes();

        // Outdoor passengers keep their default layer and material; only those inside need the
        // indoor layer, material and roof-dependent visibility.
        if (entity.inside)
        {
            UpdateVisibility();
        }
    }

    /// <summary>
    /// Iterates a copy so a listener that removes itself in OnDestroyed does not change the list
    /// being enumerated. ProximityWaitingExitStrategy calls this when its exit walk completes.
    /// </summary>
    public void NotifyListeners()
    {
        List<Passenger.IListener> listeners = new List<Passenger.IListener>(m_listeners);
        listeners.ForEach((Passenger.IListener listener) =>
        {
           listener.OnDestroyed();
        });
    }

    /// <summary>
    /// Subscribes to the static roof event; OnDestroy unsubscribes. The pair must stay balanced, or
    /// the static event keeps calling a destroyed passenger.
    /// </summary>
    protected override void Init()
    {
        base.Init();
        debugEntity = entity;
        Terminals.TerminalRoof.roofStatusChanged += RoofStateChanged;
        m_renderers = gameObject.GetComponentsInChildren<Renderer>();
    }

    /// <summary>
    /// For passengers not flagged inside, tests the current position against the first terminal's
    /// polygon only. Passengers already flagged inside are not rechecked, and with no terminals the
    /// flag stays false.
    /// </summary>
    protected override void InitAfterLoading()
    {
        base.InitAfterLoading();
        if (!entity.inside)
        {
            var terminals = DrateLix.Utilities.DependencyResolver.Get<Terminals.TerminalBuilder>(true).terminals;
            if (terminals != null && terminals.Count > 0)
            {
                bool positionIsInside = terminals[0].shape.ContainsPoint(transform.position.ToV2(), Geometry.PositionInPolygon.inPolygon);
                entity.inside = positionIsInside;
            }
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        Terminals.TerminalRoof.roofStatusChanged -= RoofStateChanged;
    }

    /// <summary>
    /// Held luggage is hidden and unparented, and the luggage reference is dropped before the
    /// strategy's OnDestroy runs. A missing strategy only logs a warning.
    /// </summary>
    protected override void PrepareToDestroy()
    {
        base.PrepareToDestroy();

        if (entity.holdLuggage)
        {
            DetachLuggage(true);
        }
        TransferableObject = null;

        if (m_strategy != null)
        {
            m_strategy.OnDestroy();
        }
        else
        {
            Debug.LogWarning(" no strategy on destroy ");
        }
    }

    /// <summary>
    /// Makes sure the entity carries the strategy when the base save runs; a missing strategy only
    /// logs a warning.
    /// </summary>
    public override void PrepareToSave()
    {
        if (m_strategy != null)
        {
            entity.strategy = m_strategy;
        }
        else
        {
            Debug.LogWarning(" no strategy on save");
        }
        base.PrepareToSave();
    }

    /// <summary>
    /// Rebuilds a saved action from its entity by runtime type, and the first matching branch wins.
    /// A type derived from one tested earlier would therefore be caught by the earlier branch.
    /// Queue entities and unknown types both log an error and yield null.
    /// </summary>
    public static Actions.Action LoadActionMover(IMover mover, Actions.Action.ActionEntity actionEntity)
    {
        if (actionEntity is ActionBlocker.ActionBlockerEntity)
        {
            return ActionBlocker.Create((ActionBlocker.ActionBlockerEntity)actionEntity);
        }
        else if (actionEntity is ActionGetIntoTheBus.ActionGetIntoTheBusEntity)
        {
            return new ActionGetIntoTheBus((ActionGetIntoTheBus.ActionGetIntoTheBusEntity)actionEntity);
        }
        else if (actionEntity is ActionGetFromBus.ActionGetFromBusEntity)
        {
            return new ActionGetFromBus((ActionGetFromBus.ActionGetFromBusEntity)actionEntity);
        }
        else if (actionEntity is Actions.ActionWait.ActionWaitEntity)
        {
          return Actions.ActionWait.Create((Actions.ActionWait.ActionWaitEntity)actionEntity);
        }
        else if (actionEntity is Actions.ActionCheckIn.ActionCheckInEntity)
        {
          return Actions.ActionCheckIn.Create(mover, (Actions.ActionCheckIn.ActionCheckInEntity)actionEntity);
        }
        else if (actionEntity is Actions.ActionSimpleVerification.ActionSimpleVerificationEntity)
        {
          return new Actions.ActionSimpleVerification(mover, (Actions.ActionSimpleVerification.ActionSimpleVerificationEntity)actionEntity);
        }
        else if(actionEntity is Actions.ActionMoveThroughGateways.ActionMoveThroughGatewaysEntity)
        {
            return Actions.ActionMoveThroughGateways.Create(mover, (Actions.ActionMoveThroughGateways.ActionMoveThroughGatewaysEntity)actionEntity);
        }
        else if (actionEntity is Actions.ActionMoveInsideAirplane.ActionMoveInsideAirplaneEntity)
        {
            return Actions.ActionMoveInsideAirplane.Create(mover, (Actions.ActionMoveInsideAirplane.ActionMoveInsideAirplaneEntity)actionEntity);
        }
        else if (actionEntity is Actions.ActionMove.ActionMoveEntity)
        {
          return Actions.ActionMove.Create(mover, (Actions.ActionMove.ActionMoveEntity)actionEntity);
        }
        else if(actionEntity is Actions.ActionCheckPoint.ActionCheckPointEntity)
        {
          return Actions.ActionCheckPoint.Create(mover, (Actions.ActionCheckPoint.ActionCheckPointEntity)actionEntity, null);
        }
        else if (actionEntity is Actions.ActionMoveAsync.ActionMoveAsyncEntity)
        {
            // The async move gets the human route as it exists at load time.
            RouteHumans route = DependencyResolver.Get<RoutesManager>().Get(Route.Type.Human) as RouteHumans;
            return Actions.ActionMoveAsync.Create(mover, route, ((Actions.ActionMoveAsync.ActionMoveAsyncEntity)actionEntity));
        }
        else if (actionEntity is ActionList<IMover>.ActionListEntity)
        {
            // Child entities of a saved list are loaded with this same function. Types handled
            // only by LoadActionUniversal or LoadActionWithRoute are therefore not recognized
            // inside a list.
            return new ActionList<IMover>(mover, (ActionList<IMover>.ActionListEntity)actionEntity, Passenger.LoadActionMover);
        }
        else if(actionEntity is Actions.ActionQueue.ActionQueueEntity)
        {
            return CreateNullAction(actionEntity);
        }
        return CreateNullAction(actionEntity);
    }
    /// <summary>
    /// Adds ActionRest, which needs a route, on top of the LoadActionUniversal types.
    /// </summary>
    public static Actions.Action LoadActionWithRoute(Passenger passenger, RouteHumans route, Actions.Action.ActionEntity actionEntity)
    {
        Actions.Action action;

        if (actionEntity is ActionRest.ActionRestEntity)
        {
            action = ActionRest.Create(passenger, route, (ActionRest.ActionRestEntity)actionEntity);
        }
        else
        {
            action = LoadActionUniversal(passenger, actionEntity);
        }

        return action;
    }

    /// <summary>
    /// Handles the passenger-only actions (luggage pickup, navmesh move) first, then falls back to
    /// the IMover loader.
    /// </summary>
    public static Actions.Action LoadActionUniversal(Passenger passenger, Actions.Action.ActionEntity actionEntity)
    {
        Actions.Action action;

        if (actionEntity is Actions.ActionTakeLuggage.ActionTakeLuggageEntity)
        {
            action = Actions.ActionTakeLuggage.Create(passenger, (Actions.ActionTakeLuggage.ActionTakeLuggageEntity)actionEntity);
        }
        else if (actionEntity is ActionMoveNavMesh.ActionMoveNavMeshEntity)
        { 
            action = ActionMoveNavMesh.Create(passenger, (ActionMoveNavMesh.ActionMoveNavMeshEntity)actionEntity);
        }
        else
        {
            action = LoadActionMover(passenger, actionEntity);
        }

        return action;
    }

    /// <summary>
    /// Logs the unhandled entity type and returns null, so callers receive null for anything not
    /// matched.
    /// </summary>
    public static Actions.Action CreateNullAction(Actions.Action.ActionEntity actionEntity)
    {
        Debug.LogError("unknown action " + actionEntity.GetType().FullName);
        return null;
    }
    /// <summary>
    /// Each strategy decides which loader applies; ArrivingPaxTransferStrategy throws here instead.
    /// </summary>
    protected override Actions.Action LoadAction(Actions.Action.ActionEntity actionEntity)
    {
        return m_strategy.LoadAction(actionEntity);
    }

    /// <summary>
    /// The base handles its own bookkeeping first; then the strategy chooses what to do next.
    /// </summary>
    public override void ActionHasBeenStopped(Actions.Action action)
    {
        base.ActionHasBeenStopped(action);
        m_strategy.ActionHasBeenStopped(action);
    }

    public override void ActionHasBeenDone(Actions.Action action)
    {
        base.ActionHasBeenDone(action);
        m_strategy.ActionHasBeenDone(action);
    }

    /// <summary>
    /// Value returned by PickupDuration; editable in the inspector.
    /// </summary>
    [SerializeField] float m_pickupPrepareTime = 1.0f;
    /// <summary>
    /// These names must match the parameters in the passenger's animator controller.
    /// </summary>
    const string SitAnimationParameterName = "Sit";
    const string PanicAnimationParameterName = "Hurry";
    const string LuggageAnimationParameterName = "LuggageType";

    /// <summary>
    /// Sets the Hurry animator flag. While it is on, held luggage is hidden, and it is shown again
    /// when the flag turns off; luggage that is not held is left alone.
    /// </summary>
    void SetPanicMode(bool enabled)
    {
        if (TransferableObject != null && entity.holdLuggage)
        {
            TransferableObject.Show(!enabled);
        }

        m_animator.SetBool(PanicAnimationParameterName, enabled);
    }

    /// <summary>
    /// Listeners are notified even when the entity's clock check finds no elapsed time.
    /// </summary>
    public void UpdateNeeds ()
    {
        entity.UpdateNeeds();
        m_listeners.ForEach((Passenger.IListener listener) =>
        {
            listener.OnUpdateNeeds();
        });
    }

    /// <summary>
    /// Finds the nearest point inside the human route's zones. MoveTowards with a negative step
    /// moves away from the current position, so the passenger lands 0.2 units past that point,
    /// further into the zone. If it already stands on that point, only a warning is logged.
    /// </summary>
    void FixPosition()
    {
        Vector3 position = ((RouteHumans)DependencyResolver.Get<RoutesManager>().Get(Route.Type.Human)).FindNearestPositionWithinZones(transform.position);
        if (transform.position != position)
        {
            transform.position = Vector3.MoveTowards(position, transform.position, -0.2f);
        }
        else
        {
            Debug.LogWarning("WTF! already in a zone: " + transform.position);
        }
    }

    /// <summary>
    /// Filled by LoadLogsTypes. It is an instance field, so each passenger gets its own mapping.
    /// </summary>
    Dictionary<Type, int> m_actionsType = new Dictionary<Type, int>()
    {
    };

    public bool HoldLuggage
    {
        get
        {
            return entity.holdLuggage;
        }
    }

    /// <summary>
    /// Needs TransferableObject to be set. Parents the luggage to the container matching its held
    /// type and sets LuggageType: 1 for hand, 2 for roll, 0 for back and shoulder styles.
    /// </summary>
    public void AttachLuggage()
    {
        entity.holdLuggage = true;
        TransferableObject.PlaceSelfInHand(GetContainerFor(TransferableObject.HeldType));

        int animatorValue = TriggerForAnimator(TransferableObject.HeldType, true);
        m_animator.SetInteger(LuggageAnimationParameterName, animatorValue);
    }

    /// <summary>
    /// Unparents the luggage and optionally hides it, but keeps both the object reference and
    /// luggageEntity. PassedLuggage is the variant that gives the luggage away.
    /// </summary>
    public void DetachLuggage(bool andHide = false)
    {
        if (andHide) TransferableObject?.Show(false);
        TransferableObject?.transform.SetParent(null);
            
        entity.holdLuggage = false;

        m_animator.SetInteger(LuggageAnimationParameterName, 0);
    }

    /// <summary>
    /// Hands the luggage off for good: it is unparented and hidden, and both the object reference
    /// and the entity link are cleared. Later setups and saves no longer treat it as this
    /// passenger's luggage. Needs TransferableObject to be set.
    /// </summary>
    public void PassedLuggage()
    {
        TransferableObject.transform.SetParent(null);
        entity.holdLuggage = false;
        m_animator.SetInteger(LuggageAnimationParameterName, 0);
        TransferableObject.Show(false);

        entity.luggageEntity = null;
        TransferableObject = null;
    }

    /// <summary>
    /// Hand maps to 1, Roll to 2, and every other type to 0, the same value DetachLuggage writes
    /// for carrying nothing.
    /// </summary>
    int TriggerForAnimator(TransferableObject.LuggageHeldType luggageType, bool rightHand)
    {
        int triggerValue = 0;
        switch (luggageType)
        {
            case (TransferableObject.LuggageHeldType.Hand): triggerValue = 1; break;
            case (TransferableObject.LuggageHeldType.Roll): triggerValue = 2; break;
        }
        return triggerValue;
    }

    public float PickupDuration()
    {
        return m_pickupPrepareTime;
    }

    /// <summary>
    /// Hand and Roll both use the right-arm container. Any type not listed returns null.
    /// </summary>
    Transform GetContainerFor(TransferableObject.LuggageHeldType heldType)
    {
        Transform containerTransform = null;
        switch (heldType)
        {
            case (TransferableObject.LuggageHeldType.Back):
                containerTransform = m_backContainer;
                break;

            case (TransferableObject.LuggageHeldType.Hand):
            case (TransferableObject.LuggageHeldType.Roll):
                containerTransform = m_armRightContainer;
                break;

            case (TransferableObject.LuggageHeldType.Shoulder):
                containerTransform = m_beltContainer;
                break;

            case (TransferableObject.LuggageHeldType.CrossShoulder):
                containerTransform = m_crossBeltContainer;
                break;
        }

        return containerTransform;
    }

    /// <summary>
    /// Catches a start reported while a movement is already running. The error is logged, but the
    /// start still proceeds to the base.
    /// </summary>
    bool hasMovement;
    public override void MovementHasStarted()
    {
        if (hasMovement)
        {
            Debug.LogError("Movement has already been started");
        }
        hasMovement = true;
        base.MovementHasStarted();
    }
    public override void MovementHasStopped()
    {
        hasMovement = false;
        base.MovementHasStopped();
    }
    public override void MovementHasFinished()
    {
        hasMovement = false;
        base.MovementHasFinished();
    }

    public void AddSpentMoney(float money)
    {
        entity.moneySpent += money;
    }

    /// <summary>
    /// Reports satisfied/requested weighted by the type's ratingWeight to both the total and the
    /// passenger rating. Example: requested 4 and satisfied 3 give 0.75. With nothing requested,
    /// the neutral 0.5 is used.
    /// </summary>
    public void AssessRating()
    {
        var financeManager = DrateLix.Utilities.DependencyResolver.Get<FinanceManager>();
        float ratingWeight = settings.ratingWeight;
        float appropriatenessScore = 0.5f; // default score prevents division by zero
        if(entity.requested > 0)
        {
            appropriatenessScore = entity.satisfied / entity.requested;
        }
        financeManager.AddTotalRating(appropriatenessScore, ratingWeight);
        financeManager.AddPassengerRating(appropriatenessScore, ratingWeight);
    }

    CheckPoint.CheckPointEntity GetBestCheckPoint(CheckPoint.CheckPointEntity current, List<CheckPoint> checkPoints)
    {
        return entity.GetBestCheckPoint(current, checkPoints);
    }

    /// <summary>
    /// Set to 0.5 on entering a Passenger-tagged trigger and back to 1 on leaving one.
    /// </summary>
    float m_speedMutiplier = 1f;

    /// <summary>
    /// Built fresh on each read from the current meshes and their world matrices at that moment.
    /// </summary>
    public List<HighlightData> highlightDatas
    {
        get
        {
            var meshes = gameObject.GetComponentsInChildren<MeshFilter>();
            List<HighlightData> datas = new List<HighlightData>();
            foreach(var mesh in meshes)
            {
                datas.Add(new HighlightData(mesh.mesh, mesh.transform.localToWorldMatrix));
            }
            return datas;
        }
    }

    public ObjectInfoPanelData GetObjectInfoData()
    {
        return ObjectInfoPanelDataCreator.CreateForPassenger(this);
    }

    public void DidEndEditing()
    { }

    public void Highlight(bool highlight)
    { }

    public string GetToolTipMessage(out bool isSettingsId)
    {
        isSettingsId = false;
        return "Handsome Passenger";
    }

    public string GetWindowName()
    {
        return string.Empty;
    }

    /// <summary>
    /// Plays the sit animation and hides held luggage; EndRest undoes both.
    /// </summary>
    public void Rest()
    {
        m_animator.SetBool(SitAnimationParameterName, true);
        if (TransferableObject != null && entity.holdLuggage)
        {
            TransferableObject.Show(false);
        }
    }

    /// <summary>
    /// Stores the rest duration on the entity and always returns 1.0.
    /// </summary>
    public float EndRest(TimeSpan timeSpentRested)
    {
        entity.timeSpentRested = timeSpentRested;
        m_animator.SetBool(SitAnimationParameterName, false);
        if (TransferableObject != null && entity.holdLuggage)
        {
            TransferableObject.Show(true);
        }
        return 1.0f;
    }

    /// <summary>
    /// Each Entrance crossing flips inside, so entering and leaving must alternate; passing the
    /// same trigger twice restores the old state. Passenger contact halves the speed until
    /// OnTriggerExit restores it.
    /// </summary>
    protected override void OnTriggerEnter(Collider other)
    {
        base.OnTriggerEnter(other);
        switch (other.tag)
        {
            case "Passenger":
                m_speedMutiplier = 0.5f;
                break;
            case "Entrance":
                entity.inside = !entity.inside;
                UpdateVisibility();
                break;
        }
    }

    /// <summary>
    /// Inside passengers go to the terminal-internals layer with the indoor material and are shown
    /// only while the roof is hidden. Outside passengers use layer 0 with the outdoor material and
    /// are always shown.
    /// </summary>
    void UpdateVisibility()
    {
        int layernumber = entity.inside ? Global.TerminalInternalsLayer : 0;
        SetLayerRecursively(gameObject, layernumber);
        PassengerMaterialController passengerMaterials = GetComponent<PassengerMaterialController>();
        if (passengerMaterials == null)
        {
            Debug.LogError("PassengerMaterialController is null");
        }
        else if (entity.inside)
        {
            passengerMaterials.SetIndoorMaterial();
            SetVisibility(!Terminals.TerminalRoof.visible);
        }
        else
        {
            passengerMaterials.SetOutdoorMaterial();
            SetVisibility(true);
        }

    }

    /// <summary>
    /// GetComponentsInChildren with true includes inactive children and the root itself, so the
    /// whole hierarchy changes layer.
    /// </summary>
    public static void SetLayerRecursively(GameObject go, int layerNumber)
    {
        foreach (var trans in go.GetComponentsInChildren<Transform>(true))
        {
            trans.gameObject.layer = layerNumber;
        }
    }

    protected override void OnTriggerExit(Collider other)
    {
        base.OnTriggerExit(other);
        switch (other.tag)
        {
            case "Passenger":
                m_speedMutiplier = 1f;
                break;
        }
    }

    /// <summary>
    /// Wraps a single action in a one-item ActionList.
    /// </summary>
    protected ActionList<Passenger> Do(Actions.Action action)
    {
        return new ActionList<Passenger>(this, new List<Actions.Action> { action });
    }

    public override string ToString()
    {
        PassengersEntity passengerEntity = this.GetEntity<PassengersEntity>();
        return name + " : " + (passengerEntity.isHidden ? "Hidden" : "Shown");
    }

    /// <summary>
    /// Only inside passengers react: when the roof becomes visible they are hidden under it, and
    /// when it hides they reappear.
    /// </summary>
    public void RoofStateChanged(bool visible)
    {
        if (entity.inside)
        {
            SetVisibility(!visible);
        }
    }

    /// <summary>
    /// Turns renderers and the animator off together, so a hidden passenger is neither drawn nor
    /// animated. When shown again, the base animator save and load pair runs after the animator is
    /// re-enabled.
    /// </summary>
    public void SetVisibility(bool visible)
    {
        foreach (var renderer in m_renderers)
        {
            renderer.enabled = visible;
        }
        if (m_animator != null)
        {
            m_animator.enabled = visible;
            if (visible)
            {
                PrepareToSaveAnimator();
                LoadAnimator();
            }
        }
    }

    /// <summary>
    /// Flips inside only for objects tagged Gate or Entrance; strategies call it after passing a
    /// checkpoint or leaving a transfer, and other tags leave the flag alone.
    /// </summary>
    void SwitchInsideMode(GameObject gameObject)
    {
        if (gameObject.CompareTag("Gate") || gameObject.CompareTag("Entrance"))
        {
            entity.inside = !entity.inside;
            UpdateVisibility();
        }
    }

    /// <summary>
    /// Placeholder behaviour: it shows the passenger in panic mode and runs nothing. It reports
    /// finished with false only if some action is stopped, and description appears in ToString.
    /// </summary>
    [Serializable]
    public class NoStrategy : IStrategy
    {
        public string description;
        [NonSerialized]
        PassengersEntity m_passenger;

        public NoStrategy()
        {
        }
        public NoStrategy(string description)
                : this()
        {
            this.description = description;
        }

        /// <summary>
        /// Needs SetPassenger first, because m_passenger is not saved and is used through its view.
        /// </summary>
        public void Start()
        {
            m_passenger.view.Show();
            m_passenger.view.SetPanicMode(true);
        }

        public void OnDestroy()
        {
        }

        public void ActionHasBeenDone(Actions.Action action)
        {
            // nothing to do, we are waiting for finish/ destroy
        }

        public void SetPassenger(Passenger.PassengersEntity passenger)
        {
            m_passenger = passenger;
        }

        [field: NonSerialized]
        public event System.Action<Passenger, bool> finished;


        /// <summary>
        /// Any stop ends this strategy as a failure.
        /// </summary>
        public void ActionHasBeenStopped(Actions.Action action)
        {
            if (finished != null)
            {
                finished(m_passenger.view, false);
            }
        }

        /// <summary>
        /// m_passenger.view must be set, since all loading goes through the live passenger.
        /// </summary>
        public Actions.Action LoadAction(Actions.Action.ActionEntity actionEntity)
        {
            return Passenger.LoadActionUniversal(m_passenger.view, actionEntity);
        }

        public void Loaded()
        {
        }

        public override string ToString()
        {
            return "Not implemented " + description;
        }
    }

    /// <summary>
    /// Hides the passenger on Start and again after loading, and runs no action. A stopped action
    /// reports finished with false.
    /// </summary>
    [Serializable]
    public class DieStrategy : IStrategy
    {
        [NonSerialized]
        Passenger m_passenger;

        public void Start()
        {
            m_passenger.Hide();
        }

        public void OnDestroy()
        {
        }

        public void ActionHasBeenDone(Actions.Action action)
        {
            // nothing to do, we are waiting for finish/ destroy
        }

        public void SetPassenger(Passenger.PassengersEntity passenger)
        {
            this.m_passenger = passenger.view;
        }

        [field: NonSerialized]
        public event System.Action<Passenger, bool> finished;

        public void ActionHasBeenStopped(Actions.Action action)
        {
            if (finished != null)
            {
                finished(m_passenger, false);
            }
        }

        public Actions.Action LoadAction(Actions.Action.ActionEntity actionEntity)
        {
            return Passenger.LoadActionUniversal(m_passenger, actionEntity);
        }

        public void Loaded()
        {
            m_passenger.Hide();
        }

        public override string ToString()
        {
            return "Dying";
        }

        [Serializable]
        class DieStrategyEntity : GlobalEntity
        {
        }
    }
    /// <summary>
    /// Two-step visit to one checkpoint: approach it if an approach action exists, then be served.
    /// m_state records the step reached. Only m_checkPointId is meant to survive saves; Loaded
    /// resolves the checkpoint again from it.
    /// </summary>
    [Serializable]
    public class SingleCheckPointStrategy : Passenger.IStrategy
    {
        public ulong m_checkPointId;
        [NonSerialized, SerializeField, RunStrategy.ExposedField]
        CheckPoint m_checkPoint;
        [NonSerialized]
        Passenger m_passenger;

        public enum State
        {
            None,
            MovingToProximity,
            CheckPoint
        }
        public State m_state;

        public SingleCheckPointStrategy()
        {
        }

        public SingleCheckPointStrategy(CheckPoint checkPoint)
                : this()
        {
            this.m_checkPoint = checkPoint;
            m_state = State.None;
            m_checkPointId = checkPoint.GetEntityId();
        }

        /// <summary>
        /// Refreshes the id from the live checkpoint. If there is no approach action it serves
        /// directly, and if serving cannot be created either, it reports finished with true at
        /// once.
        /// </summary>
        public void Start()
        {
            m_checkPointId = m_checkPoint.GetEntityId();
            m_passenger.Show();
            m_passenger.SetPanicMode(false);
            if (!MoveCloser())
            {
                if (!StartServing())
                {
                    finished?.Invoke(m_passenger, true);
                }
            }
        }

        /// <summary>
        /// Baggage claims stop tracking this passenger's luggage id. This path reads
        /// luggageEntity.id without a check, so it expects the passenger to have luggage.
        /// </summary>
        public void OnDestroy()
        {
            if (m_checkPoint is Buildings.BaggageClaim)
            {
                (m_checkPoint as Buildings.BaggageClaim).RemoveListener(m_passenger.entity.luggageEntity.id);
            }
        }

        /// <summary>
        /// After an approach (or from None), it tries to start serving and finishes with true if no
        /// serve action can be created. After serving, it flips the inside flag when the checkpoint
        /// is a Gate or Entrance and finishes with true.
        /// </summary>
        public void ActionHasBeenDone(Actions.Action action)
        {

            switch (m_state)
            {
                case (State.None):
                case (State.MovingToProximity):
                    if (StartServing())
                    {
                        break;
                    }
                    finished?.Invoke(m_passenger, true);
                    break;
                case (State.CheckPoint):
                    this.m_passenger.SwitchInsideMode(m_checkPoint.gameObject);
                    finished?.Invoke(m_passenger, true);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns false without changing m_state when no approach action is available.
        /// </summary>
        bool MoveCloser()
        {
            Actions.Action moveCloser = m_passenger.GetComeCloserToAction(m_checkPoint);
            if (moveCloser != null)
            {
                m_state = State.MovingToProximity;
                m_passenger.RunAction(moveCloser);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Passes null data and no checkpoint finder, so the serve uses only this checkpoint.
        /// Returns false without changing m_state when the checkpoint gives no action.
        /// </summary>
        bool StartServing()
        {
            Actions.Action serve = m_checkPoint.CreateServeAction(m_passenger, null, null);
            if (serve != null)
            {
                m_state = State.CheckPoint;
                m_passenger.RunAction(serve);
                return true;
            }
            return false;
        }

        public void SetPassenger(Passenger.PassengersEntity passenger)
        {
            this.m_passenger = passenger.view;
        }

        [field: NonSerialized]
        public event System.Action<Passenger, bool> finished;


        /// <summary>
        /// Any stop is a failure; a baggage claim is released first so it no longer waits for this
        /// passenger's luggage.
        /// </summary>
        public void ActionHasBeenStopped(Actions.Action action)
        {
            if (m_checkPoint is Buildings.BaggageClaim)
            {
                (m_checkPoint as Buildings.BaggageClaim).RemoveListener(m_passenger.entity.luggageEntity.id);
            }

            finished?.Invoke(m_passenger, false);
        }

        public Actions.Action LoadAction(Actions.Action.ActionEntity actionEntity)
        {
            return Passenger.LoadActionUniversal(m_passenger, actionEntity);
        }

        /// <summary>
        /// If the passenger is resuming a luggage pickup, the checkpoint id comes from that
        /// action's baggage claim and overrides the saved id. An invalid id leaves m_checkPoint
        /// null, and a failed lookup is logged.
        /// </summary>
        public void Loaded()
        {
            var bcaction = m_passenger.currentAction as Actions.ActionTakeLuggage;
            if (bcaction != null)
            {
                m_checkPointId = bcaction.entity.baggageClaimEntity.id;
            }

            if (m_checkPointId == GlobalEntity.InvalidId)
            {
                return;
            }

            CheckPointsManager checkPointsManager = DrateLix.Utilities.DependencyResolver.Get<CheckPointsManager>();
            if (!checkPointsManager.TryGet<CheckPoint>(m_checkPointId, out m_checkPoint))
            {
                Debug.LogError("missing reference to a checkpoint ");
            }

        }
        public override string ToString()
        {
            var action = m_passenger.currentAction;
            return $"{m_state} : {(action != null ? action.ToString() : "No action")}";
        }
    }

    /// <summary>
    /// Visit log of strategy-graph nodes for this passenger. GetNodeTint colors a RunStrategy node
    /// by where its guid first appears in the log.
    /// </summary>
    [Serializable]
    public class PaxFlowHistory : StateFlowGraph.INodeStateProvider
    {
        [Serializable]
        class FlowChange
        {
            public System.Guid guid;
            public int state;
            public bool finished;

            public FlowChange(System.Guid guid, int state, bool finished)
            {
                this.guid = guid;
                this.state = state;
                this.finished = finished;
            }
        }

        /// <summary>
        /// Appended in visit order; nothing here removes entries.
        /// </summary>
        List<FlowChange> m_flowChange = new List<FlowChange>();

        /// <summary>
        /// Gray for nodes that are not RunStrategy or were never visited. Otherwise the first
        /// matching entry decides: red if it is the last entry, blue if not. Example: log A, B, A
        /// makes both A and B blue, because A first appears at index 0.
        /// </summary>
        public Color GetNodeTint(Node node)
        {
            Color32 gray = new Color32(90, 97, 105, 255);

            var rNode = node as RunStrategy;

            if (rNode == null)
            {
                return gray;
            }

            for (int i = 0; i < m_flowChange.Count; ++i)
            {
                var fc = m_flowChange[i];
                if (fc.guid == rNode.guid)
                {
                    if (i != m_flowChange.Count - 1)
                    {
                        return Color.blue;
                    }
                    else
                    {
                        return Color.red;
                    }
                }
            }

            return gray;
        }

        /// <summary>
        /// Both overloads store the state enum as int along with the finished flag; GetNodeTint
        /// reads only the guid.
        /// </summary>
        public void AddFlowChange(System.Guid paxState, InboundTerminalService.State tState, bool finished)
        {
            m_flowChange.Add(new FlowChange(paxState, (int)tState, finished));
        }

        public void AddFlowChange(System.Guid paxState, TerminalServiceData.State tState, bool finished)
        {
            m_flowChange.Add(new FlowChange(paxState, (int)tState, finished));
        }
    }

    /// <summary>
    /// Arrival transfer driven from outside calls; Start does nothing. PrepareToUnloadFromFacility
    /// leads to MoveToTransferActor when its action completes. MoveToTransferActor's completion has
    /// no step, so the passenger waits for PrepareToUnloadFromTransferActor. That call leads
    /// through MoveFromTransferActor to UnloadToFacility and then finished with true. LoadAction
    /// throws, so saved actions cannot be rebuilt under this strategy.
    /// </summary>
    [Serializable]
    public class ArrivingPaxTransferStrategy : IStrategy
    {
        enum ActionType
        {
            Unknown,
            UnloadFromFacility,
            MoveToTransferActor,
            MoveFromTransferActor,
            UnloadToFacility,
        }

        ActionType m_actionType;
        /// <summary>
        /// Kept only for the error text written by RecoverLinks.
        /// </summary>
        ulong m_flightDataId;

        InboundPaxStatistics m_paxStatistics;
        [NonSerialized]
        Passenger m_passenger;
        [NonSerialized]
        Staff.ILoadActor m_transferActor;


        ulong m_exitId;
        [NonSerialized]
        FacilityWithSlots m_facility;
        ulong m_facilityId;
        ulong m_transferId;

        [field: NonSerialized]
        public event Action<Passenger, bool> finished;

        /// <summary>
        /// The transfer id is taken only when the actor behind the load actor is an Actor, and the
        /// facility id only for a non-null facility; otherwise both are InvalidId, and RecoverLinks
        /// skips them.
        /// </summary>
        public static ArrivingPaxTransferStrategy Create(Passenger pax, FacilityWithSlots facility, Staff.ILoadActor transferActor, ulong flightId)
        {
            return new ArrivingPaxTransferStrategy(pax)
            {
                m_flightDataId = flightId,
                m_transferActor = transferActor,
                m_transferId = (transferActor?.actor as Actor)?.id ?? GlobalEntity.InvalidId,
                m_facility = facility,
                m_facilityId = facility?.entityId ?? GlobalEntity.InvalidId
            };

        }
        /// <summary>
        /// Private, so instances come from Create, which fills the links and ids.
        /// </summary>
        ArrivingPaxTransferStrategy(Passenger pax)
        {
            m_passenger = pax;
        }
        public void Start()
        {
        }

        public void Loaded()
        {
            RecoverLinks();
        }
        public void OnDestroy()
        {
        }

        public void SetPassenger(Passenger.PassengersEntity passenger)
        {
            this.m_passenger = passenger.view;
        }

        void SetCurrentActionType(ActionType type)
        {
            this.m_actionType = type;
        }

        public Actions.Action LoadAction(Actions.Action.ActionEntity actionEntity)
        {
            throw new NotSupportedException();
        }

        public void ActionHasBeenStopped(Actions.Action action)
        {
        }

        /// <summary>
        /// Completed actions are routed by the step recorded before they ran. MoveToTransferActor,
        /// Unknown and other values do nothing.
        /// </summary>
        public void ActionHasBeenDone(Actions.Action action)
        {
            switch (m_actionType)
            {
                case ActionType.UnloadFromFacility:
                    MoveToTransferActor();
                    break;
                case ActionType.MoveFromTransferActor:
                    UnloadToFacility();
                    break;
                case ActionType.UnloadToFacility:
                    if (finished != null)
                    {
                        finished(m_passenger, true);
                    }
                    break;
                default:
                    break;

            }
        }

        /// <summary>
        /// Uses m_facility's load actor, so PrepareToUnloadFromTransferActor must have set the
        /// destination facility. The step is recorded before RunAction, so even an action that
        /// reports completion during RunAction is routed as UnloadToFacility.
        /// </summary>
        void UnloadToFacility()
        {

            DrateLix.Game.Staff.ILoadActor facility = m_facility.loadActor;

            this.SetCurrentActionType(ActionType.UnloadToFacility);
            var loadAction = facility.GetLoadActorAction(m_passenger.gameObject);
            RunAction(loadAction);
        }


        /// <summary>
        /// Counts one travelling request, then runs the facility's unload action for this
        /// passenger. m_facility must be set by Create.
        /// </summary>
        public void PrepareToUnloadFromFacility()
        {
            var facility = m_facility.loadActor;
            m_passenger.entity.NeedRequested(PassengerNeed.Type.travelling);
            this.SetCurrentActionType(ActionType.UnloadFromFacility);
            Actions.Action unloadAction = facility.GetUnloadActorAction(m_passenger.gameObject);
            this.RunAction(unloadAction);
        }

        /// <summary>
        /// Replaces the origin links with the destination facility and the transfer actor carrying
        /// the passenger, and stores their ids for RecoverLinks before leaving the actor.
        /// </summary>
        public void PrepareToUnloadFromTransferActor(Staff.ILoadActor transferActor, FacilityWithSlots unloadToFacility)
        {
            this.m_facility = unloadToFacility;
            this.m_facilityId = unloadToFacility?.entityId ?? GlobalEntity.InvalidId;
            this.m_transferActor = transferActor;
            this.m_transferId = (transferActor?.actor as Actor)?.id ?? GlobalEntity.InvalidId;
            this.SetCurrentActionType(ActionType.MoveFromTransferActor);
            MoveFromTransferActor();
        }


        void MoveFromTransferActor()
        {
            this.SetCurrentActionType(ActionType.MoveFromTransferActor);
            Actions.Action unloadAction = m_transferActor.GetUnloadActorAction(m_passenger.gameObject);
            RunAction(unloadAction);
        }

        void MoveToTransferActor()
        {
            this.SetCurrentActionType(ActionType.MoveToTransferActor);
            Actions.Action loadAction = m_transferActor.GetLoadActorAction(m_passenger.gameObject);
            RunAction(loadAction);
        }

        void RunAction(Actions.Action action)
        {
            m_passenger.RunAction(action);
        }

        /// <summary>
        /// Rebuilds the facility and actor links from the saved ids. Invalid ids are skipped, and
        /// any exception is logged rather than rethrown, leaving those links null.
        /// </summary>
        void RecoverLinks()
        {
            try
            {
                if (GlobalEntity.IsValidId(m_facilityId))
                {
                    m_facility = DrateLix.Utilities.DependencyResolver.Get<FacilitiesManager>(true).FacilityWithId(m_facilityId) as FacilityWithSlots;
                }

                Actor transferActor;
                if (GlobalEntity.IsValidId(m_transferId) && ActorsManager.TryGet(m_transferId, out transferActor))
                {
                    m_transferActor = transferActor.GetComponent<Staff.ILoadActor>();
                }

            }
            catch (Exception e)
            {
                Debug.LogError($"failed to applying state in PaxTransferStrategy. facilityId = {m_facilityId}" +
                        $" flightDataId = {m_flightDataId}, transferId = {m_transferId} exitId = {m_exitId}, exception {e}");
            }
        }
    }

    /// <summary>
    /// Transfer between two facilities through a transfer actor. It starts in facility1, moves to
    /// the actor, and waits in WaitingForUnload until PrepareToUnload names facility2 and leaves
    /// the actor. It then enters facility2 and ends in Done. Missing facilities, actors or actions
    /// skip ahead instead of failing. Unlike most strategies here it keeps the entity, reaching the
    /// component through m_passenger.view.
    /// </summary>
    [Serializable]
    public class PaxTransferStrategy : IStrategy
    {
        public enum ActionType
        {
            Unknown,
            WaitingInFacility,
            UnloadFromFacility,
            MoveToTransferActor,
            WaitingForUnload,
            MoveFromTransferActor,
            UnloadToFacility,
            Done
        }

        ActionType m_actionType;
        ulong m_exitId;

        [SerializeField, RunStrategy.ExposedField]
        public ulong m_flightDataId;

        public ulong m_facility1Id;
        public ulong m_facility2Id;
        public ulong m_transferId;

        Passenger.PassengersEntity m_passenger;

        [NonSerialized, RunStrategy.ExposedField, SerializeField]
        Staff.ILoadActor m_transferActor;
        [NonSerialized, RunStrategy.ExposedField, SerializeField]
        FacilityWithSlots m_facility1;
        [NonSerialized]
        FacilityWithSlots m_facility2;

        [field: NonSerialized]
        public event Action<Passenger, bool> finished;
        /// <summary>
        /// Rebuilds both facility links and the transfer actor from saved ids. Invalid ids are
        /// skipped, and exceptions are logged without rethrowing.
        /// </summary>
        public void RecoverLinks()
        {
            try
            {
                if (GlobalEntity.IsValidId(m_facility1Id))
                {
                    m_facility1 = DependencyResolver.Get<FacilitiesManager>().FacilityWithId(m_facility1Id) as FacilityWithSlots;
                }
                if (GlobalEntity.IsValidId(m_facility2Id))
                {
                    m_facility2 = DependencyResolver.Get<FacilitiesManager>().FacilityWithId(m_facility2Id) as FacilityWithSlots;
                }

                Actor transferActor;
                if (GlobalEntity.IsValidId(m_transferId) && ActorsManager.TryGet(m_transferId, out transferActor))
                {
                    m_transferActor = transferActor.GetComponent<Staff.ILoadActor>();
                }

            }
            catch (Exception e)
            {
                Debug.LogError($"failed to apply state in PaxTransferStrategy. facility1Id = {m_facility1Id}, facility2Id = {m_facility2Id}" +
                    $" flightDataId = {m_flightDataId}, transferId = {m_transferId} exitId = {m_exitId}, exception {e}");
            }
        }

        /// <summary>
        /// With autoStart false, Start only restores luggage, and the caller drives the transfer
        /// with UnloadFromFacility, PrepareToUnload or UnloadToFacility(Vector3).
        /// </summary>
        public static PaxTransferStrategy Create(FacilityWithSlots facility1, Staff.ILoadActor transferActor, ulong flightId, bool autoStart = true)
        {
            return new PaxTransferStrategy()
            {
                m_flightDataId = flightId,
                autoStart = autoStart,
                m_transferActor = transferActor,
                m_facility1 = facility1,
                m_facility1Id = facility1?.entityId ?? GlobalEntity.InvalidId,
            };

        }

        [NonSerialized, RunStrategy.ExposedField, SerializeField]
        bool autoStart = true;
        public PaxTransferStrategy()
        {
        }

        /// <summary>
        /// If the luggage is spawned, its object is restored first. Cabin luggage is attached to
        /// the passenger, and any other luggage is marked as not held. When autoStart is set, the
        /// transfer begins at facility1 if there is one, otherwise at the transfer actor.
        /// </summary>
        public void Start()
        {
            if (m_passenger.luggageEntity != null && m_passenger.luggageEntity.spawned)
            {
                var luggageManager = DrateLix.Utilities.DependencyResolver.Get<TransferableObjectsManager>(true);
                m_passenger.view.TransferableObject = luggageManager.GetOrCreateLuggage(m_passenger.luggageEntity);
                if (m_passenger.view.TransferableObject.isCabin)
                {
                    m_passenger.view.AttachLuggage();
                }
                else
                {
                    m_passenger.holdLuggage = false;
                }
            }

            if (autoStart)
            {
                if (m_facility1 != null)
                {
                    UnloadFromFacility(m_facility1);
                }
                else if (m_transferActor != null)
                {
                    MoveToTransferActor(m_transferActor);
                }
                else
                {
                    Debug.LogError("there must be a facility or a transfer actor");
                }
            }
        }

        /// <summary>
        /// Only a transfer that had already begun (step not Unknown) restores its luggage object
        /// here, and it is re-attached if it was held when saved. A transfer still at Unknown
        /// leaves luggage to Start.
        /// </summary>
        public void Loaded()
        {
            RecoverLinks();

            if (m_actionType != ActionType.Unknown && m_passenger.luggageEntity != null)
            {
                var luggageManager = DrateLix.Utilities.DependencyResolver.Get<TransferableObjectsManager>(true);
                m_passenger.view.TransferableObject = luggageManager.GetOrCreateLuggage(m_passenger.luggageEntity);
                if (m_passenger.holdLuggage)
                {
                    m_passenger.view.AttachLuggage();
                }
            }
        }

        /// <summary>
        /// Counts a travelling request. It activates the GameObject directly, which does not touch
        /// isHidden the way Show would. Without an unload action, it goes straight to the
        /// facility's unload target; if that is null as well, nothing runs and the step is
        /// unchanged.
        /// </summary>
        public void UnloadFromFacility(FacilityWithSlots facility)
        {
            this.m_facility1 = facility;
            m_facility1Id = facility.id;
            Staff.ILoadActor unloadActor = facility.loadActor;

            m_passenger.NeedRequested(PassengerNeed.Type.travelling);

            var unloadAction = unloadActor.GetUnloadActorAction(m_passenger.view.gameObject);
            m_passenger.view.gameObject.SetActive(true);
            if (unloadAction != null)
            {
                this.SetCurrentActionType(ActionType.UnloadFromFacility);
                RunAction(unloadAction);
                return;
            }

            Staff.ILoadActor transferActor = m_facility1.loadActor.unloadTarget;
            if (transferActor != null)
            {
                MoveToTransferActor(transferActor);
            }
        }

        /// <summary>
        /// Ends the strategy when there is no facility, no load actor or no load action. The
        /// travelling request is counted as soon as a load actor exists, even if no action follows.
        /// </summary>
        void UnloadToFacility(FacilityWithSlots facility)
        {
            Staff.ILoadActor unloadActor = (facility != null) ? facility.loadActor
                                                              : null;
            if (unloadActor == null)
            {
                FinishStrategy();
                return;
            }

            m_passenger.NeedRequested(PassengerNeed.Type.travelling);

            this.SetCurrentActionType(ActionType.UnloadToFacility);
            var loadAction = unloadActor.GetLoadActorAction(m_passenger.view.gameObject);
            if (loadAction == null)
            {
                FinishStrategy();
                return;
            }

            RunAction(loadAction);
        }

        /// <summary>
        /// Without a load action the passenger is treated as already aboard and goes straight to
        /// WaitingForUnload.
        /// </summary>
        void MoveToTransferActor(Staff.ILoadActor transferActor)
        {
            m_transferActor = transferActor;
            var loadAction = m_transferActor.GetLoadActorAction(m_passenger.view.gameObject);
            if (loadAction != null)
            {
                this.SetCurrentActionType(ActionType.MoveToTransferActor);
                RunAction(loadAction);
                return;
            }
            WaitingForUnload();
        }

        /// <summary>
        /// Moves along a straight two-node path from the current position to endPosition with no
        /// pathfinding. Completion then finishes the strategy through the UnloadToFacility step.
        /// </summary>
        public void UnloadToFacility(Vector3 endPosition)
        {
            m_passenger.NeedRequested(PassengerNeed.Type.travelling);
            this.SetCurrentActionType(ActionType.UnloadToFacility);
            var path = new System.Collections.Generic.List<NodeInfo>();
            path.Add(NodeInfo.Create(m_passenger.position, PathNode.Type.Regular));
            path.Add(NodeInfo.Create(endPosition, PathNode.Type.Regular));
            var moveAction = Actions.ActionMove.Create(m_passenger.view, path);
            RunAction(moveAction);
        }

        void RunAction(Actions.Action action)
        {
            m_passenger.view.RunAction(action);
        }

        /// <summary>
        /// Only logs the step the transfer was in when destroyed; it holds no timers or listeners
        /// to release.
        /// </summary>
        public void OnDestroy()
        {
            Debug.Log($"pax strategy transfer action finished while {m_actionType}");
        }

        void SetCurrentActionType(ActionType type)
        {
            this.m_actionType = type;
        }

        public Actions.Action LoadAction(Actions.Action.ActionEntity actionEntity)
        {
            return Passenger.LoadActionUniversal(m_passenger.view, actionEntity);
        }

        public void ActionHasBeenStopped(Actions.Action action)
        {
        }

        /// <summary>
        /// Any completed action other than a wait resets the fail counter. Then the step decides
        /// what follows: leaving facility1 goes to its unload target or finishes, boarding the
        /// actor starts the wait, leaving the actor heads for facility2, and entering facility2
        /// finishes.
        /// </summary>
        public void ActionHasBeenDone(Actions.Action action)
        {
            if (!(action is Actions.ActionWait))
            {
                m_passenger.m_failCounter = 0;
            }

            switch (m_actionType)
            {
                case ActionType.UnloadFromFacility:
                    Staff.ILoadActor transferActor = m_facility1.loadActor.unloadTarget;
                    if (transferActor != null)
                    {
                        MoveToTransferActor(transferActor);
                    }
                    else
                    {
                        FinishStrategy();
                    }
                    break;
                case ActionType.MoveToTransferActor:
                    WaitingForUnload();
                    break;
                case ActionType.MoveFromTransferActor:
                    // m_facility2 is set by PrepareToUnload before this step; with none given,
                    // UnloadToFacility finishes the strategy.
                    if (m_facility2 != null)
                    {
                        m_passenger.view.SwitchInsideMode(m_facility2.boundsShape.gameObject);
                    }
                    UnloadToFacility(m_facility2);
                    break;
                case ActionType.UnloadToFacility:
                    FinishStrategy();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Sets Done so any later completion falls through the default branch and changes nothing.
        /// </summary>
        public void FinishStrategy()
        {
            m_actionType = ActionType.Done;
            if (finished != null)
            {
                finished(m_passenger.view, true);
            }
        }

        public void SetPassenger(Passenger.PassengersEntity passenger)
        {
            this.m_passenger = passenger;
        }

        /// <summary>
        /// Only records the step and runs no action; the passenger stays until PrepareToUnload is
        /// called.
        /// </summary>
        void WaitingForUnload()
        {
            this.SetCurrentActionType(ActionType.WaitingForUnload);
        }

        /// <summary>
        /// Records facility2 and its id. Normally the transfer actor's unload runs and its
        /// completion leads into facility2. With immediately set, the actor is skipped and the
        /// passenger goes straight to facility2 (finishing if that is impossible), and
        /// m_transferActor is not updated.
        /// </summary>
        public void PrepareToUnload(Staff.ILoadActor transferActor, FacilityWithSlots unloadToFacility, bool immediately = false)
        {
            m_facility2 = unloadToFacility;
            m_facility2Id = (m_facility2 != null) ? m_facility2.entityId : GlobalEntity.InvalidId;

            if (!immediately)
            {
                m_transferActor = transferActor;
                this.SetCurrentActionType(ActionType.MoveFromTransferActor);
                var unloadAction = m_transferActor.GetUnloadActorAction(m_passenger.view.gameObject);
                RunAction(unloadAction);
            }
            else
            {
                this.UnloadToFacility(unloadToFacility);
            }
        }

        public override string ToString()
        {
            return $"Flight transfer {m_flightDataId} state {m_actionType} {m_passenger.view.currentAction}";
        }
    }

    /// <summary>
    /// One entry of a passenger action log. locateEntityId starts at 0 and description empty, and
    /// date is kept as an already formatted string.
    /// </summary>
    [Serializable]
    public class ActionLogData
    {
        public enum Status
        {
            failed,
            done,
            inProgress,
            canceled,
            planned
        }
        public ulong locateEntityId;
        public ulong actionEntityId;
        public string description;
        public int iconIndex;
        public Status status;
        public string date;

        public ActionLogData(ulong actionEntityId, int iconIndex, Status status, string date)
        {
            this.actionEntityId = actionEntityId;
            this.iconIndex = iconIndex;
            this.status = status;
            this.date = date;
            locateEntityId = 0;
            description = string.Empty;
        }
    }
    /// <summary>
    /// Waiting passenger with two deadlines. It rests near the checkpoint m_deadlineId. The
    /// deadline and exit timers each stop the running action, so ActionHasBeenStopped picks the
    /// next move from m_actionType and the flags. After the exit time it walks to a random
    /// entrance, and when that walk completes, listeners get OnDestroyed.
    /// </summary>
    [Serializable]
    public class ProximityWaitingExitStrategy : IStrategy
    {
        public enum ActionType
        {
            Unknown,
            Resting,
            GotoDeadlineZone,
            WaitForDeadlinZone,
            RestDeadlineZone,
            Exiting,
            WaitForExit
        }

        ActionType m_actionType;
        PathNode.Mask m_mask;
        Passenger.PassengersEntity m_passenger;
        [NonSerialized]
        RouteHumans m_route;
        [NonSerialized]
        PassengersManager m_paxManager;
        [NonSerialized]
        CheckPointsManager m_checkPointsManager;


        [NonSerialized]
        TimeEvent m_deadlineTimer;
        /// <summary>
        /// Game time at which OnDeadline fires; m_deadline becomes true once it has passed.
        /// </summary>
        DateTime m_deadlineTime;
        bool m_deadline;
        ulong m_deadlineId;
        /// <summary>
        /// Game time at which OnExit fires; m_shouldExit then sends every later decision toward an
        /// entrance.
        /// </summary>
        DateTime m_exitTime;

        TimeEvent m_exitTimer;
        bool m_shouldExit;
        ulong m_exitId;

        [field: NonSerialized]
        public event Action<Passenger, bool> finished;

        /// <summary>
        /// Resolves the managers and route for immediate use; Loaded resolves the checkpoints
        /// manager and route again.
        /// </summary>
        public ProximityWaitingExitStrategy(Passenger.PassengersEntity pax)
        {
            m_passenger = pax;
            m_paxManager = DrateLix.Utilities.DependencyResolver.Get<PassengersManager>(true);
            m_checkPointsManager = DrateLix.Utilities.DependencyResolver.Get<CheckPointsManager>(true);
            m_route = DependencyResolver.Get<RoutesManager>().Get(Route.Type.Human) as RouteHumans;
            m_mask = PathNode.Mask.Passenger;
        }

        /// <summary>
        /// Starts resting first, then registers the timers, so a timer stop always has an action to
        /// interrupt.
        /// </summary>
        public void Start()
        {
            RestInZone(ActionType.Resting);
            SetupTimers();
        }

        public static ProximityWaitingExitStrategy Create(Passenger.PassengersEntity pax, ulong deadlineId, ulong exitId,
                                                              DateTime deadlineDate, DateTime exitDate)
        {
            return new ProximityWaitingExitStrategy(pax)
            {
                m_deadlineId = deadlineId,
                m_exitId = exitId,
                m_deadlineTime = deadlineDate,
                m_exitTime = exitDate,
                m_actionType = ActionType.Unknown
            };
        }

        /// <summary>
        /// Flags are recomputed from the clock on load so that times already passed are not
        /// registered again as timers. The running action itself is restored separately through
        /// LoadAction. The checkpoints manager and the route are not saved, so they are resolved
        /// again here as in the constructor.
        /// </summary>
        public void Loaded()
        {
            m_checkPointsManager = DrateLix.Utilities.DependencyResolver.Get<CheckPointsManager>(true);
            m_route = DependencyResolver.Get<RoutesManager>().Get(Route.Type.Human) as RouteHumans;
            // Example: an exit time of 12:00 loaded at 12:05 sets m_shouldExit, so SetupTimers
            // skips that timer and later decisions go to the exit.
            m_shouldExit = TimeManager.Now > m_exitTime;
            m_deadline = TimeManager.Now > m_deadlineTime;

            SetupTimers();
        }

        public void OnDestroy()
        {
            TimeManager.RemoveTimeEvent(m_exitTimer);
            TimeManager.RemoveTimeEvent(m_deadlineTimer);
        }

        public Actions.Action LoadAction(Actions.Action.ActionEntity actionEntity)
        {
            return Passenger.LoadActionUniversal(m_passenger.view, actionEntity);
        }

        /// <summary>
        /// Completing the move to the deadline zone starts resting there. A finished wait retries
        /// the deadline zone, or goes to the exit once exit time has passed. A finished exit walk
        /// notifies listeners. Rest at the deadline zone ends only by a stop.
        /// </summary>
        public void ActionHasBeenDone(Actions.Action action)
        {
            m_passenger.UpdateNeeds ();

            switch (m_actionType)
            {
                case (ActionType.GotoDeadlineZone):
                    RestInZone(ActionType.RestDeadlineZone);
                    break;
                case (ActionType.WaitForDeadlinZone):
                    if (!m_shouldExit)
                    {
                        ComeCloserTo(m_deadlineId);
                    }
                    else
                    {
                        GoToExit();
                    }
                    break;
                case (ActionType.WaitForExit):
                    GoToExit();
                    break;
                case (ActionType.Exiting):
                    m_passenger.view.NotifyListeners();
                    break;
                case (ActionType.RestDeadlineZone):
                default:
                    break;
            }
        }


        /// <summary>
        /// Stops mostly come from the timers. A first rest heads for the deadline zone, and rest at
        /// the deadline zone heads for the exit. Waiting, approaching and exiting go to the exit
        /// after the exit time, otherwise they approach again. A stop during WaitForExit does
        /// nothing.
        /// </summary>
        public void ActionHasBeenStopped(Actions.Action action)
        {
            m_passenger.UpdateNeeds();

            switch (m_actionType)
            {
                case (ActionType.Resting):
                    ComeCloserTo(m_deadlineId);
                    break;
                case (ActionType.WaitForDeadlinZone):
                    if (!m_shouldExit)
                    {
                        ComeCloserTo(m_deadlineId);
                    }
                    else
                    {
                        GoToExit();
                    }
                    break;
                case (ActionType.GotoDeadlineZone):
                    if (!m_shouldExit)
                    {
                        ComeCloserTo(m_deadlineId);
                    }
                    else
                    {
                        GoToExit();
                    }
                    break;
                case (ActionType.RestDeadlineZone):
                    GoToExit();
                    break;
                case (ActionType.Exiting):
                    if (!m_shouldExit)
                    {
                        ComeCloserTo(m_deadlineId);
                    }
                    else
                    {
                        GoToExit();
                    }
                    break;
                default:
                    break;
            }
        }

        public void SetPassenger(Passenger.PassengersEntity passenger)
        {
            this.m_passenger = passenger;
        }

        /// <summary>
        /// Registers a timer only for a time whose flag is still false; the returned events are
        /// kept so OnDestroy and the handlers can remove them.
        /// </summary>
        void SetupTimers()
        {
            if (!m_shouldExit)
            {
                this.m_exitTimer = TimeManager.AddTimeEvent(new TimeEvent(m_exitTime, null, OnExit));
            }

            if (!m_deadline)
            {
                this.m_deadlineTimer = TimeManager.AddTimeEvent(new TimeEvent(m_deadlineTime, null, OnDeadline));
            }
        }

        /// <summary>
        /// Sets the flag, unregisters its own timer, and stops the current action so
        /// ActionHasBeenStopped turns toward the exit. With no action running, only the flag
        /// changes, and the next decision reads it.
        /// </summary>
        void OnExit(TimeEvent timeEvent)
        {
            m_shouldExit = true;
            TimeManager.RemoveTimeEvent(m_exitTimer);

            if (m_passenger.view.currentAction == null)
            {
                Debug.LogWarning("no action in the strategy");
                return;
            }
            m_passenger.view.StopCurrentAction();
        }
        /// <summary>
        /// Same pattern as OnExit for the deadline: flag, unregister, then stop the action so the
        /// next step is chosen.
        /// </summary>
        void OnDeadline(TimeEvent timeEvent)
        {
            m_deadline = true;
            TimeManager.RemoveTimeEvent(m_deadlineTimer);
            if (m_passenger.view.currentAction == null)
            {
                Debug.LogWarning("no action in the strategy");
                return;
            }
            m_passenger.view.StopCurrentAction();

        }

        /// <summary>
        /// If an approach action exists, it moves calmly toward the checkpoint. Otherwise it panics
        /// and waits 10 game minutes, and the completed wait retries through the WaitForDeadlinZone
        /// branch.
        /// </summary>
        void ComeCloserTo(ulong m_targetId)
        {
            CheckPoint targetCheckPoint = m_checkPointsManager.Get<CheckPoint>(m_targetId);
            Actions.Action action = ComeCloserToAction(targetCheckPoint);
            if (action != null)
            {
                m_passenger.view.SetPanicMode(false);
                this.m_actionType = ActionType.GotoDeadlineZone;
                m_passenger.view.RunAction(action);
                return;
            }

            m_passenger.view.SetPanicMode(true);
            this.m_actionType = ActionType.WaitForDeadlinZone;
            m_passenger.view.RunAction(Actions.ActionWait.Create(TimeManager.Now.AddMinutes(10)));
        }

        Actions.Action ComeCloserToAction(CheckPoint targetCheckPoint)
        {

            return null;
        }

        /// <summary>
        /// Picks a random entrance and walks to a point 10 units behind its forward direction,
        /// using the passenger path mask. With no entrance it panics and waits 5 game minutes, and
        /// the completed wait retries.
        /// </summary>
        void GoToExit()
        {
            CheckPoint checkPoint = m_checkPointsManager.GetRandomCheckPoint(CheckPoint.Type.Entrance);
            if (checkPoint != null)
            {
                m_passenger.view.SetPanicMode(false);
                this.m_actionType = ActionType.Exiting;
                Vector3 endPoint = checkPoint.transform.position + (checkPoint.transform.forward * -10) + new Vector3(0, 0, 0);
                RouteHumans route = DependencyResolver.Get<RoutesManager>().Get(Route.Type.Human) as RouteHumans;

                m_passenger.view.RunAction(Actions.ActionMoveAsync.Create(m_passenger.view, route, PathInfo.Create(m_passenger.view.transform.position, endPoint, true, m_mask)));
                return;
            }


            m_passenger.view.SetPanicMode(true);
            this.m_actionType = ActionType.WaitForExit;
            m_passenger.view.RunAction(Actions.ActionWait.Create(TimeManager.Now.AddMinutes(5)));
        }

        /// <summary>
        /// actType records whether this is the first rest (Resting) or the rest at the deadline
        /// zone (RestDeadlineZone); the stop handler treats the two differently.
        /// </summary>
        void RestInZone(ActionType actType)
        {
            this.m_actionType = actType;
            var moveAction = ActionRest.Create(m_passenger.view, m_deadlineId, m_route);
            m_passenger.view.RunAction(moveAction);
       }
    }
    /// <summary>
    /// Endless shopping loop: pick a random pressing need, get served at the best checkpoint for
    /// it, wander for about five minutes, then look again. finished is never raised here, so the
    /// loop ends only from outside, for example when RunStrategy replaces it.
    /// </summary>
    [Serializable]
    public class ShopAndExitStrategy : IStrategy
    {
        public enum ActionType
        {
            Unknown,
            Shopping,
            Waiting,
            Exiting
        }

        ActionType m_actionType;
        Passenger.PassengersEntity m_passenger;

        [NonSerialized]
        ActionList<IMover> m_list;

        [NonSerialized]
        DrateLix.Core.Random m_random;

        [field: NonSerialized]
        public event Action<Passenger, bool> finished;
        public ShopAndExitStrategy()
        {
        }

        public static ShopAndExitStrategy Create(Passenger.PassengersEntity passenger)
        {
            return new ShopAndExitStrategy()
            {
                m_passenger = passenger
            };
        }

        public void Start()
        {
            m_passenger.view.SetPanicMode(false);
            StartLooking();
        }

        public void OnDestroy()
        {
        }

        public void Loaded()
        {
        }

        /// <summary>
        /// m_random is set only here and not in Create, so this strategy must get its passenger
        /// before Start: RunStrategy, or SetupAsNew for a passenger created with it, calls this first.
        /// </summary>
        public void SetPassenger(Passenger.PassengersEntity passenger)
        {
            m_random = DrateLix.Utilities.DependencyResolver.Get<DrateLix.Core.Random>();
            this.m_passenger = passenger;
        }

        /// <summary>
        /// If a qualifying need has a checkpoint, the need is marked as not failed, the request is
        /// counted, and the checkpoint's serve action runs. If no checkpoint is found, the need is
        /// marked failed, which moves it to the end of the sort order, and the request still
        /// counts. That raises requested without satisfied and lowers the passenger's rating. With
        /// no need, or after a failure, the passenger wanders.
        /// </summary>
        void StartLooking()
        {
            PassengerNeed need = m_passenger.FindHighestNeed(m_random);
            if (need != null)
            {
                CheckPoint.CheckPointEntity checkPointEntity = m_passenger.GetBestSatisfaction(need.type);
                if (checkPointEntity != null)
                {
                    m_passenger.MarkNeed(need, false);
                    m_passenger.NeedRequested(need.type);
                    m_actionType = ActionType.Shopping;

                    // The checkpoint is cast to CheckPointStaff, and the next line reads
                    // checkPoint.entity, so this path expects staffed checkpoints for shopping
                    // needs.
                    CheckPointStaff checkPoint = DependencyResolver.Get<CheckPointsManager>().Get(checkPointEntity.id) as CheckPointStaff;
                    var data = new Actions.ActionSatisfyPassengerNeeds.ActionSatisfyPassengerNeedsEntity(checkPoint.entity, need.type);
                    Actions.Action toShop = checkPoint.CreateServeAction(m_passenger.view, data,
                        (CheckPoint.CheckPointEntity current) => { return FindBest(current, need.type); });
                    m_passenger.view.RunAction(toShop);
                    return;
                }

                m_passenger.MarkNeed(need, true);
                m_passenger.NeedRequested(need.type);
            }

            EnjoySurroundings();
        }

        /// <summary>
        /// Supplies a checkpoint only when none is current, and returns null whenever one is given.
        /// </summary>
        CheckPoint.CheckPointEntity FindBest(CheckPoint.CheckPointEntity current, PassengerNeed.Type needType)
        {
            if (current == null)
            {
                return m_passenger.GetBestSatisfaction(needType, current);
            }
            return null;
        }

        /// <summary>
        /// The wait's end time is fixed before the walk starts, so walking time uses up part of the
        /// five minutes. If no random point exists, or it equals the current position, only the
        /// wait runs.
        /// </summary>
        private void EnjoySurroundings()
        {
            m_actionType = ActionType.Waiting;

            DateTime waitTime = DrateLix.Time.TimeManager.Now + TimeSpan.FromMinutes(5);
            var waitAction = Actions.ActionWait.Create(Actions.ActionWait.ActionWaitEntity.Create(waitTime));
            RouteHumans route = DependencyResolver.Get<RoutesManager>().Get(Route.Type.Human) as RouteHumans;

            Vector3? point = route.GetRandomPoint(m_passenger.view.transform.position, PathNode.Mask.Passenger);
            if (point != null)
            {
                if (point.Value != m_passenger.view.transform.position)
                {
                    var moveAction = MoveHelper.GoToPointAction(m_passenger.view, route, point.Value, PathNode.Mask.Passenger, false);

                    m_list = new ActionList<IMover>(m_passenger.view, new List<Actions.Action>() { moveAction, waitAction });
                    m_passenger.view.RunAction(m_list);
                    return;
                }
            }
            else
            {
                Debug.LogWarning("No random point");
            }

            m_passenger.view.RunAction(waitAction);
        }

        public Actions.Action LoadAction(Actions.Action.ActionEntity actionEntity)
        {
            return Passenger.LoadActionUniversal(m_passenger.view, actionEntity);
        }

        /// <summary>
        /// Any interruption refreshes needs and starts a new search.
        /// </summary>
        public void ActionHasBeenStopped(Actions.Action action)
        {
            m_passenger.UpdateNeeds ();
            StartLooking();
        }

        /// <summary>
        /// A completed checkpoint serve leads to wandering; anything else, such as the wander list
        /// or a lone wait, leads to a new search.
        /// </summary>
        public void ActionHasBeenDone(Actions.Action action)
        {
            var serve = action as Actions.ActionCheckPoint;
            m_passenger.UpdateNeeds ();
            if (serve != null)
            {
                EnjoySurroundings();
            }
            else
            {
                StartLooking();
            }
        }

        /// <summary>
        /// Splits a path into walking segments and gateway actions. Example: R1, R2, Entry, X,
        /// Exit, R3 gives Move(R1, R2, Entry), the entry gateway's action, then Move(Exit, R3).
        /// Nodes between entry and exit are skipped, and the exit node starts the next segment.
        /// </summary>
        protected static List<Actions.Action> CreateActionsFromPath(List<NodeInfo> path, Passenger pax)
        {
            var actions = new List<Actions.Action>();
            var current = new List<NodeInfo>();

            bool insideGateway = false;

            foreach (var node in path)
            {
                if (node.type == PathNode.Type.GatewayEntry)
                {
                    insideGateway = true;
                    // A segment becomes a move only with at least two nodes; the entry node is
                    // appended so the walk ends at the gateway.
                    if (current.Count > 1)
                    {
                        current.Add(node);
                        actions.Add(Actions.ActionMove.Create(pax, current));
                        current = new List<NodeInfo>();
                    }
                    // The gateway is looked up by the entry node's position.
                    var gateway = Gateways.GatewaysManager.GetGateway(node.position);
                    actions.Add(gateway.CreateAction(pax, null));
                }
                else if (node.type == PathNode.Type.GatewayExit)
                {
                    insideGateway = false;
                }

                if (!insideGateway)
                {
                    current.Add(node);
                }
            }
            
            // A trailing segment also needs at least two nodes to become a move.
            if (current.Count > 1)
            {
                actions.Add(Actions.ActionMove.Create(pax, current));
            }

            return actions;
        }
    }
}
