/*
 * Builds the data an object info panel shows (title, sprite, long description, year, service icons
 * and titled groups of stat rows) from settings that game managers hold and that are looked up
 * through DependencyResolver. Public entry points cover top panel buttons, rewards, building
 * settings ids, placed building or checkpoint entities, vehicles and airliners, and most of them
 * pass the data to private Setup helpers. Each helper appends its groups to data.groups, so the
 * order of the calls fixes the order of the groups. Static dictionaries cache button icons and
 * vehicle data, and one shared object is reused for entity lookups. Several entry points catch
 * every exception and return whatever was filled in before the failure.
 */
using System;
using System.Collections.Generic;
using static LoadActor;
using DrateLix.Airliners;
using DrateLix.Builders.Terminals;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Roads;
using DrateLix.Utilities;
using Settings;
using UnityEngine;
using Object = UnityEngine.Object;

public static class ObjectInfoPanelDataCreator
{
    /// <summary>
    /// Loads the on and off sprites for an item once and caches them under itemName. It loads both
    /// only when either cache lacks the key, and then adds to both. The tuple holds the off sprite
    /// first and the on sprite second. The icon path is built from iconName plus an "_on" or "_off"
    /// suffix.
    /// </summary>
    public static (Sprite, Sprite) AddItemIcon(string itemName, string iconName)
    {
        if (!m_cachedIcons.TryGetValue(itemName, out var sprite) ||
             !m_cachedOffIcons.TryGetValue(itemName, out var offSprite))
        {
            sprite = ResourceLoader.Load<Sprite>("Textures/TopPanelButtonIcons/" + iconName + "_on");
            offSprite = ResourceLoader.Load<Sprite>("Textures/TopPanelButtonIcons/" + iconName + "_off");

            m_cachedIcons.Add(itemName, sprite);
            m_cachedOffIcons.Add(itemName, offSprite);
        }

        return (offSprite, sprite);
    }

    /// <summary>
    /// Reads only the caches that AddItemIcon fills, without loading anything. An unknown key gives
    /// null, because TryGetValue leaves the out value at its default. The off flag picks the
    /// off-state cache.
    /// </summary>
    public static Sprite GetItemIcon(string item, bool off = false)
    {
        if (off)
        {
            m_cachedOffIcons.TryGetValue(item, out var offIcon);
            return offIcon;
        }
        else
        {
            m_cachedIcons.TryGetValue(item, out var icon); 
            return icon;
        }
    }

    /// <summary>
    /// A "needInfoPanel" tool parameter whose string parses to false makes this return null with no
    /// panel data. If the parameter is missing or does not parse as a bool, the panel is built as
    /// usual.
    /// </summary>
    public static ObjectInfoPanelData CreateForTopPanelButton(UIController.TopPanelItemInfo itemInfo,
        CombinedServiceDescription serviceDescription)
    {
        if (itemInfo.toolParams.TryGetValue("needInfoPanel", out var paramValue) &&
            bool.TryParse(paramValue.ToString(), out bool paramBool))
        {
            if (!paramBool)
                return null;
        }
        
        // The icon is looked up by itemInfo.iconName. Later steps may replace it: the road branch
        // always does, and the building branch does when an icon is cached under the building's
        // settings name.
        var data = new ObjectInfoPanelData() {sprite = GetItemIcon(itemInfo.iconName)};
        // Any exception in either tool branch only logs a warning. The data filled in up to that
        // point is still returned.
        try
        {
            // The tool name is compared with the tool class names through nameof. Any other tool
            // leaves only the sprite set.
            switch (itemInfo.toolName)
            {
                // The item name is used as the building settings id. An unknown id leaves the data
                // holding just the sprite.
                case nameof(ObjectCreationTool):
                    var constructionManager = DependencyResolver.Get<ConstructionManager>(true);
                    var settingsId = itemInfo.itemName;
                    if (constructionManager.buildingSettings.TryGetValue(settingsId, out var settings))
                    {
                        // The common settings are applied before the prefab is loaded, so the
                        // title, description and year are kept even if prefab loading or
                        // SetupForBuilding throws inside the inner try.
                        SetupWithBuildingCommonSettings(data, settings.title, settings);

                        try
                        {
                            var gameObject = ResourceLoader.Load<GameObject>(settings.prefab);
                            if (gameObject != null)
                            {
                                SetupForBuilding(data, settings, settingsId, serviceDescription, gameObject);
                            }
                        }
                        catch(Exception)
                        {
                        }
                
                    }
                    break;
                
                case nameof(RoadBuilderTool):
                    var roadBuilderManager = DependencyResolver.Get<NewRoadBuilderManager>(true);
                    // The indexer throws if "roadType" is missing. The outer catch then logs a
                    // warning, and the data comes back holding only the sprite.
                    TypeId lineBuilderTypeId = itemInfo.toolParams["roadType"].ToString();
                    var roadSettings = roadBuilderManager.GetSettings(lineBuilderTypeId);
                    data.title = roadSettings.visibleName;
                    data.sprite = GetItemIcon(roadSettings.name);
                    data.longDescription = roadSettings.longDescription;

                    try
                    {
                        var financeGroup = new ObjectInfoPanelGroupData(
                            LocalizationManager.GetLocalized("OBJECT_INFO_PANEL_FINANCE_GROUP_STRING"));
                        // The cost row is added only when this road type has line builder
                        // settings. The upkeep row below is always added.
                        if (roadBuilderManager.lineBuilderTypesSettings.TryGetValue(lineBuilderTypeId,
                                out var lineBuilderSettings
                            ))
                        {
                            financeGroup.stats.Add(new ObjectInfoPanelStatTextItemData()
                            {
                                title = LocalizationManager.GetLocalized("OBJECT_INFO_PANEL_COST_TITLE_STRING"),
                                statText = StringFormatHelper.ConvertToMoneyFormat(lineBuilderSettings.cost,
                                    out var _)
                            });
                        }

                        financeGroup.stats.Add(new ObjectInfoPanelStatTextItemData()
                        {
                            title = LocalizationManager.GetLocalized("OBJECT_INFO_PANEL_UPKEEP_TITLE_STRING"),
                            statText = StringFormatHelper.ConvertToMoneyFormat(-roadSettings.maintenanceCost,
                                out var _) ?? ""
                        });

                        data.groups.Add(financeGroup);
                    }
                    catch (Exception e)
                    {
                        // ignored
                    }

                    break;
            }
        }
        catch (Exception)
        {
            Debug.LogWarning("Couldn't create a data for the info panel");
        }

        return data;
    }

    /// <summary>
    /// Picks the panel layout from the reward's settings type name. Every exception is swallowed,
    /// so a failure returns the data as it stood at that moment, possibly empty.
    /// </summary>
    public static ObjectInfoPanelData CreateRewardData(Reward reward)
    {
        var data = new ObjectInfoPanelData();

        try
        {
            var serviceDescription = DependencyResolver.Get<UIController>(true).combinedServiceDescription;

            // The type is resolved by name in the assembly that defines LoadActor.Manager. A name
            // that does not resolve gives null, which matches no branch and falls through to the
            // generic title-and-icon branch at the end.
            var type = typeof(LoadActor.Manager).Assembly.GetType(reward.m_settings.type);
            if (type == typeof(JobSpeedBoostReward))
            {
                data.title = reward.text;
                data.sprite = SpriteCache.GetSprite(reward.m_settings.icon);
                var loader = DependencyResolver.Get<LoadActor.Manager>(true);
                // The boost config is looked up by the reward's info string. The result of the
                // lookup is not checked.
                loader.m_boostSettings.TryGetValue(reward.m_settings.info, out var boostsConfig);

                var group = new ObjectInfoPanelGroupData(
                    LocalizationManager.GetLocalized("ObjectInfoPanel_Boosts_And_Speedups"));
                data.groups.Add(group);

                // Actor and JobSpeed boosts show the same two fields under different row titles:
                // Boost for Actor and Speedup for JobSpeed. Zero values are left out, and any
                // other category adds an empty group.
                if (boostsConfig.category == BoostCatergory.Actor)
                {
                    if (boostsConfig.settings.giveIntervalBoost != 0)
                    {
                        // The fraction is shown as a percentage, so 0.25 becomes "25%".
                        group.stats.Add(new ObjectInfoPanelStatTextItemData()
                        {
                            title = LocalizationManager.GetLocalized("ObjectInfoPanel_Performance_Boost"),
                            statText = $"{boostsConfig.settings.giveIntervalBoost * 100}%"
                        });
                    }

                    if (boostsConfig.settings.giveDelayBoost != 0)
                    {
                        group.stats.Add(new ObjectInfoPanelStatTextItemData()
                        {
                            title = LocalizationManager.GetLocalized("ObjectInfoPanel_Delay_Boost"),
                            statText = $"{boostsConfig.settings.giveDelayBoost * 100}%"
                        });
                    }
                }
                else if (boostsConfig.category == BoostCatergory.JobSpeed)
                {
                    if (boostsConfig.settings.giveIntervalBoost != 0)
                    {
                        group.stats.Add(new ObjectInfoPanelStatTextItemData()
                        {
                            title = LocalizationManager.GetLocalized("ObjectInfoPanel_Performance_Speedup"),
                            statText = $"{boostsConfig.settings.giveIntervalBoost * 100}%"
                        });
                    }

                    if (boostsConfig.settings.giveDelayBoost != 0)
                    {
                        group.stats.Add(new ObjectInfoPanelStatTextItemData()
                        {
                            title = LocalizationManager.GetLocalized("ObjectInfoPanel_Delay_Speedup"),
                            statText = $"{boostsConfig.settings.giveDelayBoost * 100}%"
                        });
                    }
                }
            }
            else if (type == typeof(JobSpeedBoostRewardList))
            {
                // This type is only reported as unsupported. The returned data stays empty.
                Debug.LogError("not supported");
            }
            else if (type == typeof(WorkflowReward))
            {
                data.title = reward.text;
                // This assignment replaces the reward text set on the line above, so the panel
                // title is the localized workflow title.
                data.title = LocalizationManager.GetLocalized("ObjectInfoPanel_Reward_Info_Workflow_Title");
                data.sprite = SpriteCache.GetSprite(reward.m_settings.icon);
                var group = new ObjectInfoPanelGroupData(string.Empty);
                data.groups.Add(group);
                group.stats.Add(new ObjectInfoPanelStatTextItemData()
                {
                    title = LocalizationManager.GetLocalized("ObjectInfoPanel_Workflow_Amount"),
                    statText = $"+{reward.m_settings.amount}"
                });
            }
            else if (type == typeof(WorkflowMultReward))
            {
                data.title = reward.text;
                data.sprite = SpriteCache.GetSprite(reward.m_settings.icon);
                var group = new ObjectInfoPanelGroupData(
                    LocalizationManager.GetLocalized("ObjectInfoPanel_Boosts_And_Speedups"));
                data.groups.Add(group);
                group.stats.Add(new ObjectInfoPanelStatTextItemData()
                {
                    title = LocalizationManager.GetLocalized("ObjectInfoPanel_Workflow_Speedup"),
                    statText = $"+{reward.m_settings.amount}%"
                });
            }
            else if (type == typeof(UnscheduledReward))
            {
                var group = new ObjectInfoPanelGroupData(string.Empty);
                data.sprite = SpriteCache.GetSprite(reward.m_settings.icon);
                data.title = reward.text;
                data.groups.Add(group);
                group.stats.Add(new ObjectInfoPanelStatTextItemData()
                {
                    title = LocalizationManager.GetLocalized("ObjectInfoPanel_Unscheduled_Increase"),
                    statText = $"+{reward.m_settings.amount}"
                });
            }
            else if (type == typeof(DiscountReward))
            {
                var settingsId = reward.m_settings.info;
                data.title = reward.text;
                data.sprite = SpriteCache.GetSprite(reward.m_settings.icon);
                // The discount is found by the reward's info string. If no discount settings
                // match, the panel has only the title and the sprite.
                if (DependencyResolver.Get<PriceList>(true).discountSettings.TryGetValue(settingsId, out var discountSettings))
                {
                    ObjectInfoPanelGroupData group;
                    // Maps each affected item id to its row title. The mapping depends on the
                    // discount category, and an empty result makes the loop below skip that item.
                    Func<string, string> toString;
                    switch (discountSettings.category)
                    {
                        case PriceList.Category.Salary:
                            group = new ObjectInfoPanelGroupData(LocalizationManager.GetLocalized("ObjectInfoPanel_DiscountSalary"));
                            var airfieldStaffManager = DependencyResolver.Get<AirfieldStaffManager>(true);
                            // For salary discounts the title is the staff short description. An
                            // unknown staff id leaves the default settings value, which is then
                            // dereferenced.
                            toString = x =>
                            {
                                airfieldStaffManager.staffSettings.TryGetValue(x, out var settings);
                                return settings.shortDescription;
                            };
                            break;
                        
                        case PriceList.Category.Price:
                            group = new ObjectInfoPanelGroupData(LocalizationManager.GetLocalized("ObjectInfoPanel_DiscountPrice"));
                            var uiController = DependencyResolver.Get<UIController>(true);
                            var constructionManager = DependencyResolver.Get<ConstructionManager>(true);
                            var newRoadBuilderManager = DependencyResolver.Get<NewRoadBuilderManager>(true);
                            var lockManager = DependencyResolver.Get<LockManager>(true);
                            toString = x =>
                            {
                                // For price discounts the item's top panel tool decides the
                                // lookup. A building is listed only while it is available in the
                                // "Buildings" lock category, so locked buildings give empty text
                                // and no row. A road uses its visible name, and any other tool
                                // shows the raw id.
                                var toolName = uiController.GetIconForObject(x).toolName;
                                switch (toolName)
                                {
                                    case nameof(ObjectCreationTool):
                                        if (lockManager.IsItemAvailable("Buildings", x))
                                        {
                                            constructionManager.buildingSettings.TryGetValue(x, out var settings);
                                            return settings.title;
                                        }
                                        return string.Empty;

                                    case nameof(RoadBuilderTool):
                                        newRoadBuilderManager.lineBuilderTypesSettings.TryGetValue(x, out var lineSettings);
                                        return lineSettings.visibleName;
                                }

                                return x;
                            };
                            break;
                        
                        default:
                            group = new ObjectInfoPanelGroupData(LocalizationManager.GetLocalized("ObjectInfoPanel_Discount"));
                            toString = x =>
                            {
                                return x;
                            };
                            break;
                    }
                    
                    data.groups.Add(group);
                    
                    // Each affected item with a non-empty title gets one row with the same
                    // discount size, so a size of 15 shows "-15%".
                    foreach (var affectedSettings in discountSettings.affectedItems)
                    {
                        var text = toString.Invoke(affectedSettings);
                        if (!string.IsNullOrEmpty(text))
                        {
                            group.stats.Add(new ObjectInfoPanelStatTextItemData()
                            {
                                title = text,
                                statText = $"-{discountSettings.size}%"
                            });    
                        }
                    }
                }
            }
            else if (type == typeof(BuildingUnlockReward) || type == typeof(VehicleUnlockReward) ||
                     type == typeof(FeatureUnlockReward))
            {
                // The reward's info string is parsed into a category and a name.
                var lockedFeature = LockedFeature.Create(reward.m_settings.info);
                if (lockedFeature.category == "Buildings")
                {
                    var constructionManager = DependencyResolver.Get<ConstructionManager>(true);
                    var uiController = DependencyResolver.Get<UIController>(true);
                    // For buildings the whole data object is replaced by the top panel button
                    // data. It can be null when that button's "needInfoPanel" is false.
                    data = CreateForTopPanelButton(uiController.GetIconForObject(lockedFeature.name),
                        uiController.combinedServiceDescription);
                }
                else if (lockedFeature.category == "Vehicle")
                {
                    // A vehicle id that is not in staffSettings throws inside SetupForVehicle. The
                    // catch below then returns the partly filled data.
                    SetupForVehicle(data, lockedFeature.name);
                }
                else
                {
                    data.title = reward.text;
                    data.sprite = SpriteCache.GetSprite(reward.m_settings.icon);
                }
            }
            else if (type == typeof(ApplyOperationEffectReward))
            {
                var operationalManager = DependencyResolver.Get<OperationalManager>(true);

                // The reward's info string is used as the operational effect name. Only entries
                // with a non-zero limit produce groups.
                SetupWithOperationalEffect(data, operationalManager, reward.m_settings.info);
            }
            else if (type == typeof(MoneyReward))
            {
                data.title = LocalizationManager.GetLocalized("ObjectInfoPanel_Reward_Info_Money_Title");
                data.sprite = SpriteCache.GetSprite(reward.m_settings.icon);
                var group = new ObjectInfoPanelGroupData(string.Empty);
                data.groups.Add(group);
                group.stats.Add(new ObjectInfoPanelStatTextItemData()
                {
                    title = LocalizationManager.GetLocalized("ObjectInfoPanel_Reward_Info_Money_Amount"),
                    statText = StringFormatHelper.ConvertToMoneyFormat(reward.m_settings.amount, 2)
                });
            }
            else
            {
                data.title = reward.text;
                data.sprite = SpriteCache.GetSprite(reward.m_settings.icon);
            }
        }
        catch (Exception)
        {
        }

        return data;
    }

    /// <summary>
    /// An unknown settings id returns an empty data object. No exception is caught around the
    /// lookup itself.
    /// </summary>
    public static ObjectInfoPanelData CreateForBuildingSettingsId(string settingsId)
    {
        var constructionManager = DependencyResolver.Get<ConstructionManager>(true);
        var data = new ObjectInfoPanelData();
        if (constructionManager.buildingSettings.TryGetValue(settingsId, out var settings))
        {
            SetupWithBuildingCommonSettings(data, settings.title, settings);

            try
            {
                var uiController = DependencyResolver.Get<UIController>(true);
                var gameObject = ResourceLoader.Load<GameObject>(settings.prefab);
                if (gameObject != null)
                {
                    // The building is set up against the UI controller's current combined service
                    // description, which is where the service icons and names come from.
                    SetupForBuilding(data, settings, settingsId, uiController.GetCombinedServiceDescription(),
                        gameObject);
                }
            }
            catch (Exception)
            {
            }
        }

        return data;
    }

    /// <summary>
    /// Every call clears and refills the same static object and returns it. Callers that keep the
    /// result see it change on the next call.
    /// </summary>
    public static ObjectInfoPanelData CreateForBuildingEntityId(ulong entityId)
    {
        m_cachedObjectData.Clear();
        var data = m_cachedObjectData;
        try
        {
            var serviceDescription = DependencyResolver.Get<UIController>(true).combinedServiceDescription;
            BuildingsSettingsCommon buildingSetting = null;
            GameObject gameobject = null;

            // The entity is looked up as an airfield building and then as a checkpoint. If both
            // match, the checkpoint values overwrite the building values because that check runs
            // second.
            if (DependencyResolver.Get<AirfieldBuildingsManager>(true).TryGet(entityId, out var airfieldBuilding))
            {
                buildingSetting = airfieldBuilding.buildingSettingsCommon;
                gameobject = airfieldBuilding.gameObject;
            }

            if (DependencyResolver.Get<CheckPointsManager>(true).TryGet<CheckPoint>(entityId, out var checkPoint))
            {
                AirfieldBuildingsManager buildingsManager = DependencyResolver.Get<AirfieldBuildingsManager>(true);
                buildingsManager.commonSettings.TryGetValue(checkPoint.entity.settingsId,
                    out var commonBuildingSetting);
                // A checkpoint's settings come from the commonSettings dictionary by its entity's
                // settings id. If the id is missing, the setting is left at its default value.
                buildingSetting = commonBuildingSetting;
                gameobject = checkPoint.gameObject;
            }

            // If neither lookup matched, buildingSetting is still null and this line throws. The
            // catch then returns the cleared shared object.
            SetupWithBuildingCommonSettings(data, buildingSetting.title, buildingSetting);
            // The settings name is passed as the settings id, so facility, parking and storage
            // lookups are keyed by it.
            SetupForBuilding(data, buildingSetting, buildingSetting.name, serviceDescription, gameobject);
        }
        catch (Exception)
        {
        }

        return data;
    }

    /// <summary>
    /// Returns null for a null or empty id. Otherwise it builds the data once per settings id and
    /// returns the same cached object on every later call. No exception is caught here.
    /// </summary>
    public static ObjectInfoPanelData CreateForVehicle(string settingsId)
    {
        if (string.IsNullOrEmpty(settingsId))
            return null;
        
        if (!m_cachedData.TryGetValue(settingsId, out var data))
        {
            data = new ObjectInfoPanelData();
            SetupForVehicle(data, settingsId);
            // Both caches get the key on a miss, so a later call to either overload for this id
            // finds a cached entry.
            m_cachedData.Add(settingsId, data);
            // On this path the instance cache holds a copy, not the same instance.
            m_cachedDataForInstances.Add(settingsId, data.Clone());
        }

        return data;
    }

    /// <summary>
    /// The staffSettings indexer throws for an unknown id. Callers either catch that or let it
    /// propagate.
    /// </summary>
    private static void SetupForVehicle(ObjectInfoPanelData data, string settingsId)
    {
        var airfieldStaffManager = DependencyResolver.Get<AirfieldStaffManager>(true);
        var settings = airfieldStaffManager.staffSettings[settingsId];
        data.title = settings.title;
        data.sprite = SpriteCache.GetSprite(settings.iconFileName);
        data.longDescription = settings.longDescription;
        data.year = settings.year;

        var levelSettings =
            DependencyResolver.Get<LoadActor.Manager>(true).GetLevelsFor("Staff", settingsId);
        if (levelSettings != null)
        {
            // Vehicles always show the first level's load settings, taken from level index 0 and
            // sub-index 0.
            var loadSettings = levelSettings.GetLevel(0, 0).Item1;

            var group =
                new ObjectInfoPanelGroupData(LocalizationManager.GetLocalized(
                    "OBJECT_INFO_PANEL_PERFORMANCE_GROUP_STRING"));
            data.groups.Add(group);

            var newGroups = new List<ObjectInfoPanelGroupData>();
            // The speed argument is null, so only boosts stored in the load settings appear, and
            // any extra boosts group goes into newGroups.
            SetupWithLoader(data, group, newGroups, loadSettings, null);
            
            // The boosts group from SetupWithLoader is placed right after the performance group.
            data.groups.AddRange(newGroups);

            // The capacity row is added after the loader rows, so it is the last row of the
            // performance group.
            group.stats.Add(new ObjectInfoPanelStatTextItemData()
            {
                title = LocalizationManager.GetLocalized("OBJECT_INFO_PANEL_CAPACITY_TITLE_STRING"),
                statText = $"{settings.capacity}"
            });
        }

        var financeGroup = new ObjectInfoPanelGroupData(LocalizationManager.GetLocalized("OBJECT_INFO_PANEL_FINANCE_GROUP_STRING"));
        financeGroup.stats.Add(new ObjectInfoPanelStatTextItemData()
        {
            title = LocalizationManager.GetLocalized("OBJECT_INFO_PANEL_COST_TITLE_STRING"),
            statText = StringFormatHelper.ConvertToMoneyFormat(settings.cost, out var _, 0)
        });
        financeGroup.stats.Add(new ObjectInfoPanelStatTextItemData()
        {
            title = LocalizationManager.GetLocalized("OBJECT_INFO_PANEL_UPKEEP_TITLE_STRING"),
            statText = StringFormatHelper.ConvertToMoneyFormat(-airfieldStaffManager.GetAdjustedSalary(settings), out var _) + " / h",
        });
        data.groups.Add(financeGroup);
    }

    /// <summary>
    /// On a miss, a clone goes into m_cachedData and the original, which is also returned, goes
    /// into m_cachedDataForInstances. On a hit, the instance-cache object is returned. Either
    /// way the returned object is a cached one.
    /// </summary>
    public static ObjectInfoPanelData CreateForVehicle(AirfieldStaff vehicle)
    {
        try
        {
            if (!m_cachedDataForInstances.TryGetValue(vehicle.settingsId, out var data))
            {
                data = new ObjectInfoPanelData();
                SetupForVehicle(data, vehicle.settingsId);
                m_cachedDataForInstances.Add(vehicle.settingsId, data);
                // Setting the title on the returned object below does not touch the m_cachedData
                // entry, as long as Clone returns a separate object.
                m_cachedData.Add(vehicle.settingsId, data.Clone());
            }
            
            if (data == null)
                return null;
            
            // The cached object takes the title of the vehicle asked for most recently. Two
            // vehicles with the same settings id share one object, so the last name written wins.
            data.title = vehicle.name;
            return data;
        }
        catch (Exception)
        {
            SentrySdk.AddBreadcrumb("Couldn't create an info panel data for " + vehicle.settingsId);
            Debug.LogError("Couldn't create an info panel data for " + vehicle.settingsId);
            return null;
        }
    }

    /// <summary>
    /// Reads components from the prefab or object and adds one kind of group for each component
    /// found. Several can apply to one object, and their groups follow the order of the checks
    /// below. The finance group is always added last.
    /// </summary>
    private static void SetupForBuilding(ObjectInfoPanelData data, BuildingsSettingsCommon settingsCommon,
        string settingsId, CombinedServiceDescription serviceDescription, GameObject gameObject)
    {
        var airfieldBuilding = gameObject.GetComponent<AirfieldBuilding>();
        if (airfieldBuilding != null)
        {
            // Habitats are set up from the settings id, with true passed as the second argument,
            // before any facility or habitat component is read.
            airfieldBuilding.SetupHabitats(settingsId, true);
        }

        var buildingWithFacilities = gameObject.GetComponent<AirfieldFacilitiesBuilding>();
        if (buildingWithFacilities != null)
        {
            SetupWithFacilities(data, buildingWithFacilities.facilities, serviceDescription, settingsId);
        }

        var airlinerParking = gameObject.GetComponent<AirlinerParking>();
        if (airlinerParking != null)
        {
            // Facilities are initialized before they are read, because the list is taken right
            // after this call.
            airlinerParking.InitializeFacilities();
            var facilities = airlinerParking.facilities;
            SetupWithFacilities(data, facilities, serviceDescription, settingsId);
            SetupWithAccommodation(data, settingsCommon);
        }

        var storage = gameObject.GetComponent<VirtualResourceStorage>();
        if (storage != null)
        {
            // This storage type is keyed by its own storageSettingsId. The indexer throws if that
            // id is missing.
            var storagesSettings = DependencyResolver.Get<AirfieldBuildingsManager>(true).fuelStoragesSettings[storage.storageSettingsId];
            SetupWithStorage(data, storagesSettings);
        }

        var virtualStorage = gameObject.GetComponent<AirfieldResourceStorage>();
        if (virtualStorage != null)
        {
            // This storage type is keyed by the building's settings id instead.
            var storagesSettings = DependencyResolver.Get<AirfieldBuildingsManager>(true).fuelStoragesSettings[settingsId];
            SetupWithStorage(data, storagesSettings);
        }

        var airfieldTower = gameObject.GetComponent<AirfieldATCTower>();
        if (airfieldTower != null)
        {
            SetupWithATCTower(data, settingsCommon);
        }
        
        var runway = gameObject.GetComponent<NewRunWay>();
        if (runway != null)
        {
            SetupWithAccommodation(data, settingsCommon);
        }

        var habitat = gameObject.GetComponent<VirtualHabitat>();
        if (habitat != null)
        {
            // Only habitats that support office jobs add a row, showing their clerk capacity.
            if (habitat.IsSupportingJobType(RegularJobs.Office))
            {
                SetupWithOfficeHabitat(data, habitat);
            }
        }

        // Unlockable items can add operational effect groups. A null or empty list adds none.
        if (settingsCommon.unlockableItems != null && settingsCommon.unlockableItems.Count > 0)
        {
            SetupWithEffects(data, settingsCommon.unlockableItems);
        }

        var uiLoader = DependencyResolver.Get<PriceList>(true);
        // The price grows with the number of buildings of this type already placed. The index is
        // clamped to the last entry, so if MaxPricesCount were 5, a count of 7 would use
        // prices[4].
        var index = DependencyResolver.Get<StatisticsManager>(true).BuildingCount(settingsCommon.name);
        index = Math.Min(index, BuildingsSettingsCommon.MaxPricesCount - 1);
        // The price-category discount coefficient for this building name is applied to the base
        // price before formatting.
        var costString = StringFormatHelper.ConvertToMoneyFormat(settingsCommon.prices[index] * uiLoader.GetDiscountCoefficient(PriceList.Category.Price, settingsCommon.name),
            out var _, 0);

        var financeGroup = new ObjectInfoPanelGroupData(LocalizationManager.GetLocalized("OBJECT_INFO_PANEL_FINANCE_GROUP_STRING"));
        financeGroup.stats.Add(new ObjectInfoPanelStatTextItemData()
        {
            title = LocalizationManager.GetLocalized("OBJECT_INFO_PANEL_COST_TITLE_STRING"),
            statText = costString
        });
        financeGroup.stats.Add(new ObjectInfoPanelStatTextItemData()
        {
            title = LocalizationManager.GetLocalized("OBJECT_INFO_PANEL_UPKEEP_TITLE_STRING"),
            statText = StringFormatHelper.ConvertToMoneyFormat(-settingsCommon.maintenanceCost, out _),
        });
        data.groups.Add(financeGroup);
    }
    
    private static void SetupWithOfficeHabitat(ObjectInfoPanelData data, VirtualHabitat virtualHabitat)
    {
        var effectsGroup = new ObjectInfoPanelGroupData(LocalizationManager.GetLocalized("OBJECT_INFO_PANEL_EFFECTS_GROUP_STRING"));
        effectsGroup.stats.Add(new ObjectInfoPanelStatTextItemData()
        {
            title = LocalizationManager.GetLocalized("OBJECT_INFO_PANEL_CLERKS_CAPACITY_STRING"),
            statText = virtualHabitat.capacity.ToString()
        });
        data.groups.Add(effectsGroup);
    }

    /// <summary>
    /// Of the unlockable items, only those in the "OperationalEffect" category affect the panel.
    /// Each one is looked up by name.
    /// </summary>
    private static void SetupWithEffects(ObjectInfoPanelData data, List<LockedFeaturesSettings> effects)
    {
        var operationalManager = DependencyResolver.Get<OperationalManager>(true);

        foreach (var setting in effects)
        {
            if (setting.category == "OperationalEffect")
            {
                SetupWithOperationalEffect(data, operationalManager, setting.name);
            }
        }
    }
    
    /// <summary>
    /// Adds one group per operation type returned for the effect, titled with the raw key and not a
    /// localized string. Zero limits are left out, and a group with no rows is dropped.
    /// </summary>
    private static void SetupWithOperationalEffect(ObjectInfoPanelData data, OperationalManager operationalManager, string effectName)
    {
        foreach (var types in operationalManager.GetOperations(effectName))
        {
            var effectsGroup = new ObjectInfoPanelGroupData(types.Key);
            if (types.Value.maxOps != 0)
            {
                effectsGroup.stats.Add(new ObjectInfoPanelStatTextItemData()
                {
                    title = LocalizationManager.GetLocalized("OBJECT_INFO_PANEL_MAX_OPERATIONS_TITLE_STRING"),
                    statText = types.Value.maxOps.ToString()
                });
            }

            if (types.Value.maxLanded != 0)
            {
                effectsGroup.stats.Add(new ObjectInfoPanelStatTextItemData()
                {
                    title = LocalizationManager.GetLocalized("OBJECT_INFO_PANEL_MAX_LANDED_TITLE_STRING"),
                    statText = types.Value.maxLanded.ToString()
                });
            }

            if (effectsGroup.stats.Count > 0)
            {
                data.groups.Add(effectsGroup);
            }
        }
    }

    /// <summary>
    /// Airplane accommodation comes from the buildings settings dictionary keyed by the settings
    /// name. A missing entry logs an error and adds no group.
    /// </summary>
    private static void SetupWithAccommodation(ObjectInfoPanelData data, BuildingsSettingsCommon settingsCommon)
    {
        var settings = DependencyResolver.Get<AirfieldBuildingsManager>(true)
            .buildingsSettings;
        if (!settings.TryGetValue(settingsCommon.name,
            out var airplaneAccommodationSettings))
        {
            Debug.LogError("No accomodation data for " + settingsCommon.name);
        }
        else
        {
            var accommodationGroup = new ObjectInfoPanelGroupData(LocalizationManager.GetLocalized("OBJECT_INFO_PANEL_ACCOMMODATION_GROUP_STRING"));
            accommodationGroup.stats.Add(new ObjectInfoPanelStatAirplaneTypeItemData()
            {
                airplaneTypes = airplaneAccommodationSettings.supportedTypes
            });
            data.groups.Add(accommodationGroup);
        }
    }

    
    private static void SetupWithATCTower(ObjectInfoPanelData data, BuildingsSettingsCommon settingsCommon)
    {
    }


    /// <summary>
    /// The title is set even when the settings are null. The sprite is replaced only when an icon
    /// is cached under the settings name, so an icon set earlier is kept otherwise.
    /// </summary>
    private static void SetupWithBuildingCommonSettings(ObjectInfoPanelData data, string name,
        BuildingsSettingsCommon buildingSettingsCommon)
    {
        data.title = name;
        if (buildingSettingsCommon != null)
        {
            data.longDescription = buildingSettingsCommon.longDescription;
            data.year = buildingSettingsCommon.year;
            var buildingIcon = GetItemIcon(buildingSettingsCommon.name);
            if (buildingIcon != null)
            {
                data.sprite = buildingIcon;
            }
        }
    }

    /// <summary>
    /// Handles each facility by its index. It adds a service entry, a facility group titled with
    /// the service name, and then any boosts group, so each facility's boosts come right after its
    /// own group.
    /// </summary>
    private static void SetupWithFacilities(ObjectInfoPanelData data, List<FacilityWithSlots> facilities,
        CombinedServiceDescription serviceDescription, string settingsId)
    {
        var manager = DependencyResolver.Get<LoadActor.Manager>(true);
        var levelSettings = manager.GetLevelsFor("Facility", settingsId);
        var facilitiesManager = DependencyResolver.Get<FacilitiesManager>(true);
        
        for (int i = 0; i < facilities.Count; i++)
        {
            var facility = facilities[i];
            facility.InitDescription();
            // Only the first job type of each facility decides its service entry and speed. The
            // list must have at least one element, or this throws.
            var jobType = facility.jobDescriptionProvider.jobTypes[0];
            var serviceType = ServicesManager.GetCombinedType(jobType);
            // The indexer throws if the service description has no item for this combined type.
            var serviceDescriptionItem = serviceDescription.itemByCombinedType[serviceType];

            data.services.Add(new ObjectInfoPanelServiceItemData()
            {
                text = serviceDescriptionItem.type.GetUIString(),
                sprite = serviceDescriptionItem.icon
            });
            
            var facilityGroup =
                new ObjectInfoPanelGroupData(serviceDescriptionItem.type.GetUIString());
            var newGroups = new List<ObjectInfoPanelGroupData>();
            
            if (levelSettings != null)
            {
                // Boosted settings are used unless BoostSettings returns the default value. In
                // that case the level table is read at this facility's index and its current
                // level.
                var loadSettings = manager.BoostSettings(facility.plainSettings, facility.currentBoost, facility.entity.boostIsOn);
                var currentSetting = loadSettings == LoadActor.Settings.DefaultValue
                    ? levelSettings.GetLevel(i, facility.entity.level).Item1
                    : loadSettings;

                var speed = manager.GetSpeedForJob(jobType);
                SetupWithLoader(data, facilityGroup, newGroups, currentSetting, speed); 
            }
            
            // The parking lookup uses the same facility index, so parking rows line up with
            // facilities by position.
            if (facilitiesManager.TryGetParkingSettings(settingsId, i, out var parkingSettings))
            {
                SetupWithParking(facilityGroup, parkingSettings);
            }
            
            // A facility group with no rows is left out, but any groups collected in newGroups are
            // still appended.
            if (facilityGroup.stats.Count > 0)
            {
                data.groups.Add(facilityGroup);
            }

            data.groups.AddRange(newGroups);
        }
    }

    /// <summary>
    /// Adds base rows to groupData and, when a boost or speedup exists, current rows too. It
    /// appends one boosts group to newGroups, and the caller decides where newGroups goes. A null
    /// speed means only the boosts in currentSettings count.
    /// </summary>
    public static void SetupWithLoader(ObjectInfoPanelData data, ObjectInfoPanelGroupData groupData,
        List<ObjectInfoPanelGroupData> newGroups, LoadActor.Settings currentSettings, BaseSpeed speed)
    {
        var unitsString = LocalizationManager.GetLocalized("OBJECT_INFO_PANEL_UNITS_STRING");

        groupData.stats.Add(new ObjectInfoPanelStatTextItemData()
        {
            title = LocalizationManager.GetLocalized("ObjectInfoPanel_Base_Performance"),
            statText = $"{(int) (1 / currentSettings.giveInterval)} / {unitsString}"
        });
        groupData.stats.Add(new ObjectInfoPanelStatTextItemData()
        {
            title = LocalizationManager.GetLocalized("ObjectInfoPanel_Base_Delay"),
            statText = $"{(int) currentSettings.giveDelay} {unitsString}"
        });

        // Every path into this block adds at least one row to boostsGroup, so that group is never
        // empty.
        if (currentSettings.giveIntervalBoost != 0 || (speed != null && speed.intervalBoost != 0))
        {
            var boostsGroup =
                new ObjectInfoPanelGroupData(LocalizationManager.GetLocalized("Boosts And Speedups"));
            // The group is added to newGroups before its rows are filled in. The rows added below
            // still show up in it, because the same instance is used.
            newGroups.Add(boostsGroup);

            groupData.stats.Add(new ObjectInfoPanelStatTextItemData()
            {
                title = LocalizationManager.GetLocalized("ObjectInfoPanel_Current_Performance"),
                statText = $"{ActionJobProgress.GetLoadingSpeed(currentSettings, speed):F2} / {unitsString}",
            });

            groupData.stats.Add(new ObjectInfoPanelStatTextItemData()
            {
                title = LocalizationManager.GetLocalized("ObjectInfoPanel_Current_Delay"),
                statText = $"{ActionJobProgress.GetLoadingDelay(currentSettings, speed):F2} {unitsString}"
            });

            if (currentSettings.giveIntervalBoost != 0)
            {
                boostsGroup.stats.Add(new ObjectInfoPanelStatTextItemData()
                {
                    title = LocalizationManager.GetLocalized("ObjectInfoPanel_Performance_Boost"),
                    statText = $"{currentSettings.giveIntervalBoost * 100}%"
                });
            }
            
            if (speed != null && speed.intervalBoost != 0)
            {
                boostsGroup.stats.Add(new ObjectInfoPanelStatTextItemData()
                {
                    title = LocalizationManager.GetLocalized("ObjectInfoPanel_Performance_Speedup"),
                    statText = $"{speed.intervalBoost * 100}%"
                });
            }
            
            if (currentSettings.giveDelayBoost != 0)
            {
                boostsGroup.stats.Add(new ObjectInfoPanelStatTextItemData()
                {
                    title = LocalizationManager.GetLocalized("ObjectInfoPanel_Delay_Boost"),
                    statText = $"{currentSettings.giveDelayBoost * 100}%"
                });
            }
            
            if (speed != null && speed.delayBoost != 0)
            {
                boostsGroup.stats.Add(new ObjectInfoPanelStatTextItemData()
                {
                    title = LocalizationManager.GetLocalized("ObjectInfoPanel_Delay_Speedup"),
                    statText = $"{speed.delayBoost * 100}%"
                });
            }
        }
    }

    /// <summary>
    /// Adds a storage group with a single capacity row.
    /// </summary>
    private static void SetupWithStorage(ObjectInfoPanelData data, FuelStoragesSettings storagesSettings)
    {
        var storageGroup = new ObjectInfoPanelGroupData(LocalizationManager.GetLocalized("OBJECT_INFO_PANEL_STORAGE_GROUP_STRING"));
        storageGroup.stats.Add(new ObjectInfoPanelStatTextItemData()
        {
            title = LocalizationManager.GetLocalized("OBJECT_INFO_PANEL_CAPACITY_TITLE_STRING"),
            statText = $"{storagesSettings.capacity}"
        });
        data.groups.Add(storageGroup);
    }

    /// <summary>
    /// Shows the parking slot count at the maximum level, which is the first item of the tuple
    /// GetData returns, whatever the current level is.
    /// </summary>
    private static void SetupWithParking(ObjectInfoPanelGroupData groupData,
        FacilitiesManager.ParkingSettings parkingSettings)
    {
        groupData.stats.Add(new ObjectInfoPanelStatTextItemData()
        {
            title = LocalizationManager.GetLocalized("OBJECT_INFO_PANEL_MAX_PARKING_SLOTS_TITLE_STRING"),
            statText = $"{parkingSettings.GetData(parkingSettings.maxLevel).Item1}"
        });
    }

    public static ObjectInfoPanelData CreateForPassenger(Passenger passenger)
    {
        return new ObjectInfoPanelData();
    }

    public static ObjectInfoPanelData CreateForStaff(TerminalStaff terminalStaff)
    {
        return new ObjectInfoPanelData();
    }

    /// <summary>
    /// Builds the airliner panel from its airplane settings alone. The long description is left
    /// null, and one stats group holds the type, size and capacity rows.
    /// </summary>
    public static ObjectInfoPanelData CreateForAirliner(Airliner airliner)
    {
        var data = new ObjectInfoPanelData()
        {
            title = airliner.airplaneSettings.title,
            sprite = SpriteCache.GetSprite(airliner.airplaneSettings.iconName),
            year = airliner.airplaneSettings.firstYear.ToString(),
            longDescription = null
        };

        var statsGroup = new ObjectInfoPanelGroupData(LocalizationManager.GetLocalized("OBJECT_INFO_PANEL_STATS_GROUP_STRING"));
        statsGroup.stats.Add(new ObjectInfoPanelStatTextItemData()
        {
            title = LocalizationManager.GetLocalized("OBJECT_INFO_PANEL_TYPE_TITLE_STRING"),
            statText = airliner.airplaneSettings.airplaneType.ToString()
        });
        
        statsGroup.stats.Add(new ObjectInfoPanelStatTextItemData()
        {
            title = LocalizationManager.GetLocalized("OBJECT_INFO_PANEL_SIZE_TITLE_STRING"),
            statText = airliner.airplaneSettings.size.GetUIString()
        });
        
        statsGroup.stats.Add(new ObjectInfoPanelStatTextItemData()
        {
            title = LocalizationManager.GetLocalized("OBJECT_INFO_PANEL_CAPACITY_TITLE_STRING"),
            statText = airliner.airplaneSettings.totalCapacity.ToString()
        });
        
        data.groups.Add(statsGroup);
        
        return data;
    }

    public static ObjectInfoPanelData CreateForStaffRoom(Room room)
    {
        return new ObjectInfoPanelData();
    }

    /// <summary>
    /// Vehicle data keyed by settings id for CreateForVehicle(string). A miss in either vehicle
    /// overload adds the key here and to m_cachedDataForInstances.
    /// </summary>
    private static Dictionary<string, ObjectInfoPanelData> m_cachedData = new Dictionary<string, ObjectInfoPanelData>();

    /// <summary>
    /// Vehicle data returned by CreateForVehicle(AirfieldStaff). The title of this object is
    /// overwritten on every call with that vehicle's name.
    /// </summary>
    private static Dictionary<string, ObjectInfoPanelData> m_cachedDataForInstances =
        new Dictionary<string, ObjectInfoPanelData>();
    
    /// <summary>
    /// The single object that CreateForBuildingEntityId clears and returns on every call.
    /// </summary>
    private static ObjectInfoPanelData m_cachedObjectData = new ObjectInfoPanelData();
    /// <summary>
    /// On-state icons keyed by item name. Only AddItemIcon fills this and m_cachedOffIcons, and
    /// GetItemIcon reads them.
    /// </summary>
    private static Dictionary<string, Sprite> m_cachedIcons = new Dictionary<string, Sprite>();
    private static Dictionary<string, Sprite> m_cachedOffIcons = new Dictionary<string, Sprite>();
}
