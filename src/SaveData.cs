/*
 * SaveData is the root object of a saved game, gathering entity snapshots from managers, staff,
 * passengers, traffic, buildings, notifications, finances and statistics into one graph. Warning
 * 618 is disabled so that fields marked Obsolete, and obsolete types, can still be declared
 * without compiler warnings. Fields marked NonSerialized are kept in memory only, and Json.NET
 * skips them. Several collections are created inline, so they are never null after construction;
 * the other lists and entities stay null until assigned. The string-keyed pile and pileOfSingles
 * hold untyped objects for data with no dedicated field.
 */
#pragma warning disable 618

using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using DrateLix;
using DrateLix.Game;
using DrateLix.Saving;
using DrateLix.Game.Staff;
using DrateLix.Roads;
using DrateLix.Requests;
using DrateLix.Airliners;
using DrateLix.Builders;
using DrateLix.Builders.Terminals;

[Serializable]
public class SaveData
{
	/// <summary>
	/// Runtime-only: header and initialFileName are not written to the save.
	/// </summary>
	[NonSerialized]
	public SaveHeader header;
    [NonSerialized]
    public string initialFileName;
	public string name;
	public DateTime saveDate;
	[Obsolete]
	public DateTime gameTime;
	/// <summary>
	/// Highest entity id handed out, kept so numbering can continue after a load.
	/// </summary>
	public ulong lastEntityId;
	public FlightDispatcherManager.FlightDispatcherManagerEntity flightDispatcherManager;
	public TimeSlotsManager.TimeSlotsManagerEntity timeSlotsManager;
    public FlightsDataManager.FlightsDataManagerEntity flightsDataManager;

    public RequestsManager.RequestsManagerEntity requestManager;

	public List<Passenger.PassengersEntity> passengersEntities;
	public List<TransferableObject.TransferableObjectEntity> luggageEntity;
    public List<Airliner.AirlinerEntity> airlinersEntities;
	public List<CheckPoint.CheckPointEntity> checkPointEntities;
	public List<TerminalStaff.TerminalStaffEntity> staffEntities;
	public List<ObjectEditor.ObjectEditorEntity> gameObjects;

    public ulong lastTargetId;
    public List<TrafficRoadObject.TrafficRoadObjectEntity> trafficRoadObjects;

    /// <summary>
    /// Starts at 1 rather than 0 unless a value is assigned.
    /// </summary>
    public ulong currentLaneIndex = 1;

	public List<AirfieldBuilding.AirfieldBuildingEntity> airfieldBuildings;
	/// <summary>
	/// Maps an id to pairs of id and FacilityRole, while facilitiesLoad maps to bare ids.
	/// </summary>
	public Dictionary<ulong, List<(ulong, FacilityRole)>> newFacilitiesLoad;

    /// <summary>
    /// Internal, not public, so under default Json.NET settings these two fields are not
    /// serialized.
    /// </summary>
    internal Dictionary<ulong, List<ulong>> facilitiesLoad;
    internal List<LuggageContainer.LuggageContainerEntity> containerEntities;

	public FinanceManager.FinanceManagerEntity playerFinances;

    /// <summary>
    /// Keyed by Type, then by two ulong ids, ending in a ushort; groups below use an int key
    /// holding lists of ids.
    /// </summary>
    public Dictionary<Type, Dictionary<ulong, Dictionary<ulong, ushort>>> linkedObjectsRelations = new Dictionary<Type, Dictionary<ulong, Dictionary<ulong, ushort>>>();
    public Dictionary<Type, Dictionary<ulong, Dictionary<int, List<ulong>>>> linkedObjectsGroups = new Dictionary<Type, Dictionary<ulong, Dictionary<int, List<ulong>>>>();
    /// <summary>
    /// Values are typed as object, so restoring their concrete types depends on the serializer's
    /// type-name settings.
    /// </summary>
    public Dictionary<string, List<object>> pile = new Dictionary<string, List<object>>();
    public Dictionary<string, object> pileOfSingles = new Dictionary<string, object>();

	public List<AirfieldStaff.AirfieldStaffEntity> airfieldStaff;
	public List<Terminal.TerminalEntity> terminals;
	public List<AirfieldStaff.AirfieldStaffEntity> externalSupplyStaff;
    [Obsolete] public List<GlobalEntity> beltEntities;
	public GlobalEntity contractsInfo;

	public TerrainManager.TerrainManagerEntity terrainManager;
	public CameraMovement.CameraMovementEntity cameraEntity;

    public List<NotificationData> notifications;
    public Dictionary<string, NotificationManager.TriggeredNotificationInfo> triggeredNotifications;
    public Dictionary<NotificationData.Type, NotificationData.Settings> notificationSettings;

    public BaseStatiscticManager<MetricType>.StatisticSnapShot statistic;
    
    [Obsolete] public List<GlobalEntity> quests;
    [Obsolete] public List<GlobalEntity> tasks;
    public List<GlobalEntity> airlinesEntities;

	public Dictionary<string, List<string>> lockedItems;

	public TrafficSystem.Lane.FullLaneDataProvider[] removedLanes;

	public AirlinerDeadlineManager.AirlinerDeadlineManagerEntity deadlineManagerEntity;

	/// <summary>
	/// Keyed by JobType, which relies on JobType's Equals and GetHashCode comparing both type and
	/// value.
	/// </summary>
	public Dictionary<JobType, SuppliesManagement.ResourceContractManager.Data> resourceContractManager;
	public Dictionary<TimeSpan, float> fuelMonitor;

	public LoansManager.LoansManagerEntity loansManagerEntity;

	public string gameMode;

	public int activeAirliners;

	public ExternalRoadsLoader.Data externalRoadsData;

    public ulong lastRoadNetworkGroupId;
    public ulong lastTerminalNetworkGroupId;

    /// <summary>
    /// Only name and saveDate are set here; everything else keeps its initializer or default.
    /// </summary>
    public SaveData(string name, DateTime saveDate)
	{
		this.name = name;
		this.saveDate = saveDate;
	}
}
