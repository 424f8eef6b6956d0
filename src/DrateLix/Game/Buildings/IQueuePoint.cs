namespace DrateLix.Game.Buildings
{
    ///<summary>
    ///Provides a method to check if a gateway is a queue point
    ///</summary>
    public interface IQueuePoint
    {
        //</summary>
        //Queue length of the point
        //</summary
        int queueLength { get; }
        
        //</summary>
        //Waiting service time of the point
        //</summary>
        float serviceTime { get; }
    }
}
