/*
 * Puts a passenger onto an airfield bus in a single Run. Run looks the bus up by the id in the
 * saved bus entity and asks it to add the passenger. The action completes in the same call whether
 * or not the passenger was accepted.
 */
using DrateLix.Game.Actions;
using DrateLix.Game.Staff;
using DrateLix.Requests;
using System;
using Action = DrateLix.Game.Actions.Action;


public class ActionGetIntoTheBus : Action
{
    #region Entity

    [Serializable]
    public class ActionGetIntoTheBusEntity : ActionEntity
    {
        public AirfieldBus.AirfieldBusEntity busEntity;
        public MovableActor.MovableActorEntity movable;
    }
    #endregion

    #region Constructors
    public ActionGetIntoTheBus(AirfieldBus.AirfieldBusEntity bus, MovableActor.MovableActorEntity passenger) : base(new ActionGetIntoTheBusEntity())
    {
        var e = GetEntity<ActionGetIntoTheBusEntity>();
        e.busEntity = bus;
        e.movable = passenger;
    }

    public ActionGetIntoTheBus(ActionGetIntoTheBusEntity entity) : base(entity)
    {
    }
    #endregion

    public override void Run()
    {
        base.Run();
        var e = GetEntity<ActionGetIntoTheBusEntity>();
        var bus = ActorsManager.Get<AirfieldBus>(e.busEntity.id);

        // Job progress and the bus counter advance only when AddPassenger returns true; a refused
        // passenger changes neither, yet the action still completes.
        if (bus.AddPassenger(e.movable, true))
        {
            if (bus.strategy is TransferStrategy)
            {
                var s = bus.strategy as TransferStrategy;
                s.jobPart.Progress(1);
            }
            bus.entity.counter.IcreaseCounter(1);
        }

        Done();
    }


}
