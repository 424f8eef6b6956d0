/*
 * A mover that works with airliner sections: it exposes its AttachableUnit, builds attach and
 * detach actions for a section, and receives completion calls.
 */
using UnityEngine;
using DrateLix.Airliners;
using DrateLix.Game.Actions;

public interface IAttachingUnit : IMover
{
    AttachableUnit attachableUnit { get; }

    void AttachingCompleted();
    void DetachingCompleted();
    
    Action CreateAttachAction(Airliner airliner, AirlinerSection section);
    Action CreateDetachAction(Airliner airliner, AirlinerSection section);
}
