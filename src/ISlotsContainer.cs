/// <summary>
/// Manager for the container that contains slots.
/// Provides access to the slots.
/// </summary>
public interface ISlotsContainer : ISlotsContainer<BaseSlot>
{
    /// <summary>
    /// Returns the slot with the specified ID.
    /// </summary>
    /// <param name="slotId"> Slot identifier </param>
    /// <returns> Slot </returns>
    BaseSlot GetSlot(int slotId);

    /// <summary>
    /// Count of slots in the container
    /// </summary>
    int slotsCount { get; }
}

/// <summary>
/// Manager for the container that contains slots.
/// Provides access to the supported type of slots for current container.
/// Provides access to the slots.
/// </summary>
/// <typeparam name="T"> a type of slot that this container is supporting </typeparam>
public interface ISlotsContainer<T> where T : BaseSlot
{
    /// <summary>
    /// Returns the slot with the specified ID.
    /// </summary>
    /// <param name="slotId"> Slot identifier. </param>
    /// <returns> Slot. </returns>
    T GetSlot(int slotId);
}
