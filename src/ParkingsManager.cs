/*
 * Keeps registries of vehicle parkings and habitats keyed by id and announces each registration
 * through newParkingUpdateEvent. It answers lookups by id, by supported job type and by worker
 * settings id. Reset empties both registries.
 */
using System.Collections.Generic;
using System.Linq;
using DrateLix.Game.Buildings;

public class ParkingsManager
{
    /// <summary>
    /// Raised with the id after a parking or a habitat registers; unregistering raises nothing.
    /// </summary>
    public System.Action<ulong> newParkingUpdateEvent;
    
    public IVehicleParking GetParkingWithId(ulong id)
    {
        m_parkings.TryGetValue(id, out var parking);
        // TryGetValue leaves parking null when the id is unknown, so the result is null then.
        return parking;
    }

    public void Register(IVehicleParking parking)
    {
        // Registering an id already present replaces the earlier entry and still raises the event.
        m_parkings[parking.id] = parking;
        newParkingUpdateEvent?.Invoke(parking.id);
    }

    public void Unregister(IVehicleParking parking)
    {
        m_parkings.Remove(parking.id);
    }

    public void Register(IHabitat hab)
    {
        m_habitats[hab.id] = hab;
        newParkingUpdateEvent?.Invoke(hab.id);
    }

    public void Unregister(IHabitat hab)
    {
        m_habitats.Remove(hab.id);
    }
    
    public void Reset()
    {
        m_parkings.Clear();
        m_habitats.Clear();
    }

    public List<IHabitat> GetHabitatsFor(JobType jobType)
    {
        List<IHabitat> habitats = new List<IHabitat>();
        foreach (var habitat in m_habitats.Values)
        {
            if (habitat.IsSupportingJobType(jobType))
            {
                habitats.Add(habitat);
            }
        }

        return habitats;
    }
    
    public List<IHabitat> GetHabitatsFor(string settingsId)
    {
        List<IHabitat> habitats = new List<IHabitat>();
        foreach (var habitat in m_habitats.Values)
        {
            // Matches habitats whose settings list this worker settings id; each call builds a new
            // list, which is empty when nothing matches.
            if (habitat.settings.workersId.Contains(settingsId))
            {
                habitats.Add(habitat);
            }
        }

        return habitats;
    }

    private Dictionary<ulong, IVehicleParking> m_parkings = new Dictionary<ulong, IVehicleParking>();
    private Dictionary<ulong, IHabitat> m_habitats = new Dictionary<ulong, IHabitat>();
}
