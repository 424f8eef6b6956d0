using UnityEngine;

namespace DrateLix.Game.Buildings
{
    /// <summary>
    /// Interface of baggage claim facility base class.
    /// </summary>
    public interface IBaggageClaim
    {
        /// <summary>
        /// Gets the look position at the beginning when the pick up process starts.
        /// So, the start look point.
        /// </summary>
        /// <param name="luggageId"> Id of the luggage. </param>
        /// <returns> Look at the pickup point. </returns>
        Vector3 GetLookPositionAtPickupPoint(ulong luggageId);
        
        /// <summary>
        /// Gets the look position of the start human position.
        /// </summary>
        /// <param name="viewerPosition"> The human's position. </param>
        /// <returns> The look position. </returns>
        Vector3 GetLookPositionFrom(Vector3 viewerPosition);

        /// <summary>
        /// Waiting position where listener is waiting when the first listener is waiting for the pick up process.
        /// </summary>
        /// <param name="luggageId"> The listeren aiting id. </param>
        /// <param name="result"> the resulting </param>
        /// <returns> Returns true if the listener is waiting.</returns>
        bool GetRandomWaitingPosition(ulong luggageId, out Vector3 result);

        /// <summary>
        /// Notifies that the listener has teached the pick up spot or end position.
        /// </summary>
        /// <param name="luggageId"> The id of the luggage. </param>
        /// <param name="pickupDuration"> Duration how long will take the pick up process. </param>
        void ListenerReachedTheSlot(ulong luggageId, float pickupDuration);

        /// <summary>
        /// Adds question listener who waits to pick up the luggage.
        /// </summary>
        /// <param name="luggageId"> The id of the luggage listener. </param>
        /// <param name="listener"> The listener. </param>
        void AddListener(ulong luggageId, IBaggageClaimListener listener);
        
        /// <summary>
        /// Removes question listener.
        /// </summary>
        /// <param name="luggageId"> The id of the luggage listener. </param>
        void RemoveListener(ulong luggageId);
    }

    /// <summary>
    /// Listeners interface for pick up the luggage at the baggage claim facility base class.
    /// </summary>
    public interface IBaggageClaimListener
    {
        /// <summary>
        /// Starts pick up process.
        /// </summary>
        /// <param name="position"> Position of the pick up. </param>
        void GoToPickupSlot(Vector3 position);

        /// <summary>
        /// Starts the listener plays an animation.
        /// </summary>
        void StartPickupBaggage();

        /// <summary>
        /// Event which calls when the pick up sequence has finished.
        /// </summary>
        void FinishPickupBaggage();
    }
}
