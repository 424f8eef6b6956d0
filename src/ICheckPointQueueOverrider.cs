/// <summary>
/// A queue slot creator that answers, for each index, whether the queue needs overriding.
/// </summary>
public interface ICheckPointQueueOverrider : IQueueSlotCreator
{
    bool NeedOverrideQueue(int index);
}
