/*
 * Contract for a service on an airliner. It has a ServiceType, names and progress values,
 * callbacks for requests, deliveries and updates, and Blocker objects tied to each
 * BaseAirlinerService.State. It also has operations to start, save, prepare for cancelling, cancel
 * and abort the service.
 */
using System.Collections.Generic;
using DrateLix.Airliners;
using DrateLix.Requests;

public interface IAirlinerService : ICancellableService
{
    System.Action<ServiceType> serviceRequested { get; set; }
    System.Action<ServiceType, float, float, float> serviceDelivered { get; set; }

    ServiceType serviceType { get; }
    string name { get; }
    string savableName { get; }
    bool isVisible { get; }

    System.Action updateEvent { get; set; }
    List<Actor> executors { get; }
    float progress { get; }
    int progressInt { get; }
    int totalInt { get; }
    List<Blocker> unresolvedBlockers { get; }
    bool readyForNext { get; }
    bool canBeCancelled { get; }
    bool canBeCancelledVisual { get; }

    void AddBlockerForState(BaseAirlinerService.State state, Blocker blocker);
    /// <summary>
    /// Unlike AddBlockerForState, this builds a Blocker from a DateTime and returns it.
    /// </summary>
    Blocker AddTimeBlocker(BaseAirlinerService.State state, System.DateTime dateTime);
    Blocker GetStateBlocker(BaseAirlinerService.State state);
    Blocker GetCancelledContraint();
    bool TryFetchExternalBlockersFor(BaseAirlinerService.State state, List<Blocker> result);

    void Start();
    GlobalEntity Save();
    BaseAirlinerService.State GetState();
    void PrepareToCancel();
    void Cancel();
    void Abort();
    void AddCancellingConstraint(Blocker blocker);
}
