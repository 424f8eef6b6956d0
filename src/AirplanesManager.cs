/*
 * Creates, tracks and saves Airliner actors. Each entity's model selects an AirplaneSettings
 * entry, whose prefab is instantiated and dressed with the airline livery, registration number and
 * saved transform. A separate counter of active airliners goes up in CreateAirliner and down in
 * DestroyAndRemove, and IObserver implementations are told the new count, except for a quiet
 * destroy. NewGame resets the counter, SaveEntities stores it and LoadGame restores it. The
 * manager also adds console commands to list airplanes and to look one up by flight name.
 */
using System;
using System.Collections.Generic;
using DrateLix.Airliners;
using DrateLix.Commands;
using DrateLix.Console;
using DrateLix.Structures;
using DrateLix.Utilities;
using Settings;
using DrateLix;
using UnityEngine;
using System.Linq;

public class AirplanesManager : BaseActorManager<Airliner, Airliner.AirlinerEntity>, IConsoleCommandProvider
{

    public interface IObserver
    {
        void AirplaneCountUpdated(int newAirplaneCount);
    }

    private Dictionary<string, AirlineSettings> m_airlinesSettings;

    private int m_activeAirliners = 0;

    // helpers
    public Dictionary<string, AirplaneSettings> airplanesSettings { get; private set; }
    public int activeAirliners => m_activeAirliners;

    /// <summary>
    /// The constructor merges each airplane's settings with the movable-unit settings keyed by its
    /// type plus "Airplane", so type "X" needs an entry "XAirplane". A missing key makes the
    /// dictionary indexer throw KeyNotFoundException.
    /// </summary>
    public AirplanesManager()
    {
        DependencyResolver.Get<AirplaneLandingTakeOffSettings>();
        var movablesSettings = SettingsProvider.Get<Dictionary<string, MovableUnitsSettings>>(SettingsProvider.MovableUnitsConfig);
        airplanesSettings = SettingsProvider.Get<Dictionary<string, AirplaneSettings>>("Airplanes");
        foreach (var item in airplanesSettings.Values)
        {
            var name = item.airplaneType + "Airplane";
            var settings = movablesSettings[name];
            item.AddAirfieldSettings(settings);
        }
        m_airlinesSettings = DependencyResolver.Get<AirlinesManager>().airlinesSettings;
    }

    #region Object Management

    protected override Airliner CreateObject(Airliner.AirlinerEntity entity)
    {

        // Returns null when the model has no settings or the settings name no prefab. A missing
        // airline only logs a warning and leaves the prefab's own livery.
        if (!airplanesSettings.TryGetValue(entity.model, out var settings))
        {
            Debug.LogError("no settings for model " + entity.model);
            return null;
        }
        if (string.IsNullOrEmpty(settings.prefab))
        {
            Debug.LogError("Can not find airplane settings. Check configs " + entity.model);
            return null;
        }
        var prefab = GetPrefab(settings.prefab);
        var transform = ObjectsContainer.GetAirlinersContainer();
        var airliner = UnityEngine.Object.Instantiate(prefab, transform);
        if (m_airlinesSettings.TryGetValue(entity.airline, out var airlineSettings))
        {
            airliner.SetLiveryTexture(airlineSettings.livery);
        }
        else
        {
            Debug.LogWarning("airline hasn't been found: " + entity.airline);
        }
        airliner.SetRegistrationNumber(entity.registrationNumber);
        airliner.transform.localPosition = entity.localPosition;
        airliner.transform.localScale = entity.localScale;
        airliner.transform.localEulerAngles = entity.localRotation;
        airliner.entity = entity;
        // Adds an AirplaneAgentProxy only when the prefab lacks one, so the airliner never gets a
        // second proxy.
        if (airliner.gameObject.GetComponent<AirplaneAgentProxy>() == null)
        {
            airliner.gameObject.AddComponent<AirplaneAgentProxy>();
        }
        return airliner;

    }

    public Airliner GetPrefab(string prefabName)
    {
        // Prefab names resolve under "Prefabs/Airliners/" through the resource loader.
        return ResourceLoader.Load<Airliner>("Prefabs/Airliners/" + prefabName);
    }

    public override void DestroyAndRemove(Airliner obj, bool quiet = false)
    {
        base.DestroyAndRemove(obj);
        // The counter is decremented whether or not quiet is set; quiet only suppresses the
        // observer notification.
        m_activeAirliners--;
        if (!quiet)
            ObserversManager<IObserver>.ForEach(x =>
            {
                x.AirplaneCountUpdated(m_activeAirliners);
            }
        );
    }
    #endregion

    #region Console Commands

    public void AddConsoleCommands(ConsoleInterpreter interpreter, CommandManager commandManager)
    {
        interpreter.AddCommand("pllist", () =>
        {
            // Logs one line per managed airliner with its entity id and flight name.
            m_objects.ForEach(x => Debug.Log(string.Format("{0}:{1}:{2}", x.GetEntityId(), x.flightName, x.flightName)));
        }, "list all the airplanes");

        interpreter.AddCommand<string>("plinfo", (flightId) =>
        {
            // Looks up the first airliner whose flight name matches exactly; tab completion offers
            // the current flight names.
            var airliner = m_objects.FirstOrDefault(x => x.flightName == flightId);
            Debug.Log(airliner != null ? $"{airliner}" : "couldn't find a plane for flight : " + flightId);
        }, "show airplane", interpreter.ListCompletion(() => m_objects.ConvertAll((x) => x.flightName)));
    }

    #endregion

    #region GameState

    public override void NewGame(GameSetup gameSetup)
    {
        m_activeAirliners = 0;
    }

    public override void LoadGame(SaveData saveData)
    {
        base.LoadGame(saveData);
        // The count is taken from the save rather than recounted from the loaded entities, so
        // SaveEntities must keep storing it.
        m_activeAirliners = saveData.activeAirliners;
    }

    protected override void SaveEntities(SaveData saveData, List<Airliner.AirlinerEntity> entities)
    {
        // The entity list and the counter are stored together; GetSavedEntities reads back only
        // the list.
        saveData.airlinersEntities = entities;
        saveData.activeAirliners = m_activeAirliners;
    }
    protected override List<Airliner.AirlinerEntity> GetSavedEntities(SaveData saveData)
    {
        return saveData.airlinersEntities;
    }

    #endregion
    /// <summary>
    /// This creation path updates the active count and notifies observers; creating an airliner
    /// through CreateAndRegister directly leaves the count unchanged.
    /// </summary>
    public Airliner CreateAirliner(Airliner.AirlinerEntity entity)
    {
        var airliner = CreateAndRegister(entity);
        m_activeAirliners++;
        ObserversManager<IObserver>.ForEach(x =>
        {
            x.AirplaneCountUpdated(m_activeAirliners);
        }
        );
        return airliner;
    }
}
