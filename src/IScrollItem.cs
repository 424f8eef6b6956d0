/// <summary>
/// This interface provides action that will ne executed on object item 
/// right before item will be replaced with the another item
/// You should use it to clear some data that you won't need when item will be hided  
/// </summary>
public interface IScrollItem
{
    /// <summary>
    /// This method is called right before hiding item from scroll (when it's out of sight)
    /// </summary>
    void WillBeHidden();
}
