/*
 * Holds every active flight dispatcher and indexes each one by shared flight name, by time-slot id
 * and by both its inbound and outbound flight-data ids. Add, Remove and Clear keep these lookups
 * in step with the base object list. New flights are added, announced through notifyAction and
 * then started; Stop and HasBeenDone remove and destroy a dispatcher, then notify listeners. It
 * also reacts to OperationalManager changes by cancelling pre-landing flights when landings drop
 * to zero, registers console commands, and drops never-started dispatchers after a load.
 */
using DrateLix.Commands;
using DrateLix.Console;
using DrateLix.Game.Buildings;
using DrateLix.Requests;
using DrateLix.Structures;
using DrateLix.Time;
using DrateLix.Utilities;
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace DrateLix.Game
{
    public class FlightDispatcherManager : SavableObjectManager<FlightDispatcher, FlightDispatcher.FlightDispatcherEntity>, OperationalManager.IListener, IConsoleCommandProvider
    {
        [Serializable]
        public class FlightDispatcherManagerEntity : SavableObjectManagerEntity
        {
        }

        #region Fields

        /// <summary>
        /// Listeners receive the shared flight name and the kind of change; it is invoked only when
        /// set.
        /// </summary>
        public Action<string, FlightDispatcherChangeType> notifyAction;
        public FlightDispatcherManagerEntity entity => GetEntity<FlightDispatcherManagerEntity>();
        /// <summary>
        /// Keyed by the time slot's shared flight name; Get, the console commands and
        /// OperationsChanged read this map.
        /// </summary>
        private Dictionary<string, FlightDispatcher> m_dispatchersByFlightName = new Dictionary<string, FlightDispatcher>();
        /// <summary>
        /// The inbound and outbound flight-data ids of a time slot both point to the same
        /// dispatcher, so this map holds two entries per dispatcher.
        /// </summary>
        private Dictionary<ulong, FlightDispatcher> m_flightDispatcherByFlightDataId = new Dictionary<ulong, FlightDispatcher>();
        private Dictionary<ulong, FlightDispatcher> m_flightDispatcherByTimeSlotId = new Dictionary<ulong, FlightDispatcher>();
        private readonly OperationalManager m_opManager;
        #endregion

        #region Public methods

        public FlightDispatcherManager(OperationalManager operationalManager, string timeSlotsSettingsPath) : base(null)
        {
            this.m_opManager = operationalManager;
        }

        /// <summary>
        /// Adds and starts a flight without the duplicate check that TryAddNewFlight makes,
        /// starting it with an existing airliner; it always returns true.
        /// </summary>
        public bool TryAddNewFlightDebug(string flightId, AirlinerParking airlinerParking, Interval interval, Airliners.Airliner airliner)
        {
            var flightDispatcher = new FlightDispatcher(flightId, interval, airlinerParking);
            AddAndNotify(flightDispatcher, true);
            flightDispatcher.StartWithAirliner(airliner);
            return true;
        }

        /// <summary>
        /// Returns false when FlightsDataManager already holds inbound flight data under this
        /// flight id. Otherwise the dispatcher is added, listeners get Added, and it starts as new.
        /// </summary>
        public bool TryAddNewFlight(string flightId, AirlinerParking airlinerParking, Interval interval)
        {
            if (DependencyResolver.Get<FlightsDataManager>().flightsData.ContainsKey(flightId) == false)
            {
                var flightDispatcher = new FlightDispatcher(flightId, interval, airlinerParking);
                AddAndNotify(flightDispatcher, true);
                flightDispatcher.StartAsNew();
                return true;
            }
            return false;
        }

        public IEnumerable<FlightDispatcher> GetList()
        {
            return m_objects;
        }

        /// <summary>
        /// Add runs before the notification, so listeners that look the flight up by name already
        /// find it.
        /// </summary>
        public void AddAndNotify(FlightDispatcher flightDispatcher, bool notify)
        {
            Add(flightDispatcher);
            if (notify)
            {
                Notify(flightDispatcher, FlightDispatcherChangeType.Added);
            }
        }

        /// <summary>
        /// Each of the four keys must be unique across dispatchers, because Dictionary.Add throws
        /// ArgumentException when a key is already present.
        /// </summary>
        public override void Add(FlightDispatcher flightDispathcer, bool addToEntity = true)
        {
            base.Add(flightDispathcer, addToEntity);
            m_dispatchersByFlightName.Add(flightDispathcer.timeSlot.sharedFlightName, flightDispathcer);
            m_flightDispatcherByTimeSlotId.Add(flightDispathcer.timeSlot.id, flightDispathcer);
            m_flightDispatcherByFlightDataId.Add(flightDispathcer.timeSlot.inboundFlightData.id, flightDispathcer);
            m_flightDispatcherByFlightDataId.Add(flightDispathcer.timeSlot.outboundFlightData.id, flightDispathcer);
        }

        /// <summary>
        /// Clears the dispatcher's four lookup entries and then destroys it, so it must not be used
        /// after this call.
        /// </summary>
        public override void Remove(FlightDispatcher flightDispathcer)
        {
            base.Remove(flightDispathcer);
            m_dispatchersByFlightName.Remove(flightDispathcer.timeSlot.sharedFlightName);
            m_flightDispatcherByTimeSlotId.Remove(flightDispathcer.timeSlot.id);
            m_flightDispatcherByFlightDataId.Remove(flightDispathcer.timeSlot.inboundFlightData.id);
            m_flightDispatcherByFlightDataId.Remove(flightDispathcer.timeSlot.outboundFlightData.id);
            flightDispathcer.Destroy();
        }

        /// <summary>
        /// Every dispatcher is aborted before the list and lookups are emptied.
        /// </summary>
        public override void Clear()
        {
            foreach (var flightDispatcher in objects)
            {
                flightDispatcher.Abort();
            }

            base.Clear();
            m_dispatchersByFlightName.Clear();
            m_flightDispatcherByFlightDataId.Clear();
            m_flightDispatcherByTimeSlotId.Clear();
        }

        /// <summary>
        /// Notify runs after Remove, so by the time listeners hear Stopped, Get no longer returns
        /// this dispatcher.
        /// </summary>
        public void Stop(FlightDispatcher flightDispathcer)
        {
            flightDispathcer.Stop();
            Remove(flightDispathcer);
            Notify(flightDispathcer, FlightDispatcherChangeType.Stopped);
        }

        /// <summary>
        /// Same removal and notification order as Stop, without calling Stop on the dispatcher;
        /// listeners receive Finished.
        /// </summary>
        public void HasBeenDone(FlightDispatcher flightDispatcher)
        {
            Remove(flightDispatcher);
            Notify(flightDispatcher, FlightDispatcherChangeType.Finished);
        }

        private void Notify(FlightDispatcher flightDispatcher, FlightDispatcherChangeType changeType)
        {
            notifyAction?.Invoke(flightDispatcher.timeSlot.sharedFlightName, changeType);
        }

        /// <summary>
        /// Returns null rather than throwing when no dispatcher has this flight name.
        /// </summary>
        public FlightDispatcher Get(string flightName)
        {
            m_dispatchersByFlightName.TryGetValue(flightName, out var result);
            return result;
        }

        public bool TryGetByFlightDataId(ulong flightDataEntityId, out FlightDispatcher result)
        {
          return  m_flightDispatcherByFlightDataId.TryGetValue(flightDataEntityId, out result);
        }
        
        /// <summary>
        /// Logs a warning and returns null when the id is unknown; TryGetByFlightDataId does the
        /// same lookup without logging.
        /// </summary>
        public FlightDispatcher GetByFlightDataId(ulong flightDataEntityId)
        {
            if (!m_flightDispatcherByFlightDataId.TryGetValue(flightDataEntityId, out var result))
            {
                Debug.LogWarning($"Failed to find a dispatcher for flightdata");
            }
            return result;
        }

        /// <summary>
        /// Indexes directly, so an unknown time-slot id throws KeyNotFoundException;
        /// TimeSlotsManager.Loaded catches that case.
        /// </summary>
        public FlightDispatcher GetByTimeSlotId(ulong timeSlotId)
        {
            return m_flightDispatcherByTimeSlotId[timeSlotId];
        }

        public override void Loaded(SaveData saveData)
        {
            // remove all dispatchers which are initiated but wasn't started yet
            for (int i = m_objects.Count - 1; i >= 0; i--)
            {
                // Walking the list from its end keeps the index of each entry still to be checked
                // valid while RemoveAt shrinks the list.
                if (m_objects[i].entity.state == FlightDispatcher.State.None)
                {
                    RemoveAt(i);
                }
            }

            // Filtering runs first, so the base step only sees dispatchers that had left the None
            // state.
            base.Loaded(saveData);
        }

        public override void LoadGame(SaveData saveData)
        {
            base.LoadGame(saveData);
            // NewGame and LoadGame each register this manager as an OperationalManager listener;
            // PrepareToLoadGame removes that registration before the next load.
            ObserversManager<OperationalManager.IListener>.Add(this);
        }

        public override void NewGame(GameSetup gameSetup)
        {
            base.NewGame(gameSetup);
            // Set after base.NewGame, so the new empty manager entity is the one that is kept.
            base.entity = new FlightDispatcherManagerEntity();
            ObserversManager<OperationalManager.IListener>.Add(this);
        }

        public override void PrepareToLoadGame()
        {
            ObserversManager<OperationalManager.IListener>.Remove(this);
            base.PrepareToLoadGame();
        }

        protected override SavableObjectManagerEntity GetSavedEntity(SaveData saveData)
        {
            return saveData.flightDispatcherManager;
        }

        protected override void SaveEntity(SaveData saveData)
        {
            foreach (var flightDispatcher in objects)
            {
                // Each dispatcher prepares its own state before the manager entity is stored in
                // the save data.
                flightDispatcher.PrepareToSave();
            }
            saveData.flightDispatcherManager = entity;
        }

        #endregion

        #region Debug

        public void AddConsoleCommands(ConsoleInterpreter interpreter, CommandManager commandManager)
        {
            interpreter.AddGroup("Flights");
            interpreter.AddCommand("bsst", (string id, string serviceString, string stateString, string time) =>
            {
            // Service and state are parsed as enum names with the case-sensitive Enum.TryParse,
            // and a name that fails to parse ends the command with an error log.
            if (System.Enum.TryParse<ServiceType>(serviceString, out ServiceType service) == false)
            {
                Debug.LogError("Can't parse service " + serviceString);
                return;
            }

            if (System.Enum.TryParse<BaseAirlinerService.State>(stateString, out BaseAirlinerService.State state) == false)
            {
                Debug.LogError("Can't parse state " + stateString);
                return;
            }

            var timeOfDay = TimeSpan.Parse(time);
            // A span longer than 24 hours is rejected with a hint to use hh:mm.
            if (timeOfDay.TotalHours > 24)
            {
                Debug.Log($"Wrong format, {time}  use hh:mm");
                return;
            }

            // Measured from the start of today: "14:30" parses to 52200 seconds, which gives today
            // at 14:30.
            DateTime targetTime = TimeManager.Today.AddSeconds(timeOfDay.TotalSeconds);
            var command = new AddServiceTimeBlockerCommand(id, service, state, targetTime);
            // The command is executed only when the command manager's check passes.
            if (commandManager.CheckCommand(command, out CommandBlocker blocker))
            {
                commandManager.ExecuteCommand(command);
            }
            },
        "add time blocker for service state: bsst <flightid> <service> <state> <hh:mm>",
            new CompletionHandler(BSSTCompletion),
            new CompletionHandler(BSSTCompletion),
            new CompletionHandler(BSSTCompletion));

        interpreter.AddCommand("fd_panel", () => { UIController.ShowDebugPanel(this); }, "opens debug panel");
        interpreter.AddCommand("logfs", () =>
            {
                foreach (var flight in m_objects)
                {
                    // Each log line shows the inbound flight name and its inbound arrival time.
                    var flightName = flight.entity.timeSlotEntity.inboundFlightDataEntity.flightName;
                    var time = flight.entity.timeSlotEntity.inboundFlightDataEntity.arrivalTime
                        .ToShortTimeString();
                    Debug.Log($"{flightName} arrives at: {time}");
                }
            },
            "list all flights");
        interpreter.AddCommand("logfst", () =>
            {
                foreach (var flight in m_objects.Where(x => x.m_terminalOutboundService is OutboundTerminalService))
                {
                    var flightName = flight.entity.timeSlotEntity.inboundFlightDataEntity.flightName;
                    var time = flight.entity.timeSlotEntity.inboundFlightDataEntity.arrivalTime
                        .ToShortTimeString();
                    Debug.Log($"{flightName} arrives at: {time}");
                }
            },
            "list all flights which uses outbound terminal service");

        interpreter.AddCommand("logfshow", (string id, ServiceType type) =>
            {
                // Looks the flight up by shared flight name, then the dispatcher's service of the
                // given type, and logs which of the two lookups failed.
                if (m_dispatchersByFlightName.TryGetValue(id, out var dispatcher))
                {
                    if (dispatcher.services.TryGetValue(type, out var service))
                    {
                        UIController.ShowDebugWindowFor(service);
                    }
                    else
                    {
                        Debug.Log($"No service of type {type} was found for flight {id}");
                    }
                }
                else
                {
                    Debug.Log("No flight with id" + id);
                }
            },
            "Print info about flight dispatcher for specific flight");
        
        interpreter.AddCommand("logfshow_term", (string id) =>
            {   
                if (m_dispatchersByFlightName.TryGetValue(id, out var dispatcher))
                {
                    // Opens debug windows for both the outbound and the inbound terminal service
                    // of the flight.
                    UIController.ShowDebugWindowFor(dispatcher.m_terminalOutboundService);
                    UIController.ShowDebugWindowFor(dispatcher.m_terminalInboundService);
                }
                else
                {
                    Debug.Log("No flight with id" + id);
                }
            },
            "Print info about flight dispatcher for specific flight");

        interpreter.AddCommand("logfd", (string id) =>
            {
                try
                {
                    // Get returns null for an unknown name, which is logged as not found. A null
                    // id makes the dictionary lookup throw, and the catch logs that.
                    var result = Get(id);
                    Debug.Log(result != null ? result.ToString() : "dispatcher not found");
                }
                catch (Exception e)
                {
                    Debug.Log("No flight " + e);
                }
            },
            "Print info about flight dispatcher for specific flight");
        }

        /// <summary>
        /// Cancels dispatchers according to their state. Those from AirlinerTaxing up to, but not
        /// including, PassengersCall match neither branch and are left as they are.
        /// </summary>
        public void ReleaseAll()
        {
            foreach (var flightDispatcher in m_objects)
            {
                // States are compared by enum order. PassengersCall and later are cancelled outright;
                // earlier states go through CancelPreLanding when they are also before AirlinerTaxing.
                if (flightDispatcher.entity.state >= FlightDispatcher.State.PassengersCall)
                {
                    flightDispatcher.CancelInternal();
                }
                else if (flightDispatcher.entity.state < FlightDispatcher.State.AirlinerTaxing)
                {
                    bool wasRemoved;
                    flightDispatcher.CancelPreLanding(out wasRemoved);
                }
            }
        }

        /// <summary>
        /// Completes argument argIndex of bsst: index 1 offers flight names, 2 offers service type
        /// names and 3 offers service state names. Any other index offers nothing.
        /// </summary>
        private string BSSTCompletion(string[] args, int argIndex)
        {
            List<string> list = new List<string>();
            string text = args[argIndex];
            switch (argIndex)
            {
                case 1:
                    foreach (var kv in m_dispatchersByFlightName)
                    {
                        list.Add($"{kv.Key}");
                    }
                    break;
                case 2:
                    list.AddRange(Enum.GetNames(typeof(ServiceType)));
                    break;
                case 3:
                    list.AddRange(Enum.GetNames(typeof(BaseAirlinerService.State)));
                    break;
            }

            // With no candidates the result is empty. With exactly one it is that candidate,
            // whatever text was typed. With more, the interpreter's best common prefix of the
            // typed text and the candidates is returned.
            return list.Count switch
            {
                0 => "",
                1 => list.First(),
                _ => ConsoleInterpreter.BestCommonPrefix(text, list, x => x)
            };
        }

        #endregion

        #region Operation mode

        public void OperationsChanged(OperationalManager.OpInfo newInfo)
        {
            // Acts only when maxLanded is 0; any other value leaves every dispatcher alone.
            if (newInfo.maxLanded == 0)
            {
                var removedDispatchers = new List<FlightDispatcher>();
                foreach (var flightDispatcher in m_dispatchersByFlightName.Values)
                {
                    // Each dispatcher is asked to cancel its pre-landing phase, and those that
                    // report removal are collected.
                    flightDispatcher.CancelPreLanding(out var wasRemoved);
                    if (wasRemoved)
                    {
                        removedDispatchers.Add(flightDispatcher);
                    }
                }

                // Done runs after the loop, so nothing it changes in m_dispatchersByFlightName can
                // disturb the enumeration of its values.
                removedDispatchers.ForEach(x => x.Done());
            }
        }

        #endregion Operational mode
    }
}
