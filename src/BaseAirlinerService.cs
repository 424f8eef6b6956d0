/*
 * Defines the shared base for airliner services as a state machine over eight stages, from
 * NotReady to Done, built on the blockers-aware base class. Subclasses supply the service type and
 * the name. The base derives completion and a coarse progress fraction from the current state, and
 * it exposes settable callbacks for when a service is requested and when it is delivered.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using Newtonsoft.Json;
using DrateLix;
using DrateLix.Structures;

public abstract class BaseAirlinerService : StatesWithBlockers<BaseAirlinerService.State>, IAirlinerService, ICancellableService
{
    public enum State {
        NotReady,
        FindExecutors,
        ExecutorsAssigned,
        ExecutorsReady,
        Starting,
        Working,
        Finishing,
        Done
    }

    protected BaseAirlinerService(BlockersManager blockersManager) : base(blockersManager) { }

    protected BaseAirlinerService(GlobalEntity entity, BlockersManager blockersManager) : base(entity, blockersManager) { }

    public Action<ServiceType> serviceRequested { get; set; }
    public Action<ServiceType, float, float, float> serviceDelivered { get; set; }

    public abstract ServiceType serviceType { get; }

    public virtual List<Actor> executors => null;

    public List<Actor> readyExecutors => null;

    public virtual bool done => GetState() == State.Done;
    
    /// <summary>
    /// Maps the current state to a fixed fraction. NotReady and FindExecutors match no case and
    /// stay at 0; Working reports 0.5 and Done reports 1.
    /// </summary>
    public virtual float progress {
        get {
            float perc = 0f;
            switch (GetState()) {
                case State.ExecutorsAssigned: perc = 0.1f; break;
                case State.ExecutorsReady:    perc = 0.2f; break;
                case State.Starting:          perc = 0.3f; break;
                case State.Working:           perc = 0.5f; break;
                case State.Finishing:         perc = 0.9f; break;
                case State.Done:              perc = 1f; break;
            }

            return perc;
        }
    }
    /// <summary>
    /// A value of -1 in both counts means no item-based progress is offered unless a subclass
    /// overrides them.
    /// </summary>
    public virtual int progressInt => -1;
    public virtual int totalInt => -1;

    public abstract string name { get; }
    public virtual bool canBeCancelled => true;
    public virtual bool canBeCancelledVisual => true;
    public virtual bool isVisible => true;
}
