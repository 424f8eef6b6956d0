/*
 * Base for check-point requests that finish once every passenger of a flight has passed.
 * PassedCheckPoint increments a saved counter and then tests the remainder. HowManyLeft takes the
 * flight's passenger list from PassengersManager, and Done runs when that count reaches zero.
 */
using DrateLix.Utilities;

namespace DrateLix.Requests
{
    public abstract class RequestStagedCheckPoint : RequestWithFlightData
    {
        [System.Serializable]
        public class RequestStagedCheckPointEntity : RequestWithFlightDataEntity
        {
            public int passedPassengers;
    
            public RequestStagedCheckPointEntity(FlightData.FlightDataEntity flightDataEntity, Structures.Interval interval) : base(flightDataEntity, interval)
            {
            }
        }
        
        /// <summary>
        /// Hides the base entity property with the staged subtype so that passedPassengers and
        /// flightDataEntity are reachable.
        /// </summary>
        public RequestStagedCheckPointEntity entity => GetEntity<RequestStagedCheckPointEntity>();

        public RequestStagedCheckPoint(RequestWithFlightDataEntity entity) : base(entity)
        {
        }

        public void PassedCheckPoint()
        {
            entity.passedPassengers++;
            TryToComplete();
        }

        public int HowManyLeft()
        {
            // Example: 120 passengers on the flight and 118 passed leaves 2. The dictionary
            // indexer throws KeyNotFoundException when the flight id has no entry.
            return DependencyResolver.Get<PassengersManager>(true)
                   .passengersEntities[entity.flightDataEntity.id].Count - entity.passedPassengers;
        }

        public void TryToComplete()
        {
            // Completes only on exactly zero left.
            if (HowManyLeft() == 0)
            {
                Done();
            }
        }
    }
}
