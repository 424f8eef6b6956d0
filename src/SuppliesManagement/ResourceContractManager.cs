/*
 * Manages supplier contracts for transferable resources, keeping one Data object per job type in a
 * dictionary that is saved and loaded with the game. Signing a recurring contract schedules a
 * timed delivery part. When the timer fires, a supply vehicle is spawned toward the facility and
 * the next part for the same contract is scheduled, so each signed contract keeps a chain of
 * deliveries until it is cancelled. Instant contracts are charged and dispatched at once and never
 * join the signed set. Active parts are kept sorted by base delivery time, and a per-contract
 * cache of the earliest part is rebuilt after changes. The outer class ties this to the game
 * lifecycle: it rebuilds runtime state after load, prunes inconsistent parts, buffers facility
 * changes to handle them once per frame, replays road changes when build mode ends, and adds debug
 * console commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Classes.Core;
using ExtensionMethods;
using Newtonsoft.Json;
using DrateLix;
using DrateLix.Commands;
using DrateLix.Console;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Roads;
using DrateLix.Time;
using DrateLix.Utilities;
using TrafficSystem;
using static TrafficSystem.Trip;
using UnityEngine;

namespace SuppliesManagement
{
    /// <summary>
    /// Owns the per-job-type Data objects and relays save/load, scene, frame-update, road and
    /// facility events to them.
    /// </summary>
    [Serializable]
    public sealed class ResourceContractManager : ISaveData, IConsoleCommandProvider, IUnityUpdate, ISceneChangedObserver
    {
        /// <summary>
        /// Snapshot of the earliest active part of a signed contract, filled by Redistribute from
        /// that part's start time and base delivery time.
        /// </summary>
        public class ActiveDeliveryInfo
        {
            public DateTime startTime;

            public DateTime deliveryTime;
        }

        /// <summary>
        /// Contract and delivery state for a single job type. The NonSerialized fields are rebuilt
        /// by Setup, which must run after construction or loading before anything else is used,
        /// because most methods read the price list, finance manager or settings that Setup
        /// assigns.
        /// </summary>
        [Serializable]
        public class Data
        {
            /// <summary>
            /// Passed as the second argument to TimeManager.GetDaysOffsetForTime whenever a
            /// delivery date is computed from a contract's time of day.
            /// </summary>
            private const int ForbiddenSpan = 3;

            [NonSerialized]
            private Dictionary<string, ResourceContractSettings> m_contractSettings;

            [NonSerialized]
            private Dictionary<string, Dictionary<ContractType, List<ResourceContract>>> m_groupedContracts;

            [NonSerialized]
            private FinanceManager m_financeManager;

            [NonSerialized]
            private ResourceStorageManager.Data m_storageData;

            [NonSerialized]
            private Dictionary<ResourceContract, ActiveDeliveryInfo> m_nextDeliveryForContract;

            [NonSerialized]
            private PriceList m_priceList;

            /// <summary>
            /// Not serialized; after loading, Setup restores it from the dictionary key in
            /// LoadGame.
            /// </summary>
            [NonSerialized]
            public JobType jobType;

            /// <summary>
            /// Raised after Sign, Cancel and Change finish updating state, so handlers see the new
            /// contract set.
            /// </summary>
            [NonSerialized]
            public Action<ResourceContract, ContractChangeType> contractHasBeenChanged;

            [NonSerialized]
            private ExternalSupplyStaffManager m_supplyStaffManager;

            [NonSerialized]
            public Action<ResourceStorageManager.DeliveryPart> newDeliveryStarted;

            [NonSerialized]
            public Action<ResourceStorageManager.DeliveryPart> deliveryHasBeenDone;

            /// <summary>
            /// Signed recurring contracts by id. Instant contracts are never added here, so they
            /// get no follow-up deliveries and no cache entry.
            /// </summary>
            public Dictionary<ulong, ResourceContract> contracts = new Dictionary<ulong, ResourceContract>();

            /// <summary>
            /// Pending and running delivery parts. Each path in this class that adds or reschedules
            /// a part re-sorts the list by deliveryBaseTime, ascending, so index 0 is the earliest.
            /// </summary>
            private List<ResourceStorageManager.DeliveryPart> m_activeDeliveries = new List<ResourceStorageManager.DeliveryPart>();

            public List<ResourceStorageManager.DeliveryPart> activeDeliveries => m_activeDeliveries;

            /// <summary>
            /// Looks only at the earliest part. It is true only when that part has already started,
            /// even if a later part has started.
            /// </summary>
            public bool hasActiveDelivery
            {
                get
                {
                    if (m_activeDeliveries.Count > 0)
                    {
                        return m_activeDeliveries[0].deliveryStarted;
                    }

                    return false;
                }
            }

            public Dictionary<string, ResourceContractSettings> contractSettings => m_contractSettings;

            /// <summary>
            /// Builds a new list from contracts.Values on each call, so callers may modify the
            /// contract dictionary while iterating over it.
            /// </summary>
            public List<ResourceContract> signedContracts => contracts.Values.ToList();

            /// <summary>
            /// Fetched from ResourceStorageManager on first use and cached for later calls.
            /// </summary>
            private ResourceStorageManager.Data storageData => m_storageData ?? (m_storageData = DependencyResolver.Get<ResourceStorageManager>(instantiate: true).GetStorageData(jobType));

            public ExternalSupplyStaffManager supplyStaffManager => m_supplyStaffManager;

            /// <summary>
            /// Only stores the staff manager. Setup must still be called before the object is
            /// usable.
            /// </summary>
            public Data(ExternalSupplyStaffManager supplyStaffManager)
            {
                m_supplyStaffManager = supplyStaffManager;
            }

            /// <summary>
            /// Unit price for this job type's resource, looked up under the Resource category with
            /// the key from GetResourceId.
            /// </summary>
            public float GetAdjustedPrice()
            {
                PriceList.Category category = PriceList.Category.Resource;
                return m_priceList.GetCurrentPrice(category, GetResourceId(jobType));
            }

            /// <summary>
            /// Only the fuel, mail and cargo jobs map to a resource type. Every other job type,
            /// water and waste included, gives Unknown.
            /// </summary>
            public static ResourceType GetResourceType(JobType jobType)
            {
                if (JobType.IsTheSame(RegularJobs.TransferFuel, jobType))
                {
                    return ResourceType.Fuel;
                }

                if (JobType.IsTheSame(RegularJobs.TransferMail, jobType))
                {
                    return ResourceType.Mail;
                }

                if (JobType.IsTheSame(RegularJobs.TransferCargo, jobType))
                {
                    return ResourceType.Cargo;
                }

                return ResourceType.Unknown;
            }

            /// <summary>
            /// Rebuilds all runtime state. The template catalog and the delivery cache are
            /// recreated rather than appended to, so Setup can run both for a new game and again
            /// after LoadGame.
            /// </summary>
            public void Setup(JobType jobType, ExternalSupplyStaffManager supplyStaffManager)
            {
                this.jobType = jobType;
                m_supplyStaffManager = supplyStaffManager;
                m_groupedContracts = new Dictionary<string, Dictionary<ContractType, List<ResourceContract>>>();
                m_priceList = DependencyResolver.Get<PriceList>(instantiate: true);
                m_financeManager = DependencyResolver.Get<FinanceManager>(instantiate: true);
                m_contractSettings = SettingsProvider.Get<Dictionary<string, ResourceContractSettings>>(SettingsProvider.ResourceContractsSettings);
                m_nextDeliveryForContract = new Dictionary<ResourceContract, ActiveDeliveryInfo>();
                ResourceType resourceType = GetResourceType(jobType);
                foreach (ResourceContractSettings value in m_contractSettings.Values)
                {
                    if (value.resourceType == resourceType)
                    {
                        string supplierName = value.supplierName;
                        Dictionary<ContractType, List<ResourceContract>> contractsByType = m_groupedContracts.GetOrCreate(supplierName);
                        ResourceContract resourceContract = new ResourceContract
                        {
                            settingsId = value.contractId,
                            settings = value
                        };
                        // The inner list is created the first time a contract type appears for a
                        // supplier.
                        if (!contractsByType.TryGetValue(value.type, out var contractsOfType))
                        {
                            contractsOfType = new List<ResourceContract>();
                            contractsByType.Add(value.type, contractsOfType);
                        }

                        contractsOfType.Add(resourceContract);
                    }
                }

                // Signed contracts restored from a save get their settings objects re-linked by
                // settingsId.
                foreach (ResourceContract signedContract in signedContracts)
                {
                    UpdateSettings(signedContract);
                }

                // Rebuilds the next-delivery cache so it matches the restored contracts.
                Redistribute();
            }

            /// <summary>
            /// Restarts saved parts with SpawnSupplyVehicle as their timer callback. Loaded runs
            /// this after RemoveStaleDeliveryParts, so only surviving parts are restarted.
            /// </summary>
            public void SetupActiveDeliveries()
            {
                if (m_activeDeliveries == null)
                {
                    return;
                }

                foreach (ResourceStorageManager.DeliveryPart activeDelivery in m_activeDeliveries)
                {
                    activeDelivery.SetupFromSave(SpawnSupplyVehicle);
                }
            }

            /// <summary>
            /// When the id is unknown, an error is logged and default settings are attached, so
            /// settings is never left null for the code that reads it next.
            /// </summary>
            private void UpdateSettings(ResourceContract resourceContract)
            {
                if (m_contractSettings.TryGetValue(resourceContract.settingsId, out var value))
                {
                    resourceContract.settings = value;
                }
                else
                {
                    Debug.LogError("couldn't find contract settings " + resourceContract.settingsId);
                    resourceContract.settings = new ResourceContractSettings();
                }
            }

            public void Sign(string contractId, float amount, TimeSpan deliveryTime, out ulong entityId)
            {
                // The delivery time must fall in [00:00, 24:00). For example, 23:59 is accepted,
                // while 24:00 or a negative span returns InvalidId and creates nothing.
                if (deliveryTime < TimeSpan.Zero || deliveryTime >= TimeSpan.FromDays(1.0))
                {
                    Debug.Log("wrong delivery time should be in range [0, 24)");
                    entityId = GlobalEntity.InvalidId;
                    return;
                }

                ResourceContract resourceContract = new ResourceContract
                {
                    settingsId = contractId,
                    amount = amount,
                    deliveryTime = deliveryTime
                };
                // Settings must be attached before the private Sign, which reads the contract
                // type, costs and arrival status from them.
                UpdateSettings(resourceContract);
                Sign(resourceContract);
                entityId = resourceContract.id;
            }

            /// <summary>
            /// The due date is today's date plus addDays plus the contract's time of day. For
            /// example, 14:30 with addDays 1 gives tomorrow at 14:30.
            /// </summary>
            private ResourceStorageManager.DeliveryPart SetupDeliveryForResourceContract(ResourceContract resourceContract, int addDays = 0)
            {
                DateTime dateTime = TimeManager.Now.Date.AddDays(addDays).Add(resourceContract.deliveryTime);
                ResourceStorageManager.DeliveryPart deliveryPart = new ResourceStorageManager.DeliveryPart(resourceContract.id, resourceContract.settingsId, jobType, resourceContract.settings.statusOnArriving, dateTime, resourceContract.amount, GetPrice(resourceContract));
                // When the timer fires, it calls SpawnSupplyVehicle, which schedules the next part
                // for the contract.
                deliveryPart.StartTimer(SpawnSupplyVehicle);
                m_activeDeliveries.Add(deliveryPart);
                m_activeDeliveries.Sort((ResourceStorageManager.DeliveryPart d1, ResourceStorageManager.DeliveryPart d2) => d1.deliveryBaseTime.CompareTo(d2.deliveryBaseTime));
                return deliveryPart;
            }

            /// <summary>
            /// Drops the pending parts of a contract, freeing their routes and stopping their
            /// timers first so a removed part can't fire. Parts already started stay until
            /// RemoveDeliveryPart.
            /// </summary>
            public void RemoveAllNotStartedForContractId(ulong contractId)
            {
                m_activeDeliveries.RemoveAll(delegate (ResourceStorageManager.DeliveryPart delivery)
                {
                    if (delivery.signedContractId != contractId)
                    {
                        return false;
                    }

                    if (delivery.deliveryStarted)
                    {
                        return false;
                    }

                    delivery.FreeRoutes();
                    delivery.StopTimer();
                    return true;
                });
            }

            private void Sign(ResourceContract resourceContract)
            {
                // An instant contract becomes one part due now. It is paid immediately and
                // dispatched right away, and it is never stored in contracts.
                if (resourceContract.settings.type == ContractType.Instant)
                {
                    ResourceStorageManager.DeliveryPart deliveryPart = new ResourceStorageManager.DeliveryPart(resourceContract.id, resourceContract.settingsId, jobType, resourceContract.settings.statusOnArriving, TimeManager.Now, resourceContract.amount, GetPrice(resourceContract));
                    // Payment is taken on the next line, so the part must not charge again when it
                    // arrives.
                    deliveryPart.withdrawOnDelivery = false;
                    WithdrawFunds(deliveryPart.price);
                    deliveryPart.SetupInstantDelivery();
                    // The vehicle is spawned before the part is listed. Because the contract isn't
                    // in contracts, SpawnSupplyVehicle schedules no follow-up.
                    SpawnSupplyVehicle(deliveryPart);
                    m_activeDeliveries.Add(deliveryPart);
                    m_activeDeliveries.Sort((ResourceStorageManager.DeliveryPart d1, ResourceStorageManager.DeliveryPart d2) => d1.deliveryBaseTime.CompareTo(d2.deliveryBaseTime));
                    contractHasBeenChanged?.Invoke(resourceContract, ContractChangeType.Signed);
                    return;
                }

                // The recurring path. Dictionary.Add throws if a contract with the same id is
                // already signed.
                resourceContract.status = ResourceContract.Status.Signed;
                contracts.Add(resourceContract.id, resourceContract);
                // Cancel subtracts the same settings value, so the running workflow cost tracks
                // the signed contracts.
                m_financeManager.workFlowCost += resourceContract.settings.workflowCost;
                // The first part is due at the contract time, shifted by the day offset from
                // TimeManager.
                SetupDeliveryForResourceContract(resourceContract, TimeManager.GetDaysOffsetForTime(resourceContract.deliveryTime, ForbiddenSpan));
                Redistribute();
                contractHasBeenChanged?.Invoke(resourceContract, ContractChangeType.Signed);
            }

            /// <summary>
            /// The indexer throws KeyNotFoundException for an unknown id, and also for an instant
            /// contract, which is never stored. Settings are re-linked so the fee and workflow cost
            /// come from the current settings.
            /// </summary>
            public void Cancel(ulong contractId)
            {
                ResourceContract resourceContract = contracts[contractId];
                UpdateSettings(resourceContract);
                Cancel(resourceContract);
            }

            private void Cancel(ResourceContract resourceContract)
            {
                // The contract is removed before Redistribute, so its cache entry disappears.
                // Pending parts are dropped afterwards, while started ones run to completion.
                contracts.Remove(resourceContract.id);
                m_financeManager.WithdrawFunds(resourceContract.settings.cancellationFee, FinanceManager.ExpenceCategory.Penalties);
                Redistribute();
                RemoveAllNotStartedForContractId(resourceContract.id);
                m_financeManager.workFlowCost -= resourceContract.settings.workflowCost;
                contractHasBeenChanged?.Invoke(resourceContract, ContractChangeType.Cancelled);
            }

            /// <summary>
            /// The indexer throws for an unknown id. newDeliveryTime is used as given, with no
            /// range check here.
            /// </summary>
            public void Change(ulong contractId, TimeSpan newDeliveryTime)
            {
                ResourceContract resourceContract = contracts[contractId];
                UpdateSettings(resourceContract);
                Change(resourceContract, newDeliveryTime);
            }

            private void Change(ResourceContract resourceContract, TimeSpan newDeliveryTime)
            {
                resourceContract.deliveryTime = newDeliveryTime;
                // Finds the earliest part of this contract that has not started yet.
                ResourceStorageManager.DeliveryPart deliveryPart = m_activeDeliveries.Find((ResourceStorageManager.DeliveryPart part) => part.signedContractId == resourceContract.id && !part.deliveryStarted);
                int daysOffsetForTime = TimeManager.GetDaysOffsetForTime(resourceContract.deliveryTime, ForbiddenSpan);
                // When every part has already started, nothing is pending, so a fresh part is
                // scheduled at the new time.
                if (deliveryPart == null)
                {
                    RemoveAllNotStartedForContractId(resourceContract.id);
                    SetupDeliveryForResourceContract(resourceContract, daysOffsetForTime);
                }
                else
                {
                    // Otherwise the pending part is moved to today plus the new time plus the day
                    // offset. For example, 09:00 with offset 1 gives tomorrow at 09:00, and then
                    // the list is re-sorted.
                    DateTime dateTime = TimeManager.Now.Date.Add(newDeliveryTime);
                    dateTime = dateTime.AddDays(daysOffsetForTime);
                    deliveryPart.ChangeDeliveryTime(dateTime);
                    m_activeDeliveries.Sort((ResourceStorageManager.DeliveryPart d1, ResourceStorageManager.DeliveryPart d2) => d1.deliveryBaseTime.CompareTo(d2.deliveryBaseTime));
                }

                Redistribute();
                contractHasBeenChanged?.Invoke(resourceContract, ContractChangeType.Changed);
            }

            public float GetPrice(ResourceContract resourceContract)
            {
                float adjustedPrice = GetAdjustedPrice();
                // Discount is a fraction off the unit price. For example, a 0.2 discount, a price
                // of 5 and an amount of 100 give 0.8 × 5 × 100 = 400.
                return (1f - resourceContract.settings.supplierDiscount) * adjustedPrice * resourceContract.amount;
            }

            /// <summary>
            /// Counts the distinct contract ids in the active list, capped at maxCount. For
            /// example, ids [7, 7, 9] count as 2, or as 1 when maxCount is 1.
            /// </summary>
            public int GetNextDeliveriesCount(int maxCount)
            {
                int distinctCount = 0;
                for (int i = 0; i < m_activeDeliveries.Count; i++)
                {
                    bool seenBefore = false;
                    ResourceStorageManager.DeliveryPart deliveryPart = m_activeDeliveries[i];
                    for (int j = 0; j < i; j++)
                    {
                        if (deliveryPart.signedContractId == m_activeDeliveries[j].signedContractId)
                        {
                            seenBefore = true;
                            break;
                        }
                    }

                    if (!seenBefore)
                    {
                        distinctCount++;
                    }
                }

                return Math.Min(distinctCount, maxCount);
            }

            /// <summary>
            /// Lazy iterator that yields the first, and therefore earliest, part of each distinct
            /// contract. The limit is computed on the first MoveNext and checked only after a
            /// yield, so a count of zero or less still yields the first part of a non-empty list.
            /// </summary>
            public IEnumerable<ResourceStorageManager.DeliveryPart> GetNextDeliveries(int count)
            {
                int fixedCount = GetNextDeliveriesCount(count);
                for (int i = 0; i < m_activeDeliveries.Count; i++)
                {
                    bool seenBefore = false;
                    ResourceStorageManager.DeliveryPart deliveryPart = m_activeDeliveries[i];
                    for (int j = 0; j < i; j++)
                    {
                        if (deliveryPart.signedContractId == m_activeDeliveries[j].signedContractId)
                        {
                            seenBefore = true;
                            break;
                        }
                    }

                    if (!seenBefore)
                    {
                        yield return m_activeDeliveries[i];
                        int num = fixedCount - 1;
                        fixedCount = num;
                        if (num <= 0)
                        {
                            break;
                        }
                    }
                }
            }

            /// <summary>
            /// Returns the earliest part only when it has started. Otherwise it returns null, even
            /// if a later part has started.
            /// </summary>
            public ResourceStorageManager.DeliveryPart GetNearestActiveDelivery()
            {
                ResourceStorageManager.DeliveryPart deliveryPart = ((m_activeDeliveries.Count == 0) ? null : m_activeDeliveries[0]);
                if (deliveryPart == null || !deliveryPart.deliveryStarted)
                {
                    return null;
                }

                return deliveryPart;
            }

            /// <summary>
            /// Records each signed contract's earliest active part in the cache. Contracts with no
            /// part get no entry.
            /// </summary>
            private void Redistribute()
            {
                m_nextDeliveryForContract.Clear();
                HashSet<ulong> nonRedistrubitedContracts = new HashSet<ulong>(signedContracts.ConvertAll((ResourceContract x) => x.id));
                foreach (ResourceStorageManager.DeliveryPart activeDelivery in activeDeliveries)
                {
                    // HashSet.Remove returns true only the first time an id is seen, so later
                    // parts of the same contract are skipped. Parts of instant or cancelled
                    // contracts are skipped because their ids were never in the set.
                    if (nonRedistrubitedContracts.Remove(activeDelivery.signedContractId) && contracts.TryGetValue(activeDelivery.signedContractId, out var value))
                    {
                        m_nextDeliveryForContract.Add(value, new ActiveDeliveryInfo
                        {
                            startTime = activeDelivery.startTime,
                            deliveryTime = activeDelivery.deliveryBaseTime
                        });
                    }
                }
            }

            /// <summary>
            /// Returns null when the contract has no pending or running part.
            /// </summary>
            public ActiveDeliveryInfo GetNextDate(ResourceContract resourceContract)
            {
                m_nextDeliveryForContract.TryGetValue(resourceContract, out var value);
                return value;
            }

            /// <summary>
            /// Timer callback of every recurring part. The settings indexer throws
            /// KeyNotFoundException if the part's settingsId is missing. The spawned vehicle is
            /// given a supply strategy and sent toward the part's facility along its precomputed
            /// trips.
            /// </summary>
            private void SpawnSupplyVehicle(ResourceStorageManager.DeliveryPart deliveryPart)
            {
                string supplierName = m_contractSettings[deliveryPart.settingsId].supplierName;
                Settings.StaffSettings supplyVehicleSettings = DependencyResolver.Get<ExternalRoadsLoader>(instantiate: true).GetSupplyVehicleSettings(supplierName);
                AirfieldStrategyStaff airfieldStrategyStaff = supplyStaffManager.SpawnVehicle(supplyVehicleSettings, supplierName) as AirfieldStrategyStaff;
                // The float amount is truncated to whole units, so 12.7 becomes 12.
                JobDescription jobDescription = new JobDescription(deliveryPart.jobType, (int)deliveryPart.amount, 1);
                JobPart currentJobPart = jobDescription.AddExecutor(airfieldStrategyStaff as ILoadingVehicle, (int)deliveryPart.amount);
                SupplyStrategy supplyStrategy = new SupplyStrategy(airfieldStrategyStaff, deliveryPart.facility, currentJobPart, deliveryPart, supplierName);
                airfieldStrategyStaff.strategy = supplyStrategy;
                supplyStrategy.MoveToFacility(deliveryPart.tripsToData);
                // Scheduling the next part here is what makes a signed contract recur. A cancelled
                // or instant contract fails this lookup and ends its chain.
                if (contracts.TryGetValue(deliveryPart.signedContractId, out var value))
                {
                    SetupDeliveryForResourceContract(value, TimeManager.GetDaysOffsetForTime(value.deliveryTime, ForbiddenSpan));
                }

                newDeliveryStarted?.Invoke(deliveryPart);
            }

            /// <summary>
            /// Redistribute runs after removal, so the cache moves on to the contract's following
            /// part before listeners are told.
            /// </summary>
            public void RemoveDeliveryPart(ResourceStorageManager.DeliveryPart deliveryPart)
            {
                m_activeDeliveries.Remove(deliveryPart);
                Redistribute();
                deliveryHasBeenDone?.Invoke(deliveryPart);
            }

            /// <summary>
            /// Adds resources to storage without charging anything.
            /// </summary>
            public void Supply(string group, int amount)
            {
                storageData.AddResources(group, amount);
            }

            /// <summary>
            /// Charges the amount under the ResourceSupply expense category.
            /// </summary>
            public void WithdrawFunds(float price)
            {
                m_financeManager.WithdrawFunds(price, FinanceManager.ExpenceCategory.ResourceSupply);
            }

            private void Supply(string group, int amount, float price)
            {
                storageData.AddResources(group, amount);
                m_financeManager.WithdrawFunds(price, FinanceManager.ExpenceCategory.ResourceSupply);
            }

            public int GetSupplyExtraResourceAmount(IResourceStorage resourceStorage)
            {
                // Free capacity. For example, a capacity of 500 holding 320 gives 180.
                return resourceStorage.capacity - resourceStorage.GetAmount();
            }

            public float GetSupplyExtraResourcePrice(IResourceStorage resourceStorage, float costMultiplier)
            {
                // Cost of filling the free capacity. For example, 180 units at a unit price of 2
                // with multiplier 1.5 cost 540.
                return GetSupplyExtraResourceAmount(resourceStorage) * GetAdjustedPrice() * costMultiplier;
            }

            /// <summary>
            /// Number of suppliers offering contracts for this job type's resource.
            /// </summary>
            public int GetGroupedContractsCount()
            {
                return m_groupedContracts.Count;
            }

            public Dictionary<ContractType, List<ResourceContract>> Get(int index)
            {
                // Copies the values into a list on each call. The index follows dictionary
                // enumeration order, and an out-of-range index throws ArgumentOutOfRangeException.
                return m_groupedContracts.Values.ToList()[index];
            }

            /// <summary>
            /// Empties the catalog and the signed contracts and detaches the delivery listeners.
            /// The active parts and contractHasBeenChanged are left untouched.
            /// </summary>
            public void Clear()
            {
                m_groupedContracts.Clear();
                contracts.Clear();
                newDeliveryStarted = null;
                deliveryHasBeenDone = null;
            }

            /// <summary>
            /// Parts whose trips could not be resolved retry starting their timers once the road
            /// network has changed.
            /// </summary>
            public void RoadsChanged()
            {
                foreach (ResourceStorageManager.DeliveryPart activeDelivery in m_activeDeliveries)
                {
                    if (activeDelivery.requireTripResolve)
                    {
                        activeDelivery.TryToStartTimer();
                    }
                }
            }

            /// <summary>
            /// Every part is told about the facility change. HandleFacilityStateChange only calls
            /// this for job types the facility supports.
            /// </summary>
            public void FacilityStateChanged(ILoadFacility_New loadFacilityNew, FacilitiesManager.FacilityState newState)
            {
                foreach (ResourceStorageManager.DeliveryPart activeDelivery in m_activeDeliveries)
                {
                    activeDelivery.HandleFacilityStateChange(loadFacilityNew, newState);
                }
            }

            /// <summary>
            /// Repairs loaded state so each signed contract with parts keeps exactly one matching
            /// pending part, while started parts are left alone.
            /// </summary>
            public void RemoveStaleDeliveryParts()
            {
                _ = TimeManager.Now;
                TimeSpan timeSpan = TimeSpan.FromDays(1.0);
                // A time of a day or more is reduced by exactly one day. For example, 26:00
                // becomes 02:00, but 50:00 only becomes 26:00.
                foreach (ResourceContract value in contracts.Values)
                {
                    if (value.deliveryTime >= timeSpan)
                    {
                        value.deliveryTime -= timeSpan;
                    }
                }

                List<ResourceStorageManager.DeliveryPart> duplicateParts = new List<ResourceStorageManager.DeliveryPart>();
                List<ulong> staleContractIds = new List<ulong>();
                foreach (IGrouping<ulong, ResourceStorageManager.DeliveryPart> item in m_activeDeliveries.GroupBy((ResourceStorageManager.DeliveryPart x) => x.signedContractId))
                {
                    bool hasContract = contracts.TryGetValue(item.Key, out var contract);
                    bool matchingPartFound = false;
                    foreach (ResourceStorageManager.DeliveryPart part in item)
                    {
                        // Parts already under way are never removed here.
                        if (part.deliveryStarted)
                        {
                            continue;
                        }

                        // The first pending part whose amount and time of day equal the contract's
                        // is kept. For example, for a contract of 100 at 14:00, the first part of
                        // 100 due at 14:00 is kept and a second such part is treated as a
                        // duplicate.
                        if (hasContract && !matchingPartFound && part.amount == contract.amount)
                        {
                            TimeSpan timeOfDay = part.deliveryBaseTime.TimeOfDay;
                            if (timeOfDay == contract.deliveryTime)
                            {
                                matchingPartFound = true;
                                continue;
                            }
                        }

                        // Every other pending part is marked as a duplicate. This includes each
                        // pending part whose contract id is not in contracts.
                        duplicateParts.Add(part);
                    }

                    // A signed contract with parts but no matching pending part is dropped.
                    // Contracts with no parts at all never reach this loop and are kept.
                    if (!matchingPartFound && contracts.ContainsKey(item.Key))
                    {
                        staleContractIds.Add(item.Key);
                    }
                }

                if (staleContractIds.Count > 0)
                {
                    Debug.LogWarning($"removing {staleContractIds.Count} old contracts");
                    staleContractIds.ForEach(delegate (ulong x)
                    {
                        contracts.Remove(x);
                    });
                    staleContractIds.ForEach(delegate (ulong x)
                    {
                        // All parts of a dropped contract are removed, including started ones.
                        m_activeDeliveries.RemoveAll((ResourceStorageManager.DeliveryPart d) => d.signedContractId == x);
                    });
                }

                if (duplicateParts.Count > 0)
                {
                    Debug.LogWarning($"removing {duplicateParts.Count} duplicated deliveries");
                    foreach (ResourceStorageManager.DeliveryPart part in duplicateParts)
                    {
                        m_activeDeliveries.Remove(part);
                        Debug.LogWarning($"removing {part.deliveryBaseTime} duplicated deliveries");
                    }
                }
            }
        }

        /// <summary>
        /// Created on first access through supplyStaffManager.
        /// </summary>
        private ExternalSupplyStaffManager m_supplyStaffManager;

        /// <summary>
        /// Set by RoadsUpdated and consumed by BuildModeChanged.
        /// </summary>
        private bool m_roadsChanged;

        /// <summary>
        /// Holds one pending facility change, either to merge with the next event or to handle in
        /// UnityUpdate.
        /// </summary>
        private FacilitiesManager.FacilityStateChange m_facilityStateChange;

        public ExternalSupplyStaffManager supplyStaffManager => m_supplyStaffManager ?? (m_supplyStaffManager = new ExternalSupplyStaffManager());

        public Data GetData(JobType jobType)
        {
            // Logs a warning and returns null when the job type has no data.
            if (!datas.TryGetValue(jobType, out var value))
            {
                Debug.LogWarning($"no data for job type {jobType}");
            }

            return value;
        }

        /// <summary>
        /// Localized resource name for the five transfer jobs, or an empty string for any other job
        /// type.
        /// </summary>
        public static string GetDisplayResourceString(JobType jobType)
        {
            if (JobType.IsTheSame(RegularJobs.TransferFuel, jobType))
            {
                return LocalizationManager.GetLocalized("FUEL_RESOURCE_DISPLAY_NAME");
            }

            if (JobType.IsTheSame(RegularJobs.TransferMail, jobType))
            {
                return LocalizationManager.GetLocalized("MAIL_RESOURCE_DISPLAY_NAME");
            }

            if (JobType.IsTheSame(RegularJobs.TransferCargo, jobType))
            {
                return LocalizationManager.GetLocalized("CARGO_RESOURCE_DISPLAY_NAME");
            }

            if (JobType.IsTheSame(RegularJobs.TransferWater, jobType))
            {
                return LocalizationManager.GetLocalized("WATER_RESOURCE_DISPLAY_NAME");
            }

            if (JobType.IsTheSame(RegularJobs.TransferWaste, jobType))
            {
                return LocalizationManager.GetLocalized("WASTE_RESOURCE_DISPLAY_NAME");
            }

            return string.Empty;
        }

        /// <summary>
        /// Saved as-is by SaveGame and replaced as a whole by LoadGame.
        /// </summary>
        private Dictionary<JobType, Data> datas = new Dictionary<JobType, Data>();

        /// <summary>
        /// Key used for price lookups in GetAdjustedPrice. Any job type other than the five
        /// transfer jobs gives an empty string.
        /// </summary>
        public static string GetResourceId(JobType jobType)
        {
            if (JobType.IsTheSame(RegularJobs.TransferFuel, jobType))
            {
                return "Fuel";
            }

            if (JobType.IsTheSame(RegularJobs.TransferMail, jobType))
            {
                return "Mail";
            }

            if (JobType.IsTheSame(RegularJobs.TransferCargo, jobType))
            {
                return "Cargo";
            }

            if (JobType.IsTheSame(RegularJobs.TransferWater, jobType))
            {
                return "Water";
            }

            if (JobType.IsTheSame(RegularJobs.TransferWaste, jobType))
            {
                return "Waste";
            }

            return string.Empty;
        }

        /// <summary>
        /// Walks the list in order and returns the last contract before the first locked one. For
        /// example, [A free, B free, C locked, D free] gives B, and a locked first entry gives
        /// null.
        /// </summary>
        public static ResourceContract GetLatestContractAvailable(List<ResourceContract> contracts)
        {
            if (contracts == null || contracts.Count == 0)
            {
                return null;
            }

            ResourceContract result = null;
            LockManager lockManager = DependencyResolver.Get<LockManager>(instantiate: true);
            foreach (ResourceContract contract in contracts)
            {
                if (!lockManager.IsItemAvailable("SupplyContract", contract.settingsId))
                {
                    break;
                }

                result = contract;
            }

            return result;
        }

        public ResourceContractManager()
        {
            // Registers once for scene notifications. OnSceneExit unregisters this, so the
            // instance gets no further scene events after it.
            ObserversManager<ISceneChangedObserver>.Add(this);
        }

        /// <summary>
        /// Creates and sets up one Data per resource job type. Dictionary.Add throws if datas
        /// already holds a type, so it must be empty here.
        /// </summary>
        public void NewGame(GameSetup gameSetup)
        {
            foreach (JobType type in ResourceHelper.types)
            {
                Data data = new Data(supplyStaffManager);
                data.Setup(type, supplyStaffManager);
                datas.Add(type, data);
            }

            supplyStaffManager.NewGame(gameSetup);
        }

        private void RoadsUpdated()
        {
            m_roadsChanged = true;
        }

        public void NewGameLoaded(GameSetup gameSetup)
        {
            supplyStaffManager.NewGameLoaded(gameSetup);
            // Subscribing twice would call the handler twice, so this is paired with the removal
            // in PrepareToLoadGame.
            DependencyResolver.Get<FacilitiesManager>(instantiate: true).facilityStateChangedEvent += FacilityStateChangedEvent;
        }

        public void SaveGame(SaveData saveData)
        {
            // Stores the live dictionary itself in the save data, not a copy.
            saveData.resourceContractManager = datas;
            supplyStaffManager.SaveGame(saveData);
        }

        /// <summary>
        /// Clears each Data and then drops them all, and unsubscribes from facility events until
        /// Loaded subscribes again.
        /// </summary>
        public void PrepareToLoadGame()
        {
            foreach (KeyValuePair<JobType, Data> data in datas)
            {
                data.Value.Clear();
            }

            datas.Clear();
            supplyStaffManager.PrepareToLoadGame();
            DependencyResolver.Get<FacilitiesManager>(instantiate: true).facilityStateChangedEvent -= FacilityStateChangedEvent;
        }

        /// <summary>
        /// The deserialized dictionary replaces the current one. Setup then rebuilds each entry's
        /// runtime state, including its job type taken from the key.
        /// </summary>
        public void LoadGame(SaveData saveData)
        {
            datas = saveData.resourceContractManager;
            foreach (KeyValuePair<JobType, Data> data in datas)
            {
                data.Value.Setup(data.Key, supplyStaffManager);
            }
        }

        /// <summary>
        /// The order matters: stale parts are pruned before timers restart, then supply staff is
        /// restored, and only then are facility events accepted.
        /// </summary>
        public void Loaded(SaveData saveData)
        {
            foreach (KeyValuePair<JobType, Data> data in datas)
            {
                data.Value.RemoveStaleDeliveryParts();
            }

            foreach (KeyValuePair<JobType, Data> data in datas)
            {
                data.Value.SetupActiveDeliveries();
            }

            if (saveData.externalSupplyStaff != null)
            {
                supplyStaffManager.LoadGame(saveData);
            }

            if (saveData.externalSupplyStaff != null)
            {
                supplyStaffManager.Loaded(saveData);
            }

            DependencyResolver.Get<FacilitiesManager>(instantiate: true).facilityStateChangedEvent += FacilityStateChangedEvent;
        }

        /// <summary>
        /// Merges facility events through a one-slot buffer. For example, Removed(F) followed by
        /// Added(F) becomes a single Moved(F), which UnityUpdate handles later.
        /// </summary>
        private void FacilityStateChangedEvent(ILoadFacility_New obj, FacilitiesManager.FacilityState newState)
        {
            if (m_facilityStateChange == null)
            {
                m_facilityStateChange = new FacilitiesManager.FacilityStateChange(obj, newState);
                return;
            }

            if (m_facilityStateChange.facility.entityId == obj.entityId && m_facilityStateChange.newState == FacilitiesManager.FacilityState.Removed && newState == FacilitiesManager.FacilityState.Added)
            {
                m_facilityStateChange = new FacilitiesManager.FacilityStateChange(obj, FacilitiesManager.FacilityState.Moved);
                return;
            }

            if (m_facilityStateChange != null)
            {
                // For any other pair of events, the older buffered change is handled at once and
                // the new one takes its place.
                HandleFacilityStateChange(m_facilityStateChange);
            }

            m_facilityStateChange = new FacilitiesManager.FacilityStateChange(obj, newState);
        }

        /// <summary>
        /// Changes that arrive while clearing or loading are dropped, not deferred.
        /// </summary>
        private void HandleFacilityStateChange(FacilitiesManager.FacilityStateChange facilityStateChange)
        {
            if (!Global.isClearing && !Global.isLoading)
            {
                Debug.Log($"HandleFacilityStateChange facilityId: {facilityStateChange.facility.entityId} state: {facilityStateChange.newState}");
                // Routes are regenerated before the parts react, so they see the updated traffic
                // network.
                DependencyResolver.Get<TrafficSystemManagerSystem>(instantiate: true).RegenerateRoute();
                ILoadFacility_New facility = facilityStateChange.facility;
                foreach (KeyValuePair<JobType, Data> data in datas)
                {
                    // Only Data objects for job types the facility supports are notified.
                    if (facility.IsSupportingJobType(data.Key))
                    {
                        data.Value.FacilityStateChanged(facility, facilityStateChange.newState);
                    }
                }
            }
        }

        /// <summary>
        /// Prints one table row per active part in sorted order, with the same fixed column widths
        /// for the header and each row.
        /// </summary>
        private void DisplaySupplyStatsForData(Data data)
        {
            string format = "{0,10} {1,10} {2,30} {3,7} {4,6} {5,12} {6,8} {7,7}";
            string text = ((data.activeDeliveries.Count != 0) ? $"{data.activeDeliveries.Count} deliveries" : "(None)");
            Debug.Log($"current deliveries info for {data.jobType}: {text}");
            if (data.activeDeliveries.Count != 0)
            {
                Debug.LogFormat(format, "Group", "ContractId", "SettingsId", "Amount", "Price", "StartTime", "Duration", "Started");
                DateTime now = TimeManager.Now;
                foreach (ResourceStorageManager.DeliveryPart activeDelivery in data.activeDeliveries)
                {
                    // 600000000 ticks is 60 seconds, so timeToFacility is read as minutes. For
                    // example, 1.5 gives 90 s, printed as "1:30".
                    TimeSpan timeSpan = new TimeSpan((long)(600000000f * activeDelivery.timeToFacility));
                    // The prefix is added when the start time's day of month differs from today's.
                    string arg = ((activeDelivery.startTime.Day != now.Day) ? "ND " : "") + activeDelivery.startTime.ToString("HH:mm:ss");
                    Debug.LogFormat(format, activeDelivery.group, activeDelivery.signedContractId, activeDelivery.settingsId, activeDelivery.amount, activeDelivery.price, arg, $"{timeSpan.Minutes}:{timeSpan.Seconds}", activeDelivery.deliveryStarted);
                }
            }
        }

        /// <summary>
        /// Adds debug commands to list, inspect and highlight supply deliveries.
        /// </summary>
        public void AddConsoleCommands(ConsoleInterpreter interpreter, CommandManager commandManager)
        {
            interpreter.AddGroup("Supply Deliveries");
            interpreter.AddCommand("sdstat", delegate
            {
                foreach (KeyValuePair<JobType, Data> data in datas)
                {
                    DisplaySupplyStatsForData(data.Value);
                }
            }, "show supply delivery infos");
            // The job name is parsed case-insensitively. An unknown name, or a job type with no
            // data, prints nothing.
            interpreter.AddCommand("sdstat", delegate (string jobType)
            {
                if (Enum.TryParse<RegularJobs>(jobType, ignoreCase: true, out var result) && datas.TryGetValue(JobType.CreateJobType(result), out var value))
                {
                    DisplaySupplyStatsForData(value);
                }
            }, "sdstat <jobType>", interpreter.ListCompletion(() => Enum.GetNames(typeof(RegularJobs))));
            // The index refers to the sorted active list, in the same order that sdactive and
            // sdstat print it.
            interpreter.AddCommand("sd_trip", delegate (string jobType, int deliveryIndex)
            {
                if (Enum.TryParse<RegularJobs>(jobType, ignoreCase: true, out var result) && datas.TryGetValue(JobType.CreateJobType(result), out var value))
                {
                    List<ResourceStorageManager.DeliveryPart> activeDeliveries = value.activeDeliveries;
                    if (deliveryIndex < 0 || deliveryIndex >= activeDeliveries.Count)
                    {
                        Debug.LogWarning($"Delivery with {deliveryIndex} index not found");
                    }
                    else
                    {
                        TrafficSystemManagerSystem trafficSystemManagerSystem = DependencyResolver.Get<TrafficSystemManagerSystem>(instantiate: true);
                        trafficSystemManagerSystem.ClearHighlightedObjects();
                        ResourceStorageManager.DeliveryPart deliveryPart = activeDeliveries[deliveryIndex];
                        // Colors are handed out in order, outbound trips first and the return trip
                        // last, from this four-entry palette.
                        Color[] colors = new Color[4]
                        {
                        Color.white,
                        Color.blue,
                        Color.black,
                        Color.red
                        };
                        if (deliveryPart.requireTripResolve)
                        {
                            Debug.LogWarning("This delivery required trip resolve");
                        }
                        else
                        {
                            int colorIndex = 0;
                            foreach (TripData tripData in deliveryPart.tripsToData.tripDatas)
                            {
                                trafficSystemManagerSystem.AddHighlightedTrip(tripData, colors[colorIndex++]);
                            }

                            trafficSystemManagerSystem.AddHighlightedTrip(deliveryPart.tripFromData, colors[colorIndex++]);
                        }
                    }
                }
            }, "sd_trip <jobType> <deliveryIndex>", interpreter.ListCompletion(() => Enum.GetNames(typeof(RegularJobs))), null);
            // Lists each job type's parts with base time, contract id, started flag, amount and
            // facility.
            interpreter.AddCommand("sdactive", delegate
            {
                foreach (KeyValuePair<JobType, Data> data in datas)
                {
                    Debug.Log($"active for {data.Key}");
                    foreach (ResourceStorageManager.DeliveryPart activeDelivery in data.Value.activeDeliveries)
                    {
                        Debug.Log($"\t{activeDelivery.deliveryBaseTime,-15} ({activeDelivery.signedContractId,-6}) {(activeDelivery.deliveryStarted ? "Started" : string.Empty),-8} {activeDelivery.amount} {activeDelivery.facility}");
                    }
                }
            }, "sdstat <jobType>");
        }

        /// <summary>
        /// Road updates are only flagged while building and applied when build mode is switched
        /// off. The flag is reset on every call, so a change recorded just before switching build
        /// mode on is discarded.
        /// </summary>
        public void BuildModeChanged(bool buildModeOn)
        {
            if (!buildModeOn && m_roadsChanged)
            {
                foreach (KeyValuePair<JobType, Data> data in datas)
                {
                    data.Value.RoadsChanged();
                }
            }

            m_roadsChanged = false;
        }

        /// <summary>
        /// The slot is cleared before handling, so any event raised during the handling is buffered
        /// for the next frame instead of being overwritten.
        /// </summary>
        public void UnityUpdate()
        {
            if (m_facilityStateChange != null)
            {
                FacilitiesManager.FacilityStateChange facilityStateChange = m_facilityStateChange;
                m_facilityStateChange = null;
                HandleFacilityStateChange(facilityStateChange);
            }
        }

        /// <summary>
        /// Starts listening to road updates and frame updates while the scene is active.
        /// </summary>
        public void OnSceneEnter()
        {
            DependencyResolver.Get<NewRoadBuilderManager>(instantiate: true).RoadsUpdated += RoadsUpdated;
            ObserversManager<IUnityUpdate>.Add(this);
        }

        /// <summary>
        /// Undoes OnSceneEnter and also removes the scene-change registration made in the
        /// constructor.
        /// </summary>
        public void OnSceneExit()
        {
            DependencyResolver.Get<NewRoadBuilderManager>(instantiate: true).RoadsUpdated -= RoadsUpdated;
            ObserversManager<IUnityUpdate>.Remove(this);
            ObserversManager<ISceneChangedObserver>.Remove(this);
        }
    }
}
