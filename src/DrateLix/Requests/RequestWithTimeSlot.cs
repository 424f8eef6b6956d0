/*
 * Base for requests tied to a parking time slot. The entity saves the time slot entity, and the
 * constructor resolves the live TimeSlotParking by its id through TimeSlotsManager. GetTimeSlot
 * exposes that slot through ITimeSlotParking.
 */
using DrateLix.Game;
using DrateLix.Utilities;

namespace DrateLix.Requests
{
    public abstract class RequestWithTimeSlot : Request, ITimeSlotParking
    {
        [System.Serializable]
        public class RequestWithTimeSlotEntity : RequestEntity
        {
            public TimeSlotParking.TimeSlotParkingEntity timeSlotEntity;

            public RequestWithTimeSlotEntity(TimeSlotParking.TimeSlotParkingEntity timeSlotEntity, Structures.Interval interval) : base(interval)
            {
                this.timeSlotEntity = timeSlotEntity;
            }
        }

        public TimeSlotParking timeSlot;

        protected RequestWithTimeSlot(RequestWithTimeSlotEntity entity) : base(entity)
        {
            // Resolved once at construction, so the slot must already be registered with
            // TimeSlotsManager.
            timeSlot = DependencyResolver.Get<TimeSlotsManager>(true).Get(entity.timeSlotEntity.id);
        }

        public TimeSlotParking GetTimeSlot()
        {
            return timeSlot;
        }
    }
}
