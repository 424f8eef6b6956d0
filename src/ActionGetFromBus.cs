/*
 * Takes a passenger off an airfield bus in a single Run. Run looks the bus up by the id in the
 * saved bus entity and removes the passenger. It then adds one to the transfer job's progress when
 * the bus runs a TransferStrategy, adds one to the bus counter and completes at once.
 */
using DrateLix.Game.Actions;
using DrateLix.Game.Staff;
using DrateLix.Requests;
using System;
using Action = DrateLix.Game.Actions.Action;

public class ActionGetFromBus : Action
{
    #region Entity
    [Serializable]
    public class ActionGetFromBusEntity : ActionEntity
    {
        public AirfieldBus.AirfieldBusEntity busEntity;
        public MovableActor.MovableActorEntity movable;
    }
    #endregion

    #region Constructors
    public ActionGetFromBus(AirfieldBus.AirfieldBusEntity bus, MovableActor.MovableActorEntity passenger) : base(new ActionGetFromBusEntity())
    {
        var e = GetEntity<ActionGetFromBusEntity>();
        e.busEntity = bus;
        e.movable = passenger;
    }

    public ActionGetFromBus(ActionGetFromBusEntity entity) : base(entity)
    {
    }
    #endregion


    public override void Run()
    {
        base.Run();
        var e = GetEntity<ActionGetFromBusEntity>();
        var bus = ActorsManager.Get<AirfieldBus>(e.busEntity.id);
        bus.RemovePassenger(e.movable);

        // Job progress only moves for buses using a TransferStrategy; the counter below moves for
        // every bus.
        if (bus.strategy is TransferStrategy) {
            var s = bus.strategy as TransferStrategy;
            s.jobPart.Progress(1);
        }
        bus.entity.counter.IcreaseCounter(1);


        Done();
    }
}
