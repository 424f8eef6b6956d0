/*
 * Runs one flight's turnaround at an airliner parking ramp. For a new flight it creates inbound
 * and outbound flight data with one shared load, the service demand, prepared passengers and cargo
 * units, and a time slot. It then spawns the airliner when it is due and, once the airliner starts
 * descending, wires blockers between the ground services and the two terminal passenger services.
 * The airliner is sent off after every service's Done blocker has fired. Progress lives in the
 * serialized FlightDispatcherEntity, so a save is rebuilt through the entity constructor followed
 * by StartAfterLoading, and Done, Stop or Abort tear everything down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using DrateLix.Airliners;
using DrateLix.Commands;
using DrateLix.Core;
using ExtensionMethods;
using DrateLix.Game.Buildings;
using Settings;
using DrateLix.Game.Staff;
using DrateLix.Requests;
using DrateLix.Structures;
using DrateLix.Time;
using DrateLix.Utilities;
using DrateLix.Utilities.DataStructures;
using UnityEngine;
using PaxSettings = Settings.PaxFlightSettings;
using Random = DrateLix.Core.Random;

namespace DrateLix.Game
{
	public class FlightDispatcher : SavableObject
	{
		/// <summary>
		/// Cancels one ground service of a flight. Only the flight name and service type are
		/// stored, so CanBeDone and Execute each look the dispatcher and the service up again
		/// through FlightDispatcherManager.
		/// </summary>
		[Serializable]
		public class CancelServiceCommand : ICommand
		{
			private string m_flightName;
			private ServiceType m_serviceType;

			public CancelServiceCommand(string flightName, ServiceType sType) { this.m_flightName = flightName; this.m_serviceType = sType; }

			public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
			{
				// A null result means no dispatcher is registered under this name, for example
				// after the flight was stopped.
				FlightDispatcher fd = DependencyResolver.Get<FlightDispatcherManager>().Get(this.m_flightName);
				if (fd == null)
				{
					reason = new CommandBlocker(CommandBlocker.Reason.ObjectNotFound, $"dispatcher for flight {this.m_flightName} hasn't been found");
					return false;
				}

				IAirlinerService service;
				// services is filled only by SetupServices or LoadServices and emptied by
				// StopAllServices or Abort, so before the airliner starts descending this lookup
				// fails and the command is blocked with ObjectNotFound.
				if (!fd.services.TryGetValue(this.m_serviceType, out service))
				{
					reason = new CommandBlocker(CommandBlocker.Reason.ObjectNotFound, $"service with type {this.m_serviceType} hasn't been found in {this.m_flightName}");
					return false;
				}

				// The checks run in a fixed order: a service that can never be cancelled is
				// reported as WrongState even if it is already done.
				if (!service.canBeCancelled)
				{
					reason = new CommandBlocker(CommandBlocker.Reason.WrongState, $"service can't be cancelled {service}");
					return false;
				}

				if (service.GetState() == BaseAirlinerService.State.Done)
				{
					reason = new CommandBlocker(CommandBlocker.Reason.Inactive, $"service is already done {service}");
					return false;
				}

				reason = CommandBlocker.NoBlockers;
				return true;
			}

			public void Execute(IBlackBoard commandBoard)
			{
				// Repeats the lookups without checks and relies on CanBeDone having passed just
				// before; a missing dispatcher throws NullReferenceException, and a missing
				// service throws KeyNotFoundException from the dictionary indexer.
				DependencyResolver.Get<FlightDispatcherManager>().Get(this.m_flightName).services[this.m_serviceType].Cancel();
			}

			public void UpdateData(IBlackBoard commandBoard) { }
		}

		/// <summary>
		/// Cancels a whole flight. The only precondition is that a dispatcher is still registered
		/// under the name; the flight's state is not checked here, and CancelInternal handles every
		/// stage itself.
		/// </summary>
		[Serializable]
		public class CancelFlightCommand : ICommand
		{
			private string m_flightName;

			public CancelFlightCommand(string flightName) { this.m_flightName = flightName; }

			public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
			{
				FlightDispatcher fd = DependencyResolver.Get<FlightDispatcherManager>().Get(this.m_flightName);
				if (fd == null)
				{
					reason = CommandBlocker.ObjectNotFound;
					return false;
				}

				reason = CommandBlocker.NoBlockers;
				return true;
			}

			public void Execute(IBlackBoard commandBoard)
			{
				DependencyResolver.Get<FlightDispatcherManager>().Get(this.m_flightName).CancelInternal();
			}

			public void UpdateData(IBlackBoard commandBoard) { }
		}

		/// <summary>
		/// A time blocker requested through TimeBlockService before the services exist. It is kept
		/// in the entity so that it survives a save, and SetupServices applies it to the matching
		/// service state and then clears the list.
		/// </summary>
		[Serializable]
		public class DelayedTimeBlockers
		{
			public ServiceType type;
			public BaseAirlinerService.State state;
			public DateTime time;

			public DelayedTimeBlockers(ServiceType service, BaseAirlinerService.State state, DateTime dateTime) { this.type = service; this.state = state; this.time = dateTime; }
		}

		/// <summary>
		/// Pairs a runway with the traffic trip between it and the ramp. Both spawning and
		/// departure build lists of these, and GetBestRunway picks one of them.
		/// </summary>
		private struct RunwayPathInfo
		{
			public IRunway runway;
			public TrafficSystem.TripInfo runwayTripInfo;

			public RunwayPathInfo(IRunway runway, TrafficSystem.TripInfo runwayTripInfo) { this.runway = runway; this.runwayTripInfo = runwayTripInfo; }
		}

		/// <summary>
		/// Minutes between spawn retries when no arrival runway has a usable trip to the ramp;
		/// DepartureAirliner also passes this value to WaitForDeparture when no departure runway is
		/// found.
		/// </summary>
		private const int SpawnTryInterval = 5;

		/// <summary>
		/// Содержит информацию о сервисе аэропорта (об парковке самолета в конкретном слоте)
		/// </summary>
		[Serializable]
		public class FlightDispatcherEntity : SavableObjectEntity
		{
			/// <summary>
			/// Key under which FlightDispatcherManager finds this dispatcher; the cancel commands
			/// are built from it.
			/// </summary>
			public string flightId;
			/// <summary>
			/// Set by CreateEarlyPassengerServices: true only when a real inbound terminal service
			/// runs. It selects GenerateProxy instead of GeneratePax as the airliner's passenger
			/// generator, and it stops RemovePassengers from clearing inbound passengers.
			/// </summary>
			public bool useGenerateProxy;
			public TimeSlotParking.TimeSlotParkingEntity     timeSlotEntity;
			public Airliners.Airliner.AirlinerEntity  airlinerEntity;
			/// <summary>
			/// CancelInternal sets exactly one of these two flags. The ramp flag is set when the
			/// arrival blocker is missing or already completed, meaning the airliner was at the
			/// ramp.
			/// </summary>
			public bool cancelledAtRamp;
			/// <summary>
			/// Set when the flight is cancelled while the airliner is still arriving.
			/// ArrivedToParking then sends the airliner straight back out, and CheckServices does
			/// not start a second departure.
			/// </summary>
			public bool cancelledAtArrival;
			/// <summary>
			/// Done blockers of all services that are still pending. CheckServices removes each one
			/// as it fires, and when the list becomes empty the departure starts.
			/// </summary>
			public List<Blocker>                      allDoneBlockers = new List<Blocker>();
			
			/// <summary>сервисы (наземные сервисы), которых обслужил самолет</summary>
			public Dictionary<ServiceType, ServiceSerializeInfo> servicesEntities;
			public ServiceSerializeInfo outboundTerminalEntity;
			public ServiceSerializeInfo inboundTerminalEntity;
			/// <summary>
			/// Snapshot of m_jobDescriptions written by SaveServices and taken back in
			/// StartAfterLoading.
			/// </summary>
			public Dictionary<JobDescriptionKey, JobDescription> m_jobs;
			/// <summary>
			/// Sum of the airline's weights for every service that was requested; CommitStatistics
			/// divides serviceDelivered by this value to get the final rating.
			/// </summary>
			public float serviceRequested;
			/// <summary>
			/// Sum of the weighted, quality-adjusted deliveries accumulated by ServiceDelivered.
			/// </summary>
			public float serviceDelivered;
			public List<DelayedTimeBlockers> delayedTimeBlockers = new List<DelayedTimeBlockers>();
			/// <summary>
			/// Completed when the airliner starts descending; until then it holds every service at
			/// FindExecutors and the terminal services at their first states.
			/// </summary>
			public Blocker descendingBlocker;
			/// <summary>
			/// Completed when the airliner reaches the parking spot; it gates the start of Parking
			/// and of PreflightCheck.
			/// </summary>
			public Blocker arrivedBlocker;
			/// <summary>
			/// Done-state blocker of the inbound terminal service. Done is called only after both
			/// this blocker and the take-off have happened.
			/// </summary>
			public Blocker allLeftBlocker;
			/// <summary>
			/// Keyed by the LinkTool hash of a single combined service type. Each list holds the
			/// (flight id, role) pairs that should receive whatever facility is linked to the ramp
			/// under that hash; AssignLinkedFacilityPair fills it and RampLinksChanged reads it.
			/// </summary>
			public Dictionary<int, List<(ulong,FacilityRole)>> combinedTypeInfo = new Dictionary<int, List<(ulong, FacilityRole)>>();
			public float gained;
			/// <summary>
			/// Incremented on every SpawnAirliner call, including retries.
			/// </summary>
			internal int                              spawnAttempts;
			public State state;
			/// <summary>
			/// Same dictionary object as m_serviceRequests, so the demand computed for a new flight
			/// is saved with it.
			/// </summary>
			public Dictionary<ServiceType, ServiceInfo> serviceRequests = new Dictionary<ServiceType, ServiceInfo>();

			public FlightDispatcherEntity(string flightId) { this.flightId = flightId; }
		}

		[Serializable]
		public struct ServiceSerializeInfo
		{
			public string       serializableName;
			public GlobalEntity entity;
		}

		/// <summary>
		/// Demand for one service type, produced by GetServicesRequests. Service types that map to
		/// the same combined type share one amount.
		/// </summary>
		[Serializable]
		public class ServiceInfo
		{
			public int                      amount;
			public JobType              jobType;
			public bool                     isInbound;
			public bool                     isRequested;
		}
		
		/// <summary>
		/// Key of m_jobDescriptions. Equals and GetHashCode compare by value, so the new key
		/// instances built by GetJobDescription and StartAfterLoading find the entry stored earlier
		/// for the same job and flight.
		/// </summary>
		[Serializable]
		public class JobDescriptionKey
		{
			public JobType job;
			public ulong flightId;

			public override bool Equals(object obj)
			{
				JobDescriptionKey key = obj as JobDescriptionKey;
				return key != null && key.job == job && key.flightId == flightId;
			}

			public override int GetHashCode()
			{
				// Equal keys give equal hashes as Equals requires; different keys may collide, and
				// Equals then tells them apart.
				return (job.GetHashCode() ^ flightId.GetHashCode());
			}
		}

		/// <summary>
		/// The order of the members matters: StartAfterLoading compares states with &gt;= and &lt;,
		/// treating PassengersCall up to AirlinerLeaving as a flight in progress at the ramp.
		/// </summary>
		public enum State
		{
			None,
			PassengersCall,
			/// <summary>
			/// Creates the airliner
			/// </summary>
			SpawningAirliner,
			/// <summary> 
			/// sends the airliner to the runway
			/// </summary>
			AirlinerLanding,
			/// <summary>
			/// airliner is taxing to the ramp
			/// </summary>
			AirlinerTaxing,
			/// <summary>
			/// airliner is on the ramp and services are made
			/// </summary>
			AirlinerOnTheRamp,
			/// <summary>
			/// airliner is leaving.
			/// </summary>
			AirlinerLeaving,
			WaitingPassengersToLeave,
			Done
		}

		public enum PlaneState { StartDescending, ArrivedAtRamp } 
		public enum PlaneServices
		{
			Default
		}
		/// <summary>
		/// Rebuilds a service from its saved entity; m_serviceCreators maps each service's savable
		/// name to one of these.
		/// </summary>
		private delegate IAirlinerService ServiceCreator(GlobalEntity entity);

		/// <summary>
		/// Pending spawn timer; RemoveAirlinerTimer removes it from TimeManager before any new one
		/// is scheduled.
		/// </summary>
		private TimeEvent                               m_timeEvent;

		/// <summary>
		/// Backing field of the airplane property. Some methods read it directly and skip the lazy
		/// lookup done by the getter.
		/// </summary>
		private Airliners.Airliner m_airplane;

		public  TimeSlotParking                           timeSlot;
		private FlightsDataManager                        m_flightDataManager;
		private TimeSlotsManager                          m_timeSlotManager;
		private StatisticsManager                         m_statisticsManager;
		private BlockersManager                           m_blockersManager;
		private AirplanesManager                          m_airplanesManager;
		private AirlinesManager                           m_airlinesManager;
		private LockManager                               m_lockManager;
		private ContractsManager                          m_contractsManager;
		private RunwaysManager                            m_runwaysManager;
		private FlightDispatcherManager                   m_flightsDispatcherManager;
		private PassengersManager                         m_passengerManager;
		private ContainersManager                         m_containersManager;
		private AirplaneLandingTakeOffSettings            m_landingSettings;
		private FinanceManager                            m_financeManager;
		private TransferableObjectsManager                m_transferableObjectsManager;
		private FacilitiesManager                         m_facilitiesManager;
		private CommandManager                            m_commandsManager;
		private Random                                    m_random;
		private Dictionary<string, ServiceCreator>        m_serviceCreators = new Dictionary<string, ServiceCreator>();

		private FlightSettings m_flightSettings;
		private Dictionary<string, AirlineSettings> m_airlinesSettings;
		/// <summary>
		/// Minutes after the scheduled touch-down during which SpawnAirliner keeps retrying; it is
		/// also passed to Airliner.Arrival.
		/// </summary>
		private readonly int m_spawnDeadline;
		private Scheme m_serviceScheme;

		/// <summary>
		/// Filled by SetupServices for a new flight or by LoadServices after a load; the cancel
		/// command and the blocker helpers index it directly.
		/// </summary>
		public Dictionary<ServiceType, IAirlinerService> services = new Dictionary<ServiceType, IAirlinerService>();
		private Dictionary<JobDescriptionKey, JobDescription> m_jobDescriptions = new Dictionary<JobDescriptionKey, JobDescription>();

		/// <summary>
		/// Either an OutboundTerminalService or a NullService. It is created in
		/// CreateEarlyPassengerServices or LoadServices and set to null by StopAllServices.
		/// </summary>
		public StatesWithBlockers<TerminalServiceData.State> m_terminalOutboundService;

		/// <summary>
		/// Either an InboundTerminalService or a NullService; noTerminal tests which one it is.
		/// </summary>
		public StatesWithBlockers<InboundTerminalService.State> m_terminalInboundService;

		/// <summary>
		/// Shares its instance with entity.serviceRequests; filled in the new-flight constructor or
		/// taken from the entity on load.
		/// </summary>
		private Dictionary<ServiceType, ServiceInfo> m_serviceRequests;
		/// <summary>
		/// Keeps the missing-departure-runway warning to one showing per dispatcher instance; it is
		/// not saved.
		/// </summary>
		private bool m_noDepartureRunwayNotificationAlreadyShowedUp;

		public FlightDispatcherEntity entity => GetEntity<FlightDispatcherEntity>();

		/// <summary>
		/// Resolved again on every access from the parking entity stored in the time slot. It is
		/// null when that entity is missing or no parking actor with its id is registered.
		/// </summary>
		public AirlinerParking         ramp => timeSlot.entity.airlinerParkingEntity == null ? null : ActorsManager.TryGet(timeSlot.entity.airlinerParkingEntity.id, out AirlinerParking parking) ? parking : null;

		/// <summary>
		/// After a load m_airplane starts empty, so the getter looks the airliner up once by the
		/// saved entity id. The setter keeps entity.airlinerEntity in step, so the save knows which
		/// airliner belongs to the flight.
		/// </summary>
		private Airliners.Airliner airplane
		{
			get
			{
				if (m_airplane == null && entity.airlinerEntity != null)
				{
					m_airplanesManager.TryGet(entity.airlinerEntity.id, out m_airplane);
				}

				return m_airplane;
			}
			set
			{
				m_airplane = value;
				entity.airlinerEntity = value?.entity;
			}
		}

		/// <summary>
		/// Builds a new list on every call, holding only the services flagged visible.
		/// </summary>
		public List<IAirlinerService> visibleServices => services.Values.Where(s => s.isVisible).ToList();

		public FlightDispatcher(SavableObjectEntity entity) : base(entity)
		{
		}

		/// <summary>
		/// Load path. It restores the time slot from the saved entity, and the flight settings come
		/// from that slot's inbound flight data; services, blockers and terminal services are
		/// rebuilt later in StartAfterLoading.
		/// </summary>
		public FlightDispatcher(FlightDispatcherEntity entity) : base(entity)
		{
			InitManagersAndCreators();
			timeSlot = m_timeSlotManager.Get(entity.timeSlotEntity);
			m_flightSettings = timeSlot.inboundFlightData.flightSettings;
			m_spawnDeadline = m_flightSettings.spawningDeadline;
			m_serviceRequests = entity.serviceRequests;
			m_serviceScheme = CreateDefaultServiceDependencyScheme();
		}

		/// <summary>
		/// New-flight path. Flight data for both directions must be registered before
		/// PrepareUnitsForServices, which looks each flight up by id through
		/// FlightsDataManager.Get. The load is the floor of a random value from the settings'
		/// range, e.g. 137.8 becomes 137, and both directions get the same load.
		/// </summary>
		public FlightDispatcher(string flightId, Interval interval, AirlinerParking parking) : base(null)
		{
			InitManagersAndCreators();
			// Must come before any use of the entity property, which reads this savable entity.
			m_savableEntity = new FlightDispatcherEntity(flightId);
			m_flightSettings = m_flightDataManager.flightSettings[flightId];
			int load = Mathf.FloorToInt(m_random.FromRange(m_flightSettings.flightLoad));
			FlightData.FlightDataEntity inboundData = CreateFlightDataEntity(FlightData.Type.Inbound, flightId, load, interval);
			FlightData inbound = m_flightDataManager.CreateAndRegisterFlightData(flightId, inboundData);
			FlightData.FlightDataEntity outboundData = CreateFlightDataEntity(FlightData.Type.Outbound, flightId, load, interval);
			FlightData outbound = m_flightDataManager.CreateAndRegisterFlightData(flightId, outboundData);
			// The demand uses a random fraction; the static GetApproximateServiceTime passes no
			// randomizer and gets a fixed fraction instead.
			m_serviceRequests = GetServicesRequests(m_flightSettings, load, m_random); 
			entity.serviceRequests = m_serviceRequests;
			PrepareUnitsForServices(m_serviceRequests, inbound, outbound);
			timeSlot = m_timeSlotManager.CreateAndRegisterTimeSlot(inbound.entity, outbound.entity, parking.entity);
			m_spawnDeadline = m_flightSettings.spawningDeadline;
			// The flight id becomes the inbound flight name recorded in the time slot, which is
			// the value the cancel commands use to look this dispatcher up.
			entity.flightId = timeSlot.entity.inboundFlightDataEntity.flightName;
			entity.timeSlotEntity = timeSlot.entity;
			m_serviceScheme = CreateDefaultServiceDependencyScheme();
		}

		public enum TerminalOutbound
		{
			Default
		}

		public enum TerminalInbound    { Default }

        /// <summary>
        /// Short aliases that keep the dependency tables in CreateDefaultServiceDependencyScheme
        /// and SetupServices compact.
        /// </summary>
        private const ServiceType DpS = ServiceType.PaxBoarding;
        private const BaseAirlinerService.State Fd = BaseAirlinerService.State.FindExecutors;
        private const BaseAirlinerService.State Wk = BaseAirlinerService.State.Working;
        private const ServiceType Ps = ServiceType.Parking;
        private const ServiceType Hs = ServiceType.Hosting;
        private const BaseAirlinerService.State Ex = BaseAirlinerService.State.ExecutorsReady;
        private const BaseAirlinerService.State St = BaseAirlinerService.State.Starting;
        private const BaseAirlinerService.State Fn = BaseAirlinerService.State.Finishing;
        private const BaseAirlinerService.State Dn = BaseAirlinerService.State.Done;
        private const ServiceType Fr = ServiceType.Fueling;
        private const ServiceType Cs = ServiceType.Cleaning;
        private const ServiceType Rd = ServiceType.PaxDischarging;
        private const ServiceType Ld = ServiceType.CargoLoaders;
        private const ServiceType Lg = ServiceType.LuggageLoad;
        private const ServiceType Le = ServiceType.LuggageUNLoad;
        private const ServiceType Ml = ServiceType.MailLoad;
        private const ServiceType Mp = ServiceType.MailUNLoad;
        private const ServiceType Cg = ServiceType.CargoLoad;
        private const ServiceType Co = ServiceType.CargoUNLoad;
        private const ServiceType Cl = ServiceType.PreflightCheck;
        private const ServiceType Ck = ServiceType.AfterflightCheck;
        private const ServiceType Ct = ServiceType.Catering;
        private const ServiceType WC = ServiceType.WaterCartage;
        private const ServiceType LD = ServiceType.LavatoryDrainage;

        /// <summary>
        /// Builds a declarative table of dependencies. Each Block(service, state).By(other,
        /// otherState) entry says the service's state depends on the other service reaching
        /// otherState, and AddEnumSequence registers each enum pair as a service/state sequence.
        /// The result is stored in m_serviceScheme. The blockers that actually gate running
        /// services are added one by one in SetupServices, and the two tables differ, for example
        /// in the Cleaning, water and lavatory entries, so editing one does not change the other.
        /// </summary>
        private static Scheme CreateDefaultServiceDependencyScheme()
		{
			Scheme scheme = new Scheme();
			scheme.AddEnumSequence<ServiceType, BaseAirlinerService.State>();
			scheme.AddEnumSequence<TerminalOutbound, TerminalServiceData.State>();
			scheme.AddEnumSequence<TerminalInbound, InboundTerminalService.State>();
			scheme.AddEnumSequence<PlaneServices, PlaneState>();
            
            //outbound terminal
            scheme.Block(DpS, Fd).By(TerminalOutbound.Default, TerminalServiceData.State.GateWaiting);
            
            //////PAX BOARDING
            scheme.Block(DpS, Fd).By(Rd, Dn);
            
            //////PARKING
            scheme.Block(Ps, St).By(PlaneServices.Default, PlaneState.ArrivedAtRamp);
            // Parking can finish only after hosting, both passenger transfers, the cargo loaders,
            // luggage in both directions, fueling and catering are done, the outbound terminal is
            // done, and the preflight check is finishing.
            scheme.Block(Ps, Fn).By(Hs, Dn);
            scheme.Block(Ps, Fn).By(DpS, Dn);
            scheme.Block(Ps, Fn).By(Rd, Dn);
            scheme.Block(Ps, Fn).By(Ld, Dn);
            scheme.Block(Ps, Fn).By(Lg, Dn);
            scheme.Block(Ps, Fn).By(Le, Dn);
            scheme.Block(Ps, Fn).By(Fr, Dn);
            scheme.Block(Ps, Fn).By(Ct, Dn);
            scheme.Block(Ps, Fn).By(TerminalOutbound.Default, TerminalServiceData.State.Done);
            scheme.Block(Ps, Fn).By(Cl, Fn);
            //////HOSTING
            scheme.Block(Hs, Fd).By(PlaneServices.Default, PlaneState.StartDescending);
            // Hosting, fueling, the cargo loaders and catering may have executors ready only once
            // parking has started.
            scheme.Block(Hs, Ex).By(Ps, St);
            scheme.Block(Hs, Fn).By(Rd, Dn);
            scheme.Block(Hs, Fn).By(DpS, Dn);
            scheme.Block(Hs, Fn).By(TerminalOutbound.Default, TerminalServiceData.State.Done);
            
            //////Fueling
            scheme.Block(Fr, Fd).By(PlaneServices.Default, PlaneState.StartDescending);
            scheme.Block(Fr, Ex).By(Ps, St);
            // Fueling and catering start only while discharging is already working.
            scheme.Block(Fr, St).By(Rd, Wk);
            
            //////AfterflightCheck
            scheme.Block(Ck, St).By(PlaneServices.Default, PlaneState.ArrivedAtRamp);
            scheme.Block(Ck, Wk).By(Ps, St);
            
            //////PreflightCheck
            scheme.Block(Cl, Fd).By(Ck, Fn);
            scheme.Block(Cl, St).By(PlaneServices.Default, PlaneState.ArrivedAtRamp);
            scheme.Block(Cl, Wk).By(Hs, Dn);
            scheme.Block(Cl, Wk).By(DpS, Dn);
            scheme.Block(Cl, Wk).By(Rd, Dn);
            scheme.Block(Cl, Wk).By(Ld, Dn);
            scheme.Block(Cl, Wk).By(Lg, Dn);
            scheme.Block(Cl, Wk).By(Le, Dn);
            scheme.Block(Cl, Wk).By(Fr, Dn);
            scheme.Block(Cl, Wk).By(Ct, Dn);
            scheme.Block(Cl, Wk).By(TerminalOutbound.Default, TerminalServiceData.State.Done);
            
            //////PAX Boarding
            scheme.Block(DpS, Fd).By(Hs, Fd);
            scheme.Block(DpS, St).By(Hs, St);
            scheme.Block(DpS, St).By(Fr, Dn);
            
            //////PAX Discharging
            scheme.Block(Rd, St).By(Ps, St);
            scheme.Block(Rd, Fd).By(Hs, Fd);
            scheme.Block(Rd, St).By(Hs, St);
            
            //////Luggage UNLoading
            scheme.Block(Le, St).By(Ld, St);
            scheme.Block(Le, Fd).By(PlaneServices.Default, PlaneState.StartDescending);
            
            //////Luggage LOading
            scheme.Block(Lg, St).By(Ld, St);
            // Loading of luggage, mail or cargo looks for executors only once the matching unload
            // is working and the cargo loaders are looking for executors.
            scheme.Block(Lg, Fd).By(Le, Wk);
            scheme.Block(Lg, Fd).By(Ld, Fd);
            scheme.Block(Lg, Fd).By(TerminalOutbound.Default, TerminalServiceData.State.GateWaiting);

            //////Mail unload
            scheme.Block(Mp, St).By(Ld, St);
            scheme.Block(Mp, Fd).By(Ld, Fd);
            scheme.Block(Mp, Fd).By(PlaneServices.Default, PlaneState.StartDescending);

            //////Mail load
            scheme.Block(Ml, St).By(Ld, St);
            scheme.Block(Ml, Fd).By(Mp, Wk);
            scheme.Block(Ml, Fd).By(Ld, Fd);

            //////Cargo unload
            scheme.Block(Co, St).By(Ld, St);
            scheme.Block(Co, Fd).By(Ld, Fd);
            scheme.Block(Co, Fd).By(PlaneServices.Default, PlaneState.StartDescending);

            //////Cargo load
            scheme.Block(Cg, St).By(Ld, St);
            scheme.Block(Cg, Fd).By(Co, Wk);
            scheme.Block(Cg, Fd).By(Ld, Fd);
            
            //////Cargo Loaders
            scheme.Block(Ld, Fd).By(PlaneServices.Default, PlaneState.StartDescending);
            scheme.Block(Ld, Ex).By(Ps, St);
            scheme.Block(Ld, Fn).By(Lg, Dn);
            scheme.Block(Ld, Fn).By(Le, Wk);
            scheme.Block(Ld, Fn).By(Ml, Dn);
            scheme.Block(Ld, Fn).By(Mp, Wk);
            scheme.Block(Ld, Fn).By(Cg, Dn);
            scheme.Block(Ld, Fn).By(Co, Wk);
            
            //////Catering
            scheme.Block(Ct, Fd).By(PlaneServices.Default, PlaneState.StartDescending);
            scheme.Block(Ct, Ex).By(Ps, St);
            scheme.Block(Ct, St).By(Rd, Wk);
            
			return scheme;
		}

		/// <summary>
		/// Both real constructors call this first; every other member depends on these references.
		/// InitServiceCreators fills m_serviceCreators here so that LoadServices can rebuild
		/// services after a load.
		/// </summary>
		private void InitManagersAndCreators()
		{
			m_timeSlotManager = DependencyResolver.Get<TimeSlotsManager>();
			m_statisticsManager = DependencyResolver.Get<StatisticsManager>();
			m_blockersManager = DependencyResolver.Get<BlockersManager>();
			m_airplanesManager = DependencyResolver.Get<AirplanesManager>();
			m_airlinesManager = DependencyResolver.Get<AirlinesManager>();
			m_lockManager = DependencyResolver.Get<LockManager>();
			m_contractsManager = DependencyResolver.Get<ContractsManager>();
			m_runwaysManager = DependencyResolver.Get<RunwaysManager>();
			m_flightsDispatcherManager = DependencyResolver.Get<FlightDispatcherManager>();
			m_passengerManager = DependencyResolver.Get<PassengersManager>();
			m_containersManager = DependencyResolver.Get<ContainersManager>();
			m_landingSettings = DependencyResolver.Get<AirplaneLandingTakeOffSettings>();
			m_financeManager = DependencyResolver.Get<FinanceManager>();
			m_airlinesSettings = DependencyResolver.Get<AirlinesManager>().airlinesSettings;
			m_facilitiesManager = DependencyResolver.Get<FacilitiesManager>();
			m_commandsManager = DependencyResolver.Get<CommandManager>();
			m_random = DependencyResolver.Get<Random>();
			
			m_transferableObjectsManager = DependencyResolver.Get<TransferableObjectsManager>();
			m_flightDataManager = DependencyResolver.Get<FlightsDataManager>();

			InitServiceCreators();
		}

		/// <summary>
		/// Calls IncreaseUnloaded once per passenger on the boarding service when that service is a
		/// TransferService; zero or a negative count does nothing. The dictionary indexer throws
		/// when services has no PaxBoarding entry, as is the case before SetupServices.
		/// </summary>
		public void LoadedPassengers(int passengers)
		{
			TransferService transferService = services[ServiceType.PaxBoarding] as TransferService;
			if (transferService != null)
				for (int i = 0; i < passengers; i++)
					transferService.IncreaseUnloaded();
			
		}

		/// <summary>
		/// The order matters: AssignFacilities needs the ramp, the link subscription lets later
		/// relinks reassign facilities, and CreateEarlyPassengerServices moves the state on to
		/// PassengersCall and creates the descending and arrival blockers before spawning is
		/// scheduled.
		/// </summary>
		public void StartAsNew()
		{
			entity.state = State.None;
			AssignFacilities();
			ObjectLinker.Subscribe(ramp.id, RampLinksChanged);
			CreateEarlyPassengerServices();
			ScheduleSpawningAirliner();
		}
 
		public void StartWithAirliner(Airliners.Airliner airliner)
		{
			// As StartAsNew, with the airliner already there instead of spawning it. Its new entity keeps
			// the airliner's id, under which the actors registry and its traffic agent know it.
			AssignFacilities();
			ObjectLinker.Subscribe(ramp.id, RampLinksChanged);
			CreateEarlyPassengerServices();

			// The new entity starts the airliner's state and statistics fresh for this flight
			// while keeping the old id.
			airliner.entity = new Airliners.Airliner.AirlinerEntity(
				m_flightSettings.airplaneModel,
				m_flightSettings.airlineName,
				m_flightSettings.registrationNumber,
				m_flightSettings.flightName) { id = airliner.entity.id };
			
			airliner.flightDispatcher = this;
			timeSlot.airliner = airliner;

			// useGenerateProxy was set just above by CreateEarlyPassengerServices, so the
			// generator matches the inbound terminal setup.
			if (!entity.useGenerateProxy)
				airliner.PaxGenerateDelegate = GeneratePax;
			else
				airliner.PaxGenerateDelegate = GenerateProxy;
			
			airliner.entity.airlinerStatistics = CreateAirplaneStatistics(airliner);
			airliner.BroadcastMessage("InitBroadCast", SendMessageOptions.DontRequireReceiver);
			m_airplane = airliner;
			m_airplane.enabled = true;
			// Occupancy is keyed by the inbound flight data id, the same id that ReleaseParking
			// and CancelPreLanding check before releasing.
			ramp.Occupy(timeSlot.inboundFlightData.id);
			ramp.SetAirliner(airliner);
		}

		/// <summary>
		/// Restores a flight from a save. Blocker handlers are attached again first, then services
		/// are rebuilt from their snapshots, then job descriptions are restored. A flight waiting
		/// for passengers to leave has no airliner left, so it only needs the allLeftBlocker
		/// handler that LoadBlockers attached. Without an airliner, spawning is scheduled again,
		/// which spawns at once if the spawn time has already passed.
		/// </summary>
		public override void StartAfterLoading()
		{
			base.StartAfterLoading();

			LoadBlockers();
			LoadServices();

			if (entity.m_jobs != null)
			{
				m_jobDescriptions = entity.m_jobs;
			}
			else
			{
				m_jobDescriptions = new Dictionary<JobDescriptionKey, JobDescription>();
			}

			// Saves older than the checked version kept a separate job description inside each
			// terminal service. For each direction, an entry already present under the same key
			// replaces the service's copy, and otherwise the service's copy is registered. Either
			// way the terminal service and the transfer services of that flight end up sharing one
			// JobDescription.
			if (!noTerminal && Global.saveVersion.LessThan(1, 0, 0, 264))
			{
				JobDescriptionKey outPaxTiemslotKey = new JobDescriptionKey()
				                                      {
					                                      job = JobType.CreateJobType(RegularJobs.TransferPassengers),
					                                      flightId = timeSlot.outboundFlightData.id,
				                                      };
				JobDescription outboundJobDesc = (m_terminalOutboundService as OutboundTerminalService).m_jobDescription;
				if (m_jobDescriptions.TryGetValue(outPaxTiemslotKey, out var jobDescription))
					(m_terminalOutboundService as OutboundTerminalService).m_jobDescription = jobDescription;
				else
					m_jobDescriptions.Add(outPaxTiemslotKey, outboundJobDesc);
				
				JobDescriptionKey inPaxTiemslotKey = new JobDescriptionKey()
				                   {
					                   job = JobType.CreateJobType(RegularJobs.TransferPassengers),
					                   flightId = timeSlot.inboundFlightData.id,
				                   };
				JobDescription inboundJobDesc = (m_terminalInboundService as InboundTerminalService).m_data.jobDescription;
				if (m_jobDescriptions.TryGetValue(inPaxTiemslotKey, out jobDescription))
					(m_terminalInboundService as InboundTerminalService).m_data.jobDescription = jobDescription;
				else
					m_jobDescriptions.Add(inPaxTiemslotKey, inboundJobDesc);
			}

			if (entity.state == State.WaitingPassengersToLeave)
			{
				return;
			}

			if (airplane == null)
			{
				ScheduleSpawningAirliner();
			}
			else
			{
				airplane.flightDispatcher = this;

				if (!entity.useGenerateProxy)
					airplane.PaxGenerateDelegate = GeneratePax;
				else
					airplane.PaxGenerateDelegate = GenerateProxy;
			}

			// Ramp link changes matter only while the flight holds the ramp, so the subscription
			// is restored just for those states.
			if (entity.state >= State.PassengersCall && entity.state < State.WaitingPassengersToLeave && ramp != null)
			{
				ObjectLinker.Subscribe(ramp.id, RampLinksChanged);
			}
		}

		/// <summary>
		/// Must run before the entity is serialized: services and terminal services hold their
		/// state in memory, and SaveServices copies it into the entity.
		/// </summary>
		public void PrepareToSave()
		{
			SaveServices();
			
		}

		/// <summary>
		/// Releases the time slot and any pending spawn timer along with the object.
		/// </summary>
		protected override void OnDestroy()
		{
			base.OnDestroy();
			m_timeSlotManager.Remove(timeSlot);
			RemoveAirlinerTimer();
		}

		/// <summary>
		/// Cancellation runs in two phases. All services first get PrepareToCancel, then their Done
		/// handlers are detached, then they are cancelled, so Done blockers firing during
		/// cancellation cannot reach CheckServices and start a second departure. The allLeftBlocker
		/// handler is detached as well, so Done is not triggered through it. The loops run over a
		/// copied list rather than over the dictionary itself.
		/// </summary>
		internal void CancelInternal()
		{
			ObjectLinker.Unsubscribe(this.timeSlot.entity.airlinerParkingEntity.id, RampLinksChanged);
			// arrivedBlocker is set to null by ArrivedToParking, so null or completed means the
			// airliner already reached the ramp. For example, a cancel during landing finds the
			// blocker pending and sets cancelledAtArrival, and ArrivedToParking later sends the
			// airliner back out.
			if (entity.arrivedBlocker == null || entity.arrivedBlocker.completed)
			{
				entity.cancelledAtRamp = true;
			}
			else
			{
				entity.cancelledAtArrival = true;
			}

			if (entity.allLeftBlocker != null)
			{
				entity.allLeftBlocker.StatusChangedEvent -= OnReleaseFlightDispatcher;
			}

			m_terminalInboundService.PrepareToCancel();
			m_terminalOutboundService.PrepareToCancel();

			List<IAirlinerService> cancellingServices = new List<IAirlinerService>(services.Values);
			

			foreach (IAirlinerService service in cancellingServices)
			{
				if (!service.done && !service.cancelled)
				{
					service.PrepareToCancel();
				}
			}

			foreach (Blocker blocker in entity.allDoneBlockers)
			{
				blocker.StatusChangedEvent -= CheckServices;
			}
			
			m_terminalInboundService.Cancel();
			m_terminalOutboundService.Cancel();
			foreach (IAirlinerService service in cancellingServices)
			{
				if (!service.done && !service.cancelled)
				{
					service.Cancel();
				}
			}

			// An airliner still on its way to the spot gives up its reserved path before
			// DepartureAirliner routes it to a departure runway.
			if (airplane != null && (airplane.entity.state == Airliners.Airliner.State.WaitForRunwayArrival
				|| airplane.entity.state == Airliners.Airliner.State.Landing
				|| airplane.entity.state == Airliners.Airliner.State.GoToExitRunwayPoint
				|| airplane.entity.state == Airliners.Airliner.State.GoToParkingPoint))
			{
				airplane.FreePath();
			}
			// With no airliner spawned yet, DepartureAirliner only unassigns facilities and
			// records the flight as served.
			DepartureAirliner();
		}

		/// <summary>
		/// Goes through the command manager, which runs CancelFlightCommand; the command ends in
		/// CancelInternal.
		/// </summary>
		public void CancelFlight()
		{
			CancelFlightCommand command = new CancelFlightCommand(entity.flightId);
			m_commandsManager.CheckAndExecute(command);
		}

		/// <summary>
		/// Succeeds only when no airliner exists or it is still waiting for runway arrival. In that
		/// case the ramp occupancy held for this flight is released, the airliner is detached from
		/// the time slot and the ramp, and it is destroyed. When cancelled is false nothing is
		/// changed.
		/// </summary>
		public void CancelPreLanding(out bool cancelled)
		{
			cancelled = m_airplane == null || m_airplane.entity.state == Airliners.Airliner.State.WaitForRunwayArrival;

			if (cancelled)
			{
				if (ramp != null)
				{
					ObjectLinker.Unsubscribe(ramp.id, RampLinksChanged);
					if (ramp.IsOccupiedBy(timeSlot.inboundFlightData.id))
					{
						ramp.Release(timeSlot.inboundFlightData.id);
					}
				}
				if (m_airplane != null)
				{
					timeSlot.airliner = null;

					m_airplane.FreePath();
					if (ramp.airliner == m_airplane)
					{
						ramp.SetAirliner(null);
					}

					m_airplane.LeaveUnarrived();
					m_airplanesManager.DestroyAndRemove(m_airplane, false);
				}
			}
		}

		/// <summary>
		/// The spawn time is the scheduled touch-down minus the flying time for the airplane type,
		/// in minutes. For example, touch-down at 14:00 with 12 minutes gives 13:48; if that moment
		/// has already passed, the airliner is spawned at once.
		/// </summary>
		private void ScheduleSpawningAirliner()
		{
			RemoveAirlinerTimer();
			string airplaneSettingsId = timeSlot.inboundFlightData.flightSettings.airplaneModel;
			AirplaneSettings.AirplaneType airplaneType = m_airplanesManager.airplanesSettings[airplaneSettingsId].airplaneType;
			float flyTime = m_landingSettings.TimeForTouchDown(airplaneType);
			DateTime time = timeSlot.touchDownTime.AddMinutes(-flyTime);

			if (time > TimeManager.Now)
			{
				m_timeEvent = new TimeEvent(time, null, SpawnAirliner);
				TimeManager.AddTimeEvent(m_timeEvent);
			}
			else
			{
				SpawnAirliner();
			}
		}

		private void DelaySpawningAirliner(float minutes)
		{
		}

		/// <summary>
		/// Reached from the timer or directly. Without a ramp the flight is cancelled and reported
		/// with a rating of 0. Otherwise it collects the working arrival runways whose trip to the
		/// ramp is available, but only if the ramp can take a new airliner for this flight, and
		/// lands on the best of them. With no runway it retries every SpawnTryInterval minutes
		/// until touch-down plus the deadline; with touch-down at 10:00 and a 30-minute deadline,
		/// retries stop after 10:30 and the flight is dropped.
		/// </summary>
		private void SpawnAirliner(TimeEvent timeEvent = null)
		{
			if (this.ramp == null)
			{
				this.CancelInternal();
				this.m_contractsManager.archivarius.FlightCanceled(this.m_flightSettings.flightId, 0f);
				this.m_flightsDispatcherManager.Stop(this);
				return;
			}

			entity.state = State.SpawningAirliner;
			entity.spawnAttempts++;

			bool gotRunway = false;
			List<RunwayPathInfo> suitableRunways = new List<RunwayPathInfo>();
			if (ramp.IsAvailableForNewAirliner(timeSlot.inboundFlightData.id))
			{
				AirplaneSettings airplaneSettings = m_airplanesManager.airplanesSettings[timeSlot.inboundFlightData.flightSettings.airplaneModel];
				AirplaneSettings.AirplaneType airplaneType = airplaneSettings.airplaneType;
				Airliners.Airliner prefab = m_airplanesManager.GetPrefab(airplaneSettings.prefab);
				foreach (IRunway item in m_runwaysManager.GetWorkingForPlaneType(NewRunWay.Direction.Arrival, airplaneType))
				{
					TrafficSystem.TripInfo runwayPath = FlightDispatcherUtils.GetTripToParking(item, airplaneType, ramp, prefab);
					
					if (runwayPath.trip != null && runwayPath.trip.isAvailable)
					{
						suitableRunways.Add(new RunwayPathInfo(item, runwayPath));
					}
				}
			}

			gotRunway = suitableRunways.Count > 0;
			// Read before any airliner is assigned. The ramp is occupied even when no runway was
			// found, so it stays held for this flight during retries and is released in the
			// give-up branch.
			bool rampVacant = !ramp.IsOccupied();
			if (gotRunway)
			{
				entity.state = State.AirlinerLanding;
				RunwayPathInfo runwayPathInfo = GetBestRunway(suitableRunways);
				
				Airliners.Airliner.AirlinerEntity airlinerEntity = new Airliners.Airliner.AirlinerEntity(
					m_flightSettings.airplaneModel,
					m_flightSettings.airlineName,
					m_flightSettings.registrationNumber,
					m_flightSettings.flightName);

				airplane = m_airplanesManager.CreateAirliner(airlinerEntity);
				airplane.entity.airlinerStatistics = CreateAirplaneStatistics(airplane);
				airplane.flightDispatcher = this;
				timeSlot.airliner = airplane;
				if (!this.entity.useGenerateProxy)
					airplane.PaxGenerateDelegate = GeneratePax;
				else
					airplane.PaxGenerateDelegate = GenerateProxy;
				ramp.SetAirliner(m_airplane);

				m_airplane.Arrival(m_spawnDeadline, runwayPathInfo.runway, runwayPathInfo.runwayTripInfo);
			}
			if (rampVacant)
			{
				ramp.Occupy(timeSlot.inboundFlightData.id);
			}

			if (!gotRunway)
			{
				// The give-up branch unassigns facilities, reports the cancellation, stops the
				// dispatcher and releases the ramp if this flight holds it.
				if (TimeManager.Now < timeSlot.touchDownTime.AddMinutes(m_spawnDeadline))
				{
					RemoveAirlinerTimer();
					m_timeEvent = new TimeEvent(TimeManager.Now.AddMinutes(SpawnTryInterval), null, SpawnAirliner);
					TimeManager.AddTimeEvent(m_timeEvent);
				}
				else
				{
					ObjectLinker.Unsubscribe(ramp.id, RampLinksChanged);
					m_facilitiesManager.UnassignAllFor(timeSlot.outboundFlightData.id);
					m_facilitiesManager.UnassignAllFor(timeSlot.inboundFlightData.id);
					m_contractsManager.archivarius.FlightCanceled(m_flightSettings.flightId, 0f);
					m_flightsDispatcherManager.Stop(this);
					if (ramp.IsOccupiedBy(timeSlot.inboundFlightData.id))
					{
						ramp.Release(timeSlot.inboundFlightData.id);
					}
				}
			}
		}

		/// <summary>
		/// Picks the runway with the smallest combined inbound plus outbound count; for example a
		/// runway with 2+1=3 loses to one with 0+2=2. OrderBy is stable, so ties keep list order.
		/// An empty list yields a default struct with a null runway, which is why both callers
		/// check Count first.
		/// </summary>
		private RunwayPathInfo GetBestRunway(List<RunwayPathInfo> suitableRunways)
		{
			return suitableRunways.OrderBy(x => x.runway.currentInbound + x.runway.currentOutbound).FirstOrDefault();
		}

		/// <summary>
		/// Reports the cancellation with the airliner's current rating, stops the dispatcher and
		/// then tries CancelPreLanding. It reads m_airplane directly, so an airliner must exist
		/// when this is called.
		/// </summary>
		public void WaitDeadlineCame()
		{
			float rating = m_airplane.GetAssessmentRating();
			m_contractsManager.archivarius.FlightCanceled(m_flightSettings.flightId, rating);
			m_flightsDispatcherManager.Stop(this);
			CancelPreLanding(out var cancelled);
		}

		/// <summary>
		/// Services are created before the descending blocker is completed. SetupServices attaches
		/// this blocker to every service's FindExecutors state, so all services stay held until
		/// this moment. It is set to null afterwards so that Abort does not remove it.
		/// </summary>
		public void AirlinerStartedDescending()
		{
			entity.state = State.AirlinerLanding;
			SetupServices();
			m_blockersManager.Complete(entity.descendingBlocker);
			entity.descendingBlocker = null;
		}

		public void StartedTaxing()
		{
			entity.state = State.AirlinerTaxing;
			FlightSettings settings = timeSlot.inboundFlightData.flightSettings;
			m_contractsManager.archivarius.FlightArrived(settings.flightId);
		}

		/// <summary>
		/// The delay counts from the later of the scheduled outbound arrival and the actual ramp
		/// arrival, minus the turnaround time. For example, scheduled 10:00, actual 10:10,
		/// departure 11:05 and a 45-minute turnaround give 55 - 45 = 10 minutes; negative values
		/// are clamped to 0 before the floor.
		/// </summary>
		public void LeftTheRamp()
		{
			FlightSettings settings = timeSlot.inboundFlightData.flightSettings;
			int passengers = 0;
			if (m_passengerManager.passengersEntities.TryGetValue(timeSlot.outboundFlightData.entity.id, out List<Passenger.PassengersEntity> pax))
			{
				passengers = pax.Count;
			}
			m_statisticsManager.PassengersServed(FlightData.Type.Outbound, passengers);
			float assessedRating = m_airplane.GetAssessmentRating();
			DateTime arrivalDateTime = timeSlot.outboundFlightData.arrivalTime > m_airplane.entity.arrivedOnRampTime 
				                                                                ? timeSlot.outboundFlightData.arrivalTime 
				                                                                : m_airplane.entity.arrivedOnRampTime;
			TimeSpan delay = m_airplane.entity.depaturedFromRampTime - arrivalDateTime - TimeSpan.FromMinutes(timeSlot.inboundFlightData.flightSettings.turnAroundTime);
			int intDelay = Mathf.FloorToInt(Mathf.Max(0, (float)(delay.TotalMinutes)));
			m_contractsManager.archivarius.FlightServed(settings.flightId, intDelay, assessedRating, entity.gained, services.Values.ToList());
		}

		/// <summary>
		/// Books the landing fee and the landing statistic, then completes arrivedBlocker, which
		/// releases the start of Parking and PreflightCheck. A flight cancelled during arrival is
		/// sent away at once.
		/// </summary>
		public void ArrivedToParking()
		{
			entity.state = State.AirlinerOnTheRamp;
			float fee = FlightSettings.GetLandingFee(m_airplanesManager.airplanesSettings[m_flightSettings.airplaneModel].airplaneType);
			m_financeManager.AddFunds(fee, FinanceManager.IncomeCategory.AirplanesHandling, LocalizationManager.GetLocalized("LANDING_FEE_INCOME_STRING"));
			m_statisticsManager.AirplaneLanded(m_flightSettings.flightId, m_flightSettings.airlineName);
			if (entity.arrivedBlocker != null)
			{
				m_blockersManager.Complete(entity.arrivedBlocker);
				entity.arrivedBlocker = null;
			}
			if (entity.cancelledAtArrival)
			{
				DepartureAirliner();
			}
		}

		/// <summary>
		/// After take-off the airliner is destroyed and the statistics are committed. If every
		/// passenger has already left, or there is no allLeftBlocker, the flight finishes here;
		/// otherwise OnReleaseFlightDispatcher calls Done when the inbound terminal service
		/// completes.
		/// </summary>
		public void AirlinerTookOff()
		{
			entity.state = State.WaitingPassengersToLeave;
			
			m_airplanesManager.DestroyAndRemove(m_airplane, false);
			timeSlot.airliner = null;
			CommitStatistics();

			if (entity.allLeftBlocker == null || entity.allLeftBlocker.completed)
			{
				Done();
			}
		}

		/// <summary>
		/// Passenger counts come from the passengers prepared for each flight at this moment, and a
		/// flight with none counts as 0. sta and std are stored as offsets from the start of the
		/// current day.
		/// </summary>
		private AirplaneStatistics CreateAirplaneStatistics(Airliners.Airliner airliner)
		{
			int days = TimeManager.DaysSinceBeginning();
			int inboundPaxes = 0, outboundPaxes = 0;
			if (m_passengerManager.passengersEntities.TryGetValue(timeSlot.inboundFlightData.entity.id, out var pax))
			{
				inboundPaxes = pax.Count;
			}
			if (m_passengerManager.passengersEntities.TryGetValue(timeSlot.outboundFlightData.entity.id, out pax))
			{
				outboundPaxes = pax.Count;
			}

			return new AirplaneStatistics(
				airliner.entity.id,
				airliner.airplaneSettings.model,
				timeSlot.inboundFlightData.settingsId, days)
				{
					sta = timeSlot.inboundFlightData.arrivalTime - TimeManager.Today,
					std = timeSlot.outboundFlightData.std - TimeManager.Today,
					inboundPaxes = inboundPaxes,
					outboundEstimated = outboundPaxes
				};
		}

		/// <summary>
		/// Passenger generator handed to the airliner. Each call takes the next prepared inbound
		/// passenger, places it at lastPoint, registers its luggage object only when that luggage
		/// is cabin luggage, marks the passenger as spawned and creates the passenger actor.
		/// </summary>
		private GameObject GeneratePax(FacilityWithSlots a, Vector3 lastPoint)
		{
			ulong flightId = timeSlot.inboundFlightData.entity.id;
			Passenger.PassengersEntity entity = m_passengerManager.GetNextPassengerEntity(flightId);
			entity.localPosition   = lastPoint;
			if (entity.luggageEntity != null && entity.luggageEntity.isCabin)
			{
				m_transferableObjectsManager.CreateAndRegister(entity.luggageEntity);
			}
			m_passengerManager.SpawnedPassenger(flightId, entity);
			Passenger passenger = m_passengerManager.CreateAndRegister(entity);
			passenger.flightData = DependencyResolver.Get<FlightsDataManager>().Get(flightId);

			return passenger.gameObject;
		}

		/// <summary>
		/// Used when an inbound terminal service exists: the ramp's dummy load actor supplies the
		/// object instead of a real passenger.
		/// </summary>
		private GameObject GenerateProxy(FacilityWithSlots x, Vector3 position)
		{
			GameObject gameObject = this.ramp.m_dummyPaxLoadActor.UnloadActor(x);
			gameObject.transform.localPosition = position;
			return gameObject;
		}

		/// <summary>
		/// Outbound passengers still present are rated before they are removed. Inbound passengers
		/// are cleared only in GeneratePax mode, since proxy mode does not create them at the ramp.
		/// </summary>
		private void RemovePassengers()
		{
			List<Passenger> pax = m_passengerManager.GetPassengersForFlight(timeSlot.outboundFlightData.entity.id);
			if (pax != null)
			{
				foreach (Passenger passenger in pax)
				{
					passenger.AssessRating();
				}

				m_passengerManager.RemoveAllPassengersForFlight(timeSlot.outboundFlightData.entity.id);
			}
			if (!entity.useGenerateProxy)
				m_passengerManager.RemoveAllPassengersForFlight(timeSlot.inboundFlightData.entity.id);
		}

		/// <summary>
		/// Removes the pending spawn event so that it cannot fire after a reschedule or after the
		/// dispatcher is gone.
		/// </summary>
		private void RemoveAirlinerTimer()
		{
			if (m_timeEvent != null)
			{
				TimeManager.RemoveTimeEvent(m_timeEvent);
				m_timeEvent = null;
			}
		}

		private void RemoveAllLuggage()
		{
			m_transferableObjectsManager.RemoveAllFor(timeSlot.inboundFlightData.id, false);
			m_transferableObjectsManager.RemoveAllFor(timeSlot.outboundFlightData.id, false);
			m_containersManager.RemoveAllFor(timeSlot.inboundFlightData.id);
			m_containersManager.RemoveAllFor(timeSlot.outboundFlightData.id);
		}

		/// <summary>
		/// Normal end of a flight. It reports to the manager first, then removes flight data,
		/// luggage and passengers, then detaches the allLeftBlocker handler and cancels every
		/// service and both terminal services.
		/// </summary>
		public void Done()
		{
			m_flightsDispatcherManager.HasBeenDone(this);
			m_flightDataManager.Remove(timeSlot.inboundFlightData);
			m_flightDataManager.Remove(timeSlot.outboundFlightData);
			RemoveAllLuggage();
			RemovePassengers();
			if (entity.allLeftBlocker != null)
			{
				entity.allLeftBlocker.StatusChangedEvent -= OnReleaseFlightDispatcher;
			}
			StopAllServices();
		}

		/// <summary>
		/// Removes the still-pending descending and arrival blockers from the blocker manager, then
		/// aborts every service in two passes and clears the dictionary. The terminal services are
		/// left untouched here.
		/// </summary>
		public void Abort()
		{
			if (entity.arrivedBlocker != null && !entity.arrivedBlocker.completed)
				m_blockersManager.RemoveById(entity.arrivedBlocker.id);
			if (entity.descendingBlocker != null && !entity.descendingBlocker.completed)
				m_blockersManager.RemoveById(entity.descendingBlocker.id);
			foreach (var airlinerService in services.Values)
				airlinerService.PrepareToCancel();
			foreach (var airlinerService in services.Values)
				airlinerService.Abort();
			services.Clear();
		}
		
		/// <summary>
		/// Unlike Done, flight data is removed only if it is still registered, so Stop also works
		/// when it runs after Done or before anything was removed.
		/// </summary>
		public void Stop()
		{
			RemoveAllLuggage();
			RemovePassengers();
			m_flightDataManager.RemoveIfContains(timeSlot.inboundFlightData);
			m_flightDataManager.RemoveIfContains(timeSlot.outboundFlightData);
			RemoveAirlinerTimer();
			StopAllServices();
		}

		/// <summary>
		/// The same two-phase cancel as CancelInternal: every service gets PrepareToCancel before
		/// any is cancelled. Both terminal services are set to null afterwards, so a later
		/// SaveServices logs an error and stores empty names, and LoadServices then creates empty
		/// NullServices in their place.
		/// </summary>
		private void StopAllServices()
		{
			foreach (IAirlinerService airlinerService in services.Values)
			{
				airlinerService.PrepareToCancel();
			}

			foreach (IAirlinerService airlinerService in services.Values)
			{
				airlinerService.Cancel();
			}
			services.Clear();
			m_terminalInboundService.PrepareToCancel();
			m_terminalOutboundService.PrepareToCancel();
			m_terminalInboundService.Cancel();
			m_terminalInboundService = null;
			m_terminalOutboundService.Cancel();
			m_terminalOutboundService = null;
		}

		/// <summary>
		/// Frees the flight's facilities and ramp subscription, then tries to send the airliner to
		/// a departure runway. landedHere ends up true when there is no ramp or no airliner, or
		/// when a departure trip was found; only then are the ramp's dummy passengers cleared and
		/// the flight counted as served. Otherwise the airliner is told to wait and the runway
		/// warning is shown once.
		/// </summary>
		public void DepartureAirliner()
		{
			bool landedHere = false;
			m_facilitiesManager.UnassignAllFor(timeSlot.outboundFlightData.id);
			m_facilitiesManager.UnassignAllFor(timeSlot.inboundFlightData.id);
			if (ramp != null)
			{
				ObjectLinker.Unsubscribe(ramp.id, RampLinksChanged);
			}

			landedHere = ramp == null || airplane == null;

			if (!landedHere)
			{
				entity.state = State.AirlinerLeaving;
				var departureRunways = m_runwaysManager.GetWorkingForPlaneType(DrateLix.Game.Buildings.NewRunWay.Direction.Departure, m_airplane.airplaneSettings.airplaneType);
				List<RunwayPathInfo> suitableRunways = new List<RunwayPathInfo>();

				foreach (var item in departureRunways)
				{
					TrafficSystem.TripInfo runwayPath = FlightDispatcherUtils.GetTripToRunway(item, ramp, airplane);
					// Unlike arrival, a departure trip is accepted as soon as one exists, without
					// checking isAvailable.
					if (runwayPath.trip != null)
					{
						suitableRunways.Add(new RunwayPathInfo(item, runwayPath));
					}
				}

				if (suitableRunways.Count > 0)
				{
					RunwayPathInfo runwayPathInfo = GetBestRunway(suitableRunways);

					landedHere = true;
					// The ramp is released before Departure is called, and LeftTheRamp runs after
					// it, reading the departure time recorded on the airliner.
					ReleaseParking();
					m_airplane.Departure(runwayPathInfo.runway, runwayPathInfo.runwayTripInfo);

					LeftTheRamp();
				}
				else if (!m_noDepartureRunwayNotificationAlreadyShowedUp)
				{
					m_noDepartureRunwayNotificationAlreadyShowedUp = true;
					NotificationManager.ShowWarning(NotificationData.Type.Flight, m_flightSettings.flightId,
						String.Format(LocalizationManager.GetLocalized("NO_RUNWAY_FOR_DEPARTURE"),
							m_airplane.airplaneSettings.airplaneType));
				}
			}

			if (landedHere)
			{
				if (ramp != null)
				{
					ramp.m_dummyPaxLoadActor.Clear();
				}
				var id = timeSlot.inboundFlightData.settingsId;
				var name = timeSlot.inboundFlightData.flightSettings.airlineName;
				DependencyResolver.Get<StatisticsManager>().AirplaneServed(id, name);
			}
			else
			{
				m_airplane.WaitForDeparture(SpawnTryInterval);
			}
		}

		/// <summary>
		/// Clears the ramp's airliner only if it is this flight's airliner, and releases occupancy
		/// only if this flight holds it, so another flight's claim on the ramp is left alone.
		/// </summary>
		private void ReleaseParking()
		{
			if (ramp != null)
			{
				if (ramp.airliner == m_airplane)
				{
					ramp.SetAirliner(null);
				}

				if (ramp.IsOccupiedBy(timeSlot.inboundFlightData.id))
				{
					ramp.Release(timeSlot.inboundFlightData.id);
				}
			}
			else
			{
				Debug.LogWarning("Airliner parking is null");
			}

		}

		/// <summary>
		/// The keys must match the savableName each service writes in SaveServices, since
		/// LoadServices picks the creator by that name. A TransferService additionally gets Loaded
		/// with its entity.
		/// </summary>
		private void InitServiceCreators()
		{
			m_serviceCreators.Add("SimpleService", (e) => new SimpleService(e, m_blockersManager));
			m_serviceCreators.Add("NonBlockableService", (e) => new NonBlockableService(e, m_blockersManager));
			m_serviceCreators.Add("HostingService", (e) => new HostingService(e, m_blockersManager));
			m_serviceCreators.Add("ParkingService", (e) => new ParkingService(e, m_blockersManager));
			m_serviceCreators.Add("SimpleHostingService", (e) => new SimpleHostingService(e, m_blockersManager));
			m_serviceCreators.Add("TransferService", e =>
			                                         {
				                                         TransferService t = new TransferService(e, m_blockersManager);
				                                         t.Loaded(e);
				                                         return t;
			                                         });
		}

		/// <summary>
		/// A service counts as needed when it is implemented and its combined type is among the
		/// flight's desired services. Whether the airplane type can actually get it affects only
		/// the optional warning, never the result.
		/// </summary>
		private bool NeedService(ServiceType type, bool notify = false)
		{
			CombinedServiceType combinedServiceType = ServicesManager.GetCombined(type);
			bool serviceInPlan = Global.IsImplemented(type) && m_flightSettings.desiredServices.Contains(combinedServiceType);
			AirplaneSettings.AirplaneType airplaneType = m_airplanesManager.airplanesSettings
			                                                               [m_flightSettings.airplaneModel]
				                                           .airplaneType;
			if (serviceInPlan && !ServicesManager.IsServiceAvailable(type, airplaneType).Item1)
			{
				if (notify && m_lockManager.IsItemAvailable("NotificationServiceUnavailable", type.ToString()))
				{
					NotificationManager.ShowWarning(
						NotificationData.Type.Business,
						LocalizationManager.GetLocalized("SERVICE_AVAILABILITY_NOTIFICATION_CAPTION"),
						string.Format(LocalizationManager.GetLocalized("REQUIREMENTS_ARENT_MET_FOR_SERVICE"), type.ToString()));
				}
			}
			return serviceInPlan;
		}

		/// <summary>
		/// Sets up the passenger side before the airliner exists. Each terminal service is a real
		/// one only when its feature toggle is on and the outbound passenger load facility is
		/// neither missing nor a PAXFacilityJob; otherwise it is a NullService. Both services are
		/// then held by the descending blocker, and the inbound Done blocker becomes
		/// allLeftBlocker.
		/// </summary>
		private void CreateEarlyPassengerServices()
		{
			entity.state = State.PassengersCall;
			entity.descendingBlocker = m_blockersManager.CreateBlocker();
			entity.arrivedBlocker = m_blockersManager.CreateBlocker();
			ILoadFacility_New facility = m_facilitiesManager.GetAssignedFacility(timeSlot.outboundFlightData.id, FacilityRole.Load, RegularJobs.TransferPassengers);
			bool assignedByTerminal = facility == null || facility.facilityJob is PAXFacilityJob;

			PaxTimingSettings paxTimings = m_flightSettings.paxTimingSettings;

			if (NeedService(ServiceType.PaxBoarding))
			{
				ulong id = timeSlot.outboundFlightData.entity.id;

				// skipping this step when there's no PIT of outbound terminal, so LUV wouldn't service passengers from legacy save
				// (this step assigned by default)
				if (!Global.featureToggles.HasFlag(Global.FeatureToggle.UseOutTerminalService) | assignedByTerminal)
				{
					m_terminalOutboundService = new NullService<TerminalServiceData.State>(m_blockersManager);
				}
				else
				{
					int amount = m_serviceRequests[ServiceType.PaxBoarding].amount;
					JobDescription jobDescription = GetJobDescription(RegularJobs.TransferPassengers, amount, timeSlot.outboundFlightData.id);
					DateTime std = timeSlot.outboundFlightData.std;
					DateTime shiftedNow = TimeManager.Now.AddMinutes(paxTimings.startShift);
					// Boarding starts at the later of the departure time and now plus startShift.
					// For example, with departure at 12:00 and a 30-minute shift, at 11:00 it
					// gives 12:00 and at 11:45 it gives 12:15.
					DateTime startTime = std > shiftedNow ? std : shiftedNow;
					m_terminalOutboundService = new OutboundTerminalService(id, jobDescription, startTime, paxTimings, m_blockersManager);
				}

			}
			else
			{
				m_terminalOutboundService = new NullService<TerminalServiceData.State>(m_blockersManager);
			}

			if (NeedService(ServiceType.PaxDischarging))
			{
				ulong id = timeSlot.inboundFlightData.entity.id;
				// skipping this step when there's no PIT of inbound terminal, so LUV will service passengers from legacy save
				// (this step assigned manually)
				if (!Global.featureToggles.HasFlag(Global.FeatureToggle.UseInTerminalService) | assignedByTerminal)
				{
					this.entity.useGenerateProxy = false;
					m_terminalInboundService = new NullService<InboundTerminalService.State>(m_blockersManager);
				}
				else
				{
					this.entity.useGenerateProxy = true;
					int amount = m_serviceRequests[ServiceType.PaxDischarging].amount;
					JobDescription jobDescription = GetJobDescription(RegularJobs.TransferPassengers, amount, timeSlot.inboundFlightData.id);
					m_terminalInboundService = new InboundTerminalService(id, ramp, jobDescription, paxTimings, m_blockersManager);
				}
			}
			else
			{
				this.entity.useGenerateProxy = false;
				m_terminalInboundService = new NullService<InboundTerminalService.State>(m_blockersManager);
			}

			// The inbound terminal waits for the plane and the outbound gate timer waits until the
			// airliner starts descending.
			m_terminalInboundService.AddBlockerForState(InboundTerminalService.State.WaitingForThePlane, entity.descendingBlocker);
			entity.allLeftBlocker = m_terminalInboundService.GetStateBlocker(InboundTerminalService.State.Done);
			entity.allLeftBlocker.StatusChangedEvent += OnReleaseFlightDispatcher;

			m_terminalInboundService.Start();

			m_terminalOutboundService.AddBlockerForState(TerminalServiceData.State.GateTimer, entity.descendingBlocker);
			m_terminalOutboundService.Start();
		}

		/// <summary>
		/// Only queued in the entity; SetupServices turns queued entries into time blockers on the
		/// created services.
		/// </summary>
		public void TimeBlockService(ServiceType service, BaseAirlinerService.State state, DateTime dateTime)
		{
			entity.delayedTimeBlockers.Add(new DelayedTimeBlockers(service, state, dateTime));
		}

		/// <summary>
		/// Uses the average load and no randomizer, so every demand uses the fixed fraction 0.5.
		/// </summary>
		public static float GetApproximateServiceTime(FlightSettings flightSettings, AirlinerParking ramp)
		{
			var requestes = GetServicesRequests(flightSettings, flightSettings.flightLoad.average);
			return GetApproximateServiceTime(requestes, ramp);
		}

		public static float GetApproximateServiceTime(Dictionary<ServiceType, ServiceInfo> serviceRequests, AirlinerParking ramp)
		{
			return 0;
		}

		private static float[] GetTimesForService(KeyValuePair<ServiceType, ServiceInfo> request, AirlinerParking ramp, int arrayLength)
		{
			CombinedServiceType combined = ServicesManager.GetCombined(request.Key);
			ILoadFacility_New facility = ramp.GetFacilityForType(combined);
			FacilityWithSlots facilityWithSlots = facility as FacilityWithSlots;
			float paxTime = 0;
			float[] times = new float[arrayLength];
			float vehicleTime = 0;
			ramp.GetExternalFacilityForService(combined);

			if (facilityWithSlots != null)
			{
				times[0] = 0;
				times[1] = 0;
				times[2] = 0;
				times[3] = paxTime;
				times[4] = 0;
				times[5] = vehicleTime;
				times[6] = paxTime;
				times[7] = 0;
			}
			return times;
		}

		private float MinimumTime(FacilityWithSlots from,
			FacilityWithSlots to,
			List<IVehicle> vehicles,
			float approachTime,
			float amount,
			int slotsCount)
		{
			LoadActor.Settings toSettings = to.currentSettings;
			LoadActor.Settings fromSettings = from.currentSettings;
			var vehicleSettings = vehicles.ConvertAll(x => ((ILoadingVehicle) x).plainSettings).ToArray();
			float loadTime = fromSettings.giveDuration * amount + toSettings.takeDuration * amount + amount / vehicleSettings[0].holdingCapacity * approachTime;
			return loadTime;
		}

		/// <summary>
		/// For each service type the job type is picked by service level, clamped to the last
		/// available one: level 3 with two job types gives index 1, and no job types gives Invalid.
		/// The demand is computed once per combined type and reused through demandCache, so all
		/// service types sharing a combined type get the same amount. With a randomizer the
		/// fraction is drawn from the range 0.1 to 1; without one it is 0.5.
		/// </summary>
		public static Dictionary<ServiceType, ServiceInfo> GetServicesRequests(FlightSettings flightSettings, float load, Random randomizer = null)
		{
			Dictionary<ServiceType, ServiceInfo> serviceRequest = new Dictionary<ServiceType, ServiceInfo>();
			Dictionary<CombinedServiceType, int> demandCache = new Dictionary<CombinedServiceType, int>();
			foreach (ServiceType serviceType in ServicesManager.serviceTypes)
			{
				CombinedServiceType combinedServiceType = ServicesManager.GetCombined(serviceType);
				// ReSharper disable once PossibleInvalidOperationException
				int level = flightSettings.services[combinedServiceType].level;
				List<JobType> jobTypes = ServicesManager.GetJobTypes(combinedServiceType);
				JobType jobType = jobTypes.Count == 0 
					? JobType.Invalid
					: jobTypes[Math.Min(level, jobTypes.Count - 1)];
				bool requested = flightSettings.desiredServices.Contains(combinedServiceType);
				int amount;
				if (!demandCache.TryGetValue(combinedServiceType, out amount))
				{
					amount = flightSettings.services[ServicesManager.GetCombined(serviceType)]
					                       .GetDemand(load, randomizer?.FromRange(0.1f, 1) ?? 0.5f);
					demandCache[combinedServiceType] = amount;
				}

				serviceRequest.Add(serviceType, new ServiceInfo() { amount = amount, isRequested = requested, jobType = jobType, isInbound = ServicesManager.IsServiceTypeInbound(serviceType)});
			}

			return serviceRequest;
		}

		/// <summary>
		/// Only requested services with a positive amount produce units. Luggage, mail and cargo
		/// units are created in the first pass, and passenger preparation is deferred to a second
		/// pass over the collected entries. The flight is chosen by the service's inbound flag.
		/// </summary>
		private void PrepareUnitsForServices(Dictionary<ServiceType, ServiceInfo> serviceRequest, FlightData inbound, FlightData outbound)
		{
			List<(ServiceType, ServiceInfo)> pendingServices = new List<(ServiceType, ServiceInfo)>();
			foreach (KeyValuePair<ServiceType, ServiceInfo> pair in serviceRequest)
			{
				ServiceType type = pair.Key;
				ServiceInfo info = pair.Value;
				if (info.isRequested && info.amount > 0)
				{
					if (info.jobType == RegularJobs.TransferLuggage |
						info.jobType == RegularJobs.TransferMail | info.jobType == RegularJobs.TransferCargo)
					{
						ulong flightId = info.isInbound ? inbound.id : outbound.id;
						PrepareLuggageLikeUnits(info.jobType, type, flightId, info.amount);
					}
					else if (info.jobType == RegularJobs.TransferPassengers)
					{
						pendingServices.Add((type, info));
					}
				}
			}

			foreach ((ServiceType service, ServiceInfo info) in pendingServices)
			{
				if (info.jobType == RegularJobs.TransferPassengers)
				{
					ulong flightId = info.isInbound ? inbound.id : outbound.id;
					PreparePassengers(flightId, info.amount);
				}
				else
				{
					Debug.LogError($"Postponing {service} isn't supported");
				}
			}
		}

		/// <summary>
		/// Builds one service for the type, using the same level-clamped job type as
		/// GetServicesRequests. Transfer services get the matching flight's job description, and
		/// services that are not needed become NonBlockableService. Hosting and CargoLoaders fall
		/// back to SimpleHostingService sized by the door or hatch count. Airstarter, Pushback and
		/// any other unhandled type return null, which is logged here and again by SetupServices.
		/// </summary>
		private IAirlinerService CreateFromScheme(ServiceType type, FlightSettings flightSettings, int amount)
		{
			IAirlinerService result = null;
			CombinedServiceType combinedServiceType = ServicesManager.GetCombined(type);
			int level = m_flightSettings.services[combinedServiceType].level;
			List<JobType> jobTypes = ServicesManager.GetJobTypes(combinedServiceType);
			JobType jobType = jobTypes.Count == 0 
				? JobType.Invalid
				: jobTypes[Math.Min(level, jobTypes.Count - 1)];

			switch (type)
			{
				case ServiceType.Parking:
					result = new ParkingService(timeSlot, m_flightSettings.turnAroundTime, m_blockersManager);
					break;
				case ServiceType.Hosting:
					result = NeedService(ServiceType.Hosting, true)
						         ? new HostingService(ServiceType.Hosting, timeSlot, jobType, m_blockersManager)
						         : SimpleHostingService.Create("Hosting", timeSlot, jobType, flightSettings.airplaneDoorsRequiredCount, m_blockersManager);
					break;
				case ServiceType.PaxBoarding:
					if (!NeedService(ServiceType.PaxBoarding, true))
					{
						result = CreateNotNeededService("PaxBoarding");
					}
					else if (level == 0)
					{
						result = CreateTransferService(type, jobType, amount, false, false, true);
					}
					else
					{
						result = CreateTransferService(type, jobType, amount, false, false, true);
					}

					break;
				case ServiceType.PaxDischarging:
					if (!NeedService(ServiceType.PaxDischarging, true))
					{
						result = CreateNotNeededService("PaxDischarging");
					}
					else if (level == 0)
					{
						result = CreateTransferService(type, jobType, amount, true, true, false);;
					}
					else
					{
						result = CreateTransferService(type, jobType, amount, true, true, false);;
					}

					break;
				case ServiceType.CargoLoaders:
					result = NeedService(ServiceType.CargoLoaders, true)
						         ? new HostingService(ServiceType.CargoLoaders, timeSlot, jobType, m_blockersManager)
						         : SimpleHostingService.Create("CargoLoaders", timeSlot, jobType, m_flightSettings.airplaneHatchesRequiredCount, m_blockersManager);
					break;
				case ServiceType.LuggageUNLoad:
					if (!NeedService(ServiceType.LuggageUNLoad, true))
					{
						result = CreateNotNeededService("LuggageUNLoad");
					}
					else if (jobType == RegularJobs.TransferLuggage)
					{
						result = CreateTransferService(type, jobType, amount, true, true, false);
					}
					else
					{
						result = CreateNotNeededService("LuggageUNLoad");
					}

					break;
				case ServiceType.LuggageLoad:
					if (!NeedService(ServiceType.LuggageLoad, true))
					{
						result = CreateNotNeededService("LuggageLoad");
					}
					else if (jobType == RegularJobs.TransferLuggage)
					{
						result = CreateTransferService(type, jobType, amount, false, false, false);
					}
					else
					{
						result = CreateNotNeededService("LuggageLoad");
					}

					break;
				case ServiceType.MailUNLoad:
					if (!NeedService(ServiceType.MailUNLoad, true))
					{
						result = CreateNotNeededService("MailUNLoad");
					}
					else if (jobType == RegularJobs.TransferMail)
					{
						result = CreateTransferService(type, jobType, amount, true, true, false);
					}
					else
					{
						result = CreateNotNeededService("MailUNLoad");
					}

					break;
				case ServiceType.MailLoad:
					if (!NeedService(ServiceType.MailLoad, true))
					{
						result = CreateNotNeededService("MailLoad");
					}
					else if (jobType == RegularJobs.TransferMail)
					{
						result = CreateTransferService(type, jobType, amount, false, false, false);
					}
					else
					{
						result = CreateNotNeededService("MailLoad");
					}

					break;
				case ServiceType.CargoUNLoad:
					if (!NeedService(ServiceType.CargoUNLoad, true))
					{
						result = CreateNotNeededService("CargoUNLoad");
					}
					else if (jobType == RegularJobs.TransferCargo)
					{
						result = CreateTransferService(type, jobType, amount, true, true, false);
					}
					else
					{
						result = CreateNotNeededService("CargoUNLoad");
					}

					break;
				case ServiceType.CargoLoad:
					if (!NeedService(ServiceType.CargoLoad, true))
					{
						result = CreateNotNeededService("CargoLoad");
					}
					else if (jobType == RegularJobs.TransferCargo)
					{
						result = CreateTransferService(type, jobType, amount, false, false, false);
					}
					else
					{
						result = CreateNotNeededService("CargoLoad");
					}

					break;
				case ServiceType.Fueling:
					result = NeedService(ServiceType.Fueling, true) ? CreateTransferService(type, jobType, amount, false, false, false) : CreateNotNeededService("Fueling");
					break;
				case ServiceType.Catering:
					result = NeedService(ServiceType.Catering, true) ? CreateTransferService(type, jobType, amount, false, false, false) : CreateNotNeededService("Catering");
					break;
				case ServiceType.AfterflightCheck:
					// AfterflightCheck is the only transfer service created with showUnits set to
					// false.
					result = NeedService(ServiceType.AfterflightCheck, true) ? CreateTransferService(type, jobType, amount, true, false, false, false) : CreateNotNeededService("AfterflightCheck");
					break;
				case ServiceType.LavatoryDrainage:
					result = NeedService(ServiceType.LavatoryDrainage, true) ? CreateTransferService(type, jobType, amount, false, true, false) : CreateNotNeededService("Waste");
					break;
				case ServiceType.WaterCartage:
					result = NeedService(ServiceType.WaterCartage, true) ? CreateTransferService(type, jobType, amount, false, false, false) : CreateNotNeededService("Water");
					break;
				case ServiceType.Cleaning:
					result = NeedService(ServiceType.Cleaning, true) ? CreateTransferService(type, jobType, amount, true, true, false) : CreateNotNeededService("Cleaning");
					break;
				case ServiceType.PreflightCheck:
					result = NeedService(ServiceType.PreflightCheck, true) ? CreateTransferService(type, jobType, amount, false, true, false) : CreateNotNeededService("PreflightCheck");
					break;
				case ServiceType.Airstarter:
					break;
				case ServiceType.Pushback:
					break;
			}

			if (result == null)
			{
				Debug.LogError("requested service is yet to be implemented");
			}

			return result;
		}

		/// <summary>
		/// Creates a service for every service type, applies the queued time blockers, then wires
		/// blockers both ways between services and the terminal services, together with cancelling
		/// constraints. Finally each service gets the rating callbacks, is held at FindExecutors by
		/// the descending blocker, has its Done blocker tracked for CheckServices, and is started.
		/// The helpers index services directly, so every type referenced in the wiring must have
		/// been created.
		/// </summary>
		private void SetupServices()
		{
			FlightSettings flightSettings = m_flightSettings;
			AirplaneSettings airplaneSettings = m_airplanesManager.airplanesSettings[flightSettings.airplaneModel];
			if (entity.combinedTypeInfo == null)
			{
				entity.combinedTypeInfo = new Dictionary<int, List<(ulong, FacilityRole)>>();
			}

			foreach (ServiceType serviceType in ServicesManager.serviceTypes)
			{
				m_serviceRequests.TryGetValue(serviceType, out ServiceInfo serviceInfo);
				IAirlinerService service = CreateFromScheme(serviceType, flightSettings, serviceInfo.amount);
				if (service != null)
				{
					services.Add(serviceType, service);
				}
				else
				{
					Debug.LogError("can't create service " + serviceType);
				}
			}

			foreach (DelayedTimeBlockers block in entity.delayedTimeBlockers)
			{
				services[block.type].AddTimeBlocker(block.state, block.time);
			}

			entity.delayedTimeBlockers.Clear();

			m_terminalOutboundService.AddBlockerForState(TerminalServiceData.State.GateTimer,
				this.GetBlocker(ServiceType.Hosting, BaseAirlinerService.State.FindExecutors));
			m_terminalOutboundService.AddBlockerForState(TerminalServiceData.State.GateTimer,
				this.GetBlocker(ServiceType.Fueling, BaseAirlinerService.State.Done));
			m_terminalOutboundService.AddBlockerForState(TerminalServiceData.State.GateTimer,
				this.GetBlocker(ServiceType.PaxDischarging, BaseAirlinerService.State.Done));
			m_terminalOutboundService.AddBlockerForState(TerminalServiceData.State.GateReady,
				this.GetBlocker(ServiceType.PaxBoarding, BaseAirlinerService.State.FindExecutors));
			m_terminalOutboundService.AddBlockerForState(TerminalServiceData.State.Done,
				this.GetBlocker(ServiceType.PaxBoarding, BaseAirlinerService.State.Done));

			m_terminalInboundService.AddBlockerForState(InboundTerminalService.State.PrepareLuggage,
				this.GetBlocker(ServiceType.PaxDischarging, BaseAirlinerService.State.Done));

			AddBlocker(ServiceType.PaxBoarding, BaseAirlinerService.State.FindExecutors,
				m_terminalOutboundService.GetStateBlocker(TerminalServiceData.State.GateTimer));
			AddBlocker(ServiceType.PaxBoarding, BaseAirlinerService.State.ExecutorsAssigned,
				m_terminalOutboundService.GetStateBlocker(TerminalServiceData.State.GateStart));
			AddBlocker(ServiceType.PaxBoarding, BaseAirlinerService.State.FindExecutors, ServiceType.PaxDischarging,
				BaseAirlinerService.State.Working);
			// Cancelling constraints link both ways: boarding and luggage loading depend on the
			// outbound terminal's cancelled constraint, and the terminal depends on boarding's;
			// the inbound side mirrors this with discharging and luggage unloading.
			AddCancellingConstraint(ServiceType.PaxBoarding,
				m_terminalOutboundService.GetCancelledContraint());
			AddCancellingConstraint(ServiceType.LuggageLoad,
				m_terminalOutboundService.GetCancelledContraint());
			m_terminalOutboundService.AddCancellingConstraint(services[ServiceType.PaxBoarding]
				                                                  .GetCancelledContraint());

			AddCancellingConstraint(ServiceType.PaxDischarging,
				m_terminalInboundService.GetCancelledContraint());
			AddCancellingConstraint(ServiceType.LuggageUNLoad,
				m_terminalInboundService.GetCancelledContraint());
			m_terminalInboundService.AddCancellingConstraint(services[ServiceType.PaxDischarging]
				                                                 .GetCancelledContraint());

			// Parking starts only after the airliner has arrived at the spot.
			AddBlocker(Ps, St, entity.arrivedBlocker);
			AddBlocker(Ps, Fn, Hs, BaseAirlinerService.State.Done);
			AddBlocker(Ps, Fn, DpS, BaseAirlinerService.State.Done);
			AddBlocker(Ps, Fn, ServiceType.PaxDischarging, BaseAirlinerService.State.Done);
			AddBlocker(Ps, Fn, ServiceType.CargoLoaders, BaseAirlinerService.State.Done);
			AddBlocker(Ps, Fn, ServiceType.LuggageLoad, BaseAirlinerService.State.Done);
			AddBlocker(Ps, Fn, ServiceType.LuggageUNLoad, BaseAirlinerService.State.Done);
			AddBlocker(Ps, Fn, ServiceType.Fueling, BaseAirlinerService.State.Done);
			AddBlocker(Ps, Fn, ServiceType.Catering, BaseAirlinerService.State.Done);
			AddBlocker(Ps, Fn,
				m_terminalOutboundService.GetStateBlocker(TerminalServiceData.State.Done));
			AddBlocker(Ps, Fn, Cl, Fn);

			AddBlocker(Hs, Ex, Ps, St);
			AddBlocker(Hs, BaseAirlinerService.State.Finishing, ServiceType.PaxDischarging,
				BaseAirlinerService.State.Done);
			AddBlocker(Hs, BaseAirlinerService.State.Finishing, DpS, BaseAirlinerService.State.Done);
			AddBlocker(Hs, BaseAirlinerService.State.Finishing,
				m_terminalOutboundService.GetStateBlocker(TerminalServiceData.State.Done));

			AddBlocker(Fr, Ex, Ps, St);
			AddBlocker(Fr, BaseAirlinerService.State.Starting, ServiceType.PaxDischarging,
				BaseAirlinerService.State.Working);

			// Cleaning and the afterflight check are tied directly to the descending blocker, in
			// addition to the one every service receives below.
			AddBlocker(Cs, BaseAirlinerService.State.FindExecutors, entity.descendingBlocker);
			AddBlocker(Cs, BaseAirlinerService.State.Working, Ps, St);
			AddBlocker(Cs, BaseAirlinerService.State.Starting, ServiceType.PaxDischarging,
				BaseAirlinerService.State.Working);

			AddBlocker(Ck, BaseAirlinerService.State.Starting, entity.descendingBlocker);
			AddBlocker(Ck, BaseAirlinerService.State.ExecutorsReady, Ps, St);

			AddBlocker(Cl, Fd, Ck, Fn);
			AddBlocker(Cl, St, entity.arrivedBlocker);
			AddBlocker(Cl, BaseAirlinerService.State.Working, Hs, Dn);
			AddBlocker(Cl, BaseAirlinerService.State.Working, DpS, Dn);
			AddBlocker(Cl, BaseAirlinerService.State.Working, ServiceType.PaxDischarging, Dn);
			AddBlocker(Cl, BaseAirlinerService.State.Working, ServiceType.CargoLoaders, Dn);
			AddBlocker(Cl, BaseAirlinerService.State.Working, ServiceType.LuggageLoad, Dn);
			AddBlocker(Cl, BaseAirlinerService.State.Working, ServiceType.LuggageUNLoad, Dn);
			AddBlocker(Cl, BaseAirlinerService.State.Working, ServiceType.Fueling, Dn);
			AddBlocker(Cl, BaseAirlinerService.State.Working, ServiceType.Catering, Dn);
			AddBlocker(Cl, BaseAirlinerService.State.Working, m_terminalOutboundService.GetStateBlocker(TerminalServiceData.State.Done));

			AddBlocker(DpS, Fd, Hs, Fd);
			AddBlocker(DpS, St, Hs, St);
			AddBlocker(DpS, St, Cs, Dn);
			AddBlocker(DpS, St, Fr, Dn);
			AddBlocker(DpS, St, ServiceType.Catering, Dn);

			AddBlocker(Rd, St, ServiceType.Parking, St);
			AddBlocker(Rd, Fd, Hs, Fd);
			AddBlocker(Rd, St, Hs, St);
			// Discharging looks for executors only after the inbound terminal reaches
			// FindCheckPoints, and starts only once its gate is ready.
			AddBlocker(Rd, Fd, m_terminalInboundService.GetStateBlocker(InboundTerminalService.State.FindCheckPoints));
			AddBlocker(Rd, St, m_terminalInboundService.GetStateBlocker(InboundTerminalService.State.GateReady));

			AddBlocker(Le, St, Ld, St);
			AddBlocker(Le, Fd, Ld, Fd);

			AddBlocker(Lg, St, Ld, St);
			AddBlocker(Lg, Fd, Le, Wk);
			AddBlocker(Lg, Fd, Ld, Fd);
			AddBlocker(Lg, Fd, m_terminalOutboundService.GetStateBlocker(TerminalServiceData.State.GateWaiting));

			AddBlocker(Mp, St, Ld, St);
			AddBlocker(Mp, Fd, Ld, Fd);

			AddBlocker(Ml, St, Ld, St);
			AddBlocker(Ml, Fd, Mp, Wk);
			AddBlocker(Ml, Fd, Ld, Fd);

			AddBlocker(Co, St, Ld, St);
			AddBlocker(Co, Fd, Ld, Fd);

			AddBlocker(Cg, St, Ld, St);
			AddBlocker(Cg, Fd, Co, Wk);
			AddBlocker(Cg, Fd, Ld, Fd);

			AddBlocker(Ld, Ex, Ps, St);
			AddBlocker(Ld, Fn, Lg, Dn);
			AddBlocker(Ld, Fn, Le, Wk);
			AddBlocker(Ld, Fn, Ml, Dn);
			AddBlocker(Ld, Fn, Mp, Wk);
			AddBlocker(Ld, Fn, Cg, Dn);
			AddBlocker(Ld, Fn, Co, Wk);

			AddBlocker(Ct, Ex, Ps, St);
			AddBlocker(Ct, St, ServiceType.PaxDischarging, Wk);

			AddBlocker(WC, Ex, Ps, St);
			AddBlocker(LD, Ex, Ps, St);

			foreach (var service in services.Values)
			{
				service.serviceRequested = ServiceRequested;
				service.serviceDelivered = ServiceDelivered;
				service.AddBlockerForState(BaseAirlinerService.State.FindExecutors, entity.descendingBlocker);

				Blocker serviceDoneBlocker = service.GetStateBlocker(BaseAirlinerService.State.Done);
				// Each service's Done blocker is both subscribed and recorded, so departure waits
				// for the last service; LoadBlockers attaches the same handler again after a load.
				serviceDoneBlocker.StatusChangedEvent += CheckServices;
				entity.allDoneBlockers.Add(serviceDoneBlocker);
				service.Start();
			}

			// Listeners are notified after every service has started; this event is not raised on
			// the load path.
			servicesHaveBeenInitialized?.Invoke();
		}

		/// <summary>
		/// For each combined type, the ramp's own facility is assigned in the given role and a
		/// facility linked to the ramp in the reversed role. For example, for outbound luggage with
		/// Unload, the ramp's luggage facility is assigned as Unload and the linked one as Load.
		/// </summary>
		private void AssignFacilities()
		{
			AssignLinkedFacilityPair(timeSlot.outboundFlightData.id, FacilityRole.Unload, CombinedServiceType.Luggage);
			AssignLinkedFacilityPair(timeSlot.inboundFlightData.id, FacilityRole.Load, CombinedServiceType.Luggage);
			AssignLinkedFacilityPair(timeSlot.outboundFlightData.id, FacilityRole.Unload, CombinedServiceType.Mail);
			AssignLinkedFacilityPair(timeSlot.inboundFlightData.id, FacilityRole.Load, CombinedServiceType.Mail);
			AssignLinkedFacilityPair(timeSlot.outboundFlightData.id, FacilityRole.Unload, CombinedServiceType.Cargo);
			AssignLinkedFacilityPair(timeSlot.inboundFlightData.id, FacilityRole.Load, CombinedServiceType.Cargo);
			AssignLinkedFacilityPair(timeSlot.outboundFlightData.id, FacilityRole.Unload, CombinedServiceType.Paxes);
			AssignLinkedFacilityPair(timeSlot.inboundFlightData.id, FacilityRole.Load, CombinedServiceType.Paxes);
			AssignLinkedFacilityPair(timeSlot.outboundFlightData.id, FacilityRole.Unload, CombinedServiceType.Fuel);
			AssignLinkedFacilityPair(timeSlot.outboundFlightData.id, FacilityRole.Unload, CombinedServiceType.Catering);
			AssignLinkedFacilityPair(timeSlot.inboundFlightData.id, FacilityRole.Unload, CombinedServiceType.FlightCheck);
			AssignLinkedFacilityPair(timeSlot.outboundFlightData.id, FacilityRole.Unload, CombinedServiceType.FlightCheck);
			AssignLinkedFacilityPair(timeSlot.outboundFlightData.id, FacilityRole.Unload, CombinedServiceType.Water);
			AssignLinkedFacilityPair(timeSlot.outboundFlightData.id, FacilityRole.Load, CombinedServiceType.Waste);
			AssignLinkedFacilityPair(timeSlot.inboundFlightData.id, FacilityRole.Unload, CombinedServiceType.Cleaning);
		}

		/// <summary>
		/// Handles ramp link changes. The group is the LinkTool hash of the combined type. While a
		/// terminal service runs, passenger links are ignored. A link that is no longer connected
		/// unassigns the facility from every (flight, role) pair recorded for the group, and a
		/// connected one assigns it; the recorded roles are already reversed.
		/// </summary>
		private void RampLinksChanged(ulong subscribedObjectId, ulong newRelatedObjectId, ushort oldStatusRaw, ushort newStatusRaw, int @group)
		{
			RelationStatus newStatus = (RelationStatus) newStatusRaw;
			ILoadFacility_New facility = m_facilitiesManager.FacilityWithId(newRelatedObjectId);
			List<(ulong, FacilityRole)> infoList = entity.combinedTypeInfo.GetOrCreate(@group);
			if (!noTerminal)
			{
				if (LinkTool.GetHashCode(new List<int>(){(int)CombinedServiceType.Paxes}) == @group)
				{
					return;
				}
			}
			if (!newStatus.HasFlag(RelationStatus.Connected))
			{
				
				foreach ((ulong flightId, FacilityRole role) in infoList)
				{
					m_facilitiesManager.UnassignFacility(flightId, role, facility);
				}
			}
			else
			{
				foreach ((ulong flightId, FacilityRole role) in infoList)
				{
					m_facilitiesManager.AssignFacilityToFlight(flightId, role, facility);
				}
			}
		}

		/// <summary>
		/// Load becomes Unload; every other role becomes Load.
		/// </summary>
		public FacilityRole ReverseRole(FacilityRole role)
		{
			return role == FacilityRole.Load ? FacilityRole.Unload : FacilityRole.Load;
		}

		/// <summary>
		/// The reversed pair is recorded even when nothing is linked yet, so RampLinksChanged can
		/// assign a facility linked later. Only the first linked facility is used when several
		/// exist.
		/// </summary>
		private void AssignLinkedFacilityPair(ulong flightId, FacilityRole role, CombinedServiceType combinedType)
		{
			int hash = LinkTool.GetHashCode(new List<int>(){(int)combinedType});
			ILoadFacility_New ownFacility = ramp.GetFacilityForType(combinedType);
			List<ulong> linkedFacility = ObjectLinker.GetRelations(ramp.id, hash);
			entity.combinedTypeInfo.GetOrCreate(hash).Add((flightId, ReverseRole(role)));
			if (linkedFacility != null && linkedFacility.Count > 0)
			{
				ILoadFacility_New otherFacility = m_facilitiesManager.FacilityWithId(linkedFacility[0]);
				m_facilitiesManager.AssignFacilityToFlight(flightId, ReverseRole(role), otherFacility);
			}

			if (ownFacility != null)
			{
				m_facilitiesManager.AssignFacilityToFlight(flightId, role, ownFacility);
			}
		}

		/// <summary>
		/// These helpers index services directly and throw KeyNotFoundException when the service
		/// was not created.
		/// </summary>
		private Blocker GetBlocker(ServiceType service, BaseAirlinerService.State state)
		{
			return services[service].GetStateBlocker(state);
		}

		private void AddCancellingConstraint(ServiceType dependentState, Blocker blocker)
		{
			services[dependentState].AddCancellingConstraint(blocker);
		}

		private void AddBlocker(ServiceType dependentService, BaseAirlinerService.State dependentState, Blocker blocker)
		{
			services[dependentService].AddBlockerForState(dependentState, blocker);
		}

		private void AddBlocker(ServiceType dependentService, BaseAirlinerService.State dependentState, ServiceType service, BaseAirlinerService.State state)
		{
			services[dependentService].AddBlockerForState(dependentState, services[service].GetStateBlocker(state));
		}

		/// <summary>
		/// Attaches the handlers again to the restored Done blockers and to allLeftBlocker after a
		/// load, matching what SetupServices and CreateEarlyPassengerServices did for a new flight.
		/// </summary>
		private void LoadBlockers()
		{
			foreach (Blocker blocker in entity.allDoneBlockers)
			{
				blocker.StatusChangedEvent += CheckServices;
			}

			if (entity.allLeftBlocker != null)
			{
				entity.allLeftBlocker.StatusChangedEvent += OnReleaseFlightDispatcher;
			}
		}

		/// <summary>
		/// One-shot handler: it detaches itself and clears the blocker on any status change. If the
		/// airliner has already taken off the flight finishes now; otherwise AirlinerTookOff finds
		/// allLeftBlocker null and calls Done itself.
		/// </summary>
		private void OnReleaseFlightDispatcher(Blocker blocker, Blocker.State newState)
		{
			entity.allLeftBlocker.StatusChangedEvent -= OnReleaseFlightDispatcher;
			entity.allLeftBlocker = null;
			if (entity.state == State.WaitingPassengersToLeave)
			{
				Done();
			}
		}

		/// <summary>
		/// Each saved service is rebuilt by the creator registered under its saved name. A terminal
		/// service saved under its real class name is rebuilt as that class, any other non-empty
		/// name gives a NullService restored from its entity, and an empty name gives a fresh
		/// NullService.
		/// </summary>
		private void LoadServices()
		{
			foreach (var item in entity.servicesEntities)
			{
				string name = item.Value.serializableName;
				IAirlinerService service = this.m_serviceCreators[name].Invoke(item.Value.entity);
				service.serviceRequested = ServiceRequested;
				service.serviceDelivered = ServiceDelivered;

				services.Add(item.Key, service);
			}

			if (entity.outboundTerminalEntity.serializableName == "OutboundTerminalService")
			{
				m_terminalOutboundService = new OutboundTerminalService(entity.outboundTerminalEntity.entity, m_blockersManager);
				m_terminalOutboundService.Loaded(entity.outboundTerminalEntity.entity);
			}
			else if (!string.IsNullOrEmpty(entity.outboundTerminalEntity.serializableName))
			{
				m_terminalOutboundService = new NullService<TerminalServiceData.State>(entity.outboundTerminalEntity.entity, m_blockersManager);
			}
			else
			{
				m_terminalOutboundService = new NullService<TerminalServiceData.State>(m_blockersManager);
			}

			if (entity.inboundTerminalEntity.serializableName == "InboundTerminalService")
			{
				m_terminalInboundService = new InboundTerminalService(entity.inboundTerminalEntity.entity, m_blockersManager);
				m_terminalInboundService.Loaded(entity.inboundTerminalEntity.entity);
			}
			else if (!string.IsNullOrEmpty(entity.inboundTerminalEntity.serializableName))
			{
				m_terminalInboundService = new NullService<InboundTerminalService.State>(entity.inboundTerminalEntity.entity, m_blockersManager);
			}
			else
			{
				m_terminalInboundService = new NullService<InboundTerminalService.State>(m_blockersManager);
			}
		}

		/// <summary>
		/// Writes a new snapshot of every service, keyed by service type, together with the job
		/// descriptions. A null terminal service, as left by StopAllServices, is logged and stored
		/// with an empty name, which LoadServices reads as a fresh NullService.
		/// </summary>
		private void SaveServices()
		{
			entity.servicesEntities = new Dictionary<ServiceType, ServiceSerializeInfo>();
			entity.m_jobs = m_jobDescriptions;
			foreach (KeyValuePair<ServiceType, IAirlinerService> pair in services)
			{
				var item = new ServiceSerializeInfo()
				           {
					           serializableName = pair.Value.savableName,
					           entity = pair.Value.Save()
				           };
				entity.servicesEntities.Add(pair.Key, item);
			}

			if (m_terminalOutboundService != null)
			{
				entity.outboundTerminalEntity = new ServiceSerializeInfo()
				                                {
					                                serializableName = m_terminalOutboundService.savableName,
					                                entity = m_terminalOutboundService.Save()
				                                };
			}
			else
			{
				Debug.LogError($"failed to save terminal outbound service for fd with flight id {m_flightSettings.flightId}");
				entity.outboundTerminalEntity.serializableName = String.Empty;
			}

			if (m_terminalInboundService != null)
			{
				entity.inboundTerminalEntity = new ServiceSerializeInfo()
				                               {
					                               serializableName = m_terminalInboundService.savableName,
					                               entity = m_terminalInboundService.Save()
				                               };
			}
			else
			{
				Debug.LogError($"failed to save terminal inbound service for fd with flight id {m_flightSettings.flightId}");
				entity.inboundTerminalEntity.serializableName = String.Empty;
			}
		}

		/// <summary>
		/// Goes through CancelServiceCommand, so the cancellable and not-done checks apply before
		/// the service is cancelled.
		/// </summary>
		public void CancelService(IAirlinerService service)
		{
			CancelServiceCommand command = new CancelServiceCommand(entity.flightId, service.serviceType);
			m_commandsManager.CheckAndExecute(command);
		}

		/// <summary>
		/// Runs on any status change of a tracked Done blocker and removes it from the pending
		/// list. When the last one is gone the airliner departs, except for a flight cancelled
		/// during arrival, which ArrivedToParking sends away instead.
		/// </summary>
		private void CheckServices(Blocker blocker, Blocker.State state)
		{
			entity.allDoneBlockers.Remove(blocker);
			blocker.StatusChangedEvent -= CheckServices;
			if (entity.allDoneBlockers.Count == 0 && !entity.cancelledAtArrival)
			{
				DepartureAirliner();
			}
		}

		/// <summary>
		/// Debug dump listing the flight ids, the visible services, both terminal services and the
		/// still-pending Done blockers.
		/// </summary>
		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();

			builder.AppendLine($"inid: {timeSlot.inboundFlightData.id} outid: {timeSlot.outboundFlightData.id}");

			builder.AppendLine("services");
			foreach (IAirlinerService service in services.Values)
			{
				if (service.isVisible)
				{
					builder.AppendLine(service.ToString());
				}
			}

			builder.AppendLine("outbound passengers");
			builder.AppendLine(m_terminalOutboundService.ToString());
			builder.AppendLine("inbound passengers");
			builder.AppendLine(m_terminalInboundService.ToString());

			builder.AppendLine("blocked by");
			foreach (Blocker blocker in entity.allDoneBlockers)
			{
				builder.AppendLine(blocker.ToString());
			}

			return builder.ToString();
		}

		/// <summary>
		/// Adds the airline's weight for the service's combined type to the requested total.
		/// </summary>
		public void ServiceRequested(ServiceType type)
		{
			AirlineSettings airlineSettings = this.m_airlinesSettings[this.m_flightSettings.airlineName];
			this.entity.serviceRequested = this.entity.serviceRequested + airlineSettings.services[ServicesManager.GetCombined(type)].weight;
		}

		/// <summary>
		/// Books the service income with the airline and the finances, and adds to the delivered
		/// score the weight reduced by the quality shortfall. For example, weight 2,
		/// qualityImportance 0.5 and quality 0.6 give 2 × (1 - 0.5 × 0.4) = 1.6.
		/// </summary>
		public void ServiceDelivered(ServiceType type, float units, float quality, float unitsCostMultiplier)
		{
			CombinedServiceType combinedServiceType = ServicesManager.GetCombined(type);
			AirlineSettings  airlineSettings = this.m_airlinesSettings[this.m_flightSettings.airlineName];
			ServiceRating    serviceRating   = airlineSettings.services[combinedServiceType];
			AirlineClass     airlineClass    = airlineSettings.airlineClass;
			AirplaneSettings.AirplaneType modelType = this.m_airplanesManager.airplanesSettings[this.m_flightSettings.airplaneModel].airplaneType;
			float            amount          = ServicesManager.GetServiceCost(combinedServiceType, modelType, units, unitsCostMultiplier);
			this.m_airlinesManager.AddAirlineIncome(this.m_flightSettings.airlineName, amount);
			string           incomeReason    = string.Format(LocalizationManager.GetLocalized("SERVICE_DELIVERED_INCOME_STRING"),
			                                                 m_flightSettings.airlineName, m_flightSettings.flightName, type.GetUIString());
			this.m_financeManager.AddServiceFunds(amount, airlineClass, incomeReason);
			this.entity.serviceDelivered = this.entity.serviceDelivered + serviceRating.weight * (1f - serviceRating.qualityImportance * (1f - quality));
			this.m_statisticsManager.EarnedMoney(type, amount);
			this.entity.gained = this.entity.gained + amount;
		}

		/// <summary>
		/// The final rating is delivered divided by requested; with nothing requested, the float
		/// division yields NaN or infinity instead of throwing.
		/// </summary>
		private void CommitStatistics()
		{
			AirplaneStatistics stats = m_airplane.entity.airlinerStatistics;
			if (m_passengerManager.spawnedPassengersIndex.TryGetValue(timeSlot.outboundFlightData.entity.id,
				out int value))
			{
				stats.outboundActual = value;
			}

			stats.finalRating = entity.serviceDelivered / entity.serviceRequested;
			this.m_statisticsManager.AddStatistics("flights", stats);
		}

		/// <summary>
		/// Both directions are created from the same settings id, load and interval and differ only
		/// in type.
		/// </summary>
		private FlightData.FlightDataEntity CreateFlightDataEntity(FlightData.Type type, string flightSettingsId, int load, Interval interval)
		{
			return new FlightData.FlightDataEntity(flightSettingsId, flightSettingsId, interval.end, interval.start, type) { load = load };
		}

		private Dictionary<PaxServiceClass, int> GetPassengersByClass(FlightSettings flightSettings, int load)
		{
			m_airplanesManager.airplanesSettings[flightSettings.airplaneModel].FillConcreteOccupancyFromLoad(load, out Dictionary<PaxServiceClass, int> arr);
			return arr;
		}

		/// <summary>
		/// Any job type other than cargo, mail or luggage gets an empty new list.
		/// </summary>
		public static List<string> GetBaggagePrefabs(FlightSettings flightSettings,JobType jobType)
		{
			if (jobType == RegularJobs.TransferCargo)
			{
				return flightSettings.cargoPrefabs;
			}
				
			if (jobType == RegularJobs.TransferMail)
			{
				return flightSettings.mailPrefabs;
			}

			if (jobType == RegularJobs.TransferLuggage)
			{
				return Global.luggagePrefabList;
			}
				
			return new List<string>();
		}

		/// <summary>
		/// Every job type other than cargo or mail maps to Luggage.
		/// </summary>
		public static TransferableObjectType GetBaggageType(JobType jobType)
		{
			if (jobType == RegularJobs.TransferCargo)
			{
				return TransferableObjectType.Cargo;
			}
				
			if (jobType == RegularJobs.TransferMail)
			{
				return TransferableObjectType.Mail;
			}
				
			return TransferableObjectType.Luggage;
		}

		private void PrepareLuggageLikeUnits(JobType jobType, ServiceType serviceType, ulong flightId, int amount)
		{
			FlightData flight = m_flightDataManager.Get(flightId);
			TransferableObjectType type = GetBaggageType(jobType);
			m_transferableObjectsManager.CreateCargo(amount, flightId, GetBaggagePrefabs(flight.flightSettings, jobType), type);
		}

		/// <summary>
		/// Passenger settings are chosen by the flight's direction, and the amount is split by
		/// service class through the airplane's occupancy rules.
		/// </summary>
		private void PreparePassengers(ulong flightId, int amount)
		{
			FlightData flight = m_flightDataManager.Get(flightId);
			FlightData.Type type = flight.type;
			FlightSettings flightSettings = m_flightSettings;
			PaxSettings paxSettings = type == FlightData.Type.Inbound ? flightSettings.inboundPaxSettings : flightSettings.outboundPaxSettings;
			m_passengerManager.PreparePassengersFromTypes(flight.entity.id, paxSettings,
			                                              GetPassengersByClass(flightSettings, amount), amount,
			                                              flight.flightName);
		}

		private IAirlinerService CreateNotNeededService(string name)
		{
			return new NonBlockableService(name, m_blockersManager);
		}

		private IAirlinerService CreateSimpleService(string name)
		{
			return new SimpleService(name, m_blockersManager);
		}
		/// <summary>
		/// Builds a new list on every call, with the inbound service first.
		/// </summary>
		public List<(object, FlightData.Type)> terminalServices
		{
			get
			{
				return new List<(object, FlightData.Type)>
				       {
					       (m_terminalInboundService, FlightData.Type.Inbound),
					       (m_terminalOutboundService, FlightData.Type.Outbound),
				       };
			}
		}
		
		/// <summary>
		/// Checks only the inbound terminal service; it is also false when that field is null after
		/// StopAllServices.
		/// </summary>
		internal bool noTerminal => m_terminalInboundService is NullService<InboundTerminalService.State>;
		/// <summary>
		/// Cached per job type and flight, so transfer and terminal services of one flight share
		/// one description, and the first caller's amount stays for later calls. The demanded units
		/// are the ramp's spot count for the job.
		/// </summary>
		private JobDescription GetJobDescription(JobType jobType, int amount, ulong flightId)
		{
			var key = new JobDescriptionKey()
			          {
					          job = jobType,
					          flightId = flightId
			          };
			if (m_jobDescriptions.TryGetValue(key, out JobDescription job))
				return job;
			
			m_timeSlotManager.GetTimeSlotByFlightDataId(flightId);
			int permanentUnits = amount ;
			int demandedUnits = ramp.spots.GetCountFor(AirlinerParking.GetSpotTypeForJob(jobType));
			job = new JobDescription(jobType, permanentUnits, demandedUnits)
			{
				flightId = flightId,
			};
			m_jobDescriptions.Add(key, job);
			return job;
		}

		/// <summary>
		/// Picks the inbound or outbound flight by the inbound flag and builds a worker filter that
		/// checks the airplane type and excludes fired workers.
		/// </summary>
		private IAirlinerService CreateTransferService(ServiceType type, JobType jobType, int amount, bool inbound, bool unloadMap, bool pendingUnload, bool showUnits = true)
		{
			FlightData flight = inbound ? timeSlot.inboundFlightData : timeSlot.outboundFlightData;
			JobDescription job = GetJobDescription(jobType, amount, flight.id);
			string airplaneModel = timeSlot.inboundFlightData.flightSettings.airplaneModel;
			AirplaneSettings.AirplaneType airplaneType = m_airplanesManager.airplanesSettings[airplaneModel].airplaneType;
			WorkerFilteringOption filter = new WorkerFilteringOption(WorkerFilteringOption.Checks.airplaneTypeCheck
			                                                         | WorkerFilteringOption.Checks.isFired)
				                               { m_airplaneType = airplaneType };
			ulong flightId = flight.id;
			string flightName = flight.flightSettings.flightId;
			return
				new TransferService(type, flightId, flightName,
				                    job, m_blockersManager, unloadMap, filter, pendingUnload, showUnits);
		}

		/// <summary>
		/// Invoked at the end of SetupServices.
		/// </summary>
		public Action servicesHaveBeenInitialized;
	}
}
