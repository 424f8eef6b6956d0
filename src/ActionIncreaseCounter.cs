/*
 * Adds one to the amount of the CounterBlocker kept in its entity and completes within the same
 * Run.
 */
using DrateLix.Game.Actions;
using DrateLix.Requests;
using System;
using Action = DrateLix.Game.Actions.Action;

public class ActionIncreaseCounter : Action
{
    public ActionIncreaseCounter(CounterBlocker counter) : base(new ActionIncreaseCounterEntity())
    {
        GetEntity<ActionIncreaseCounterEntity>().counter = counter;
    }

    public ActionIncreaseCounter(ActionIncreaseCounterEntity entity) : base(entity)
    {
    }

    [Serializable]
    public class ActionIncreaseCounterEntity : ActionEntity
    {
        public CounterBlocker counter;
    }

    public override void Run()
    {
        base.Run();
        GetEntity<ActionIncreaseCounterEntity>().counter.amount++;
        Done();
    }
}
