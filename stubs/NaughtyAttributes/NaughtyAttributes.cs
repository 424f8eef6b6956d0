// Stands in for NaughtyAttributes as the game names it: its inspector button attribute, the same
// editor-only marker as the game's own InspectorButtonAttribute.
namespace NaughtyAttributes
{
    public class InspectorButtonAttribute : global::InspectorButtonAttribute
    {
        public InspectorButtonAttribute(string methodName) : base(methodName)
        {
        }
    }
}
