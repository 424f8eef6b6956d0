/// <summary>
/// Produces queue slots by index from the previous slot, up to maxLength, and can reset.
/// </summary>
public interface IQueueSlotCreator
{
    int maxLength { get; }
    Queue.QueueSlot GetPosition(int index, Queue.QueueSlot previousSlot);
    void QueueReset();
}
