// Stands in for the Countly analytics SDK: RecordEvent sends nothing anywhere; nothing leaves
// the machine.
namespace Countly
{
    public class CountlyManager
    {
        public static CountlyManager Instance { get; } = new CountlyManager();

        public void RecordEvent(Event countlyEvent)
        {
        }
    }

    public class Event
    {
        public string Key;
        public long Count;
    }
}
