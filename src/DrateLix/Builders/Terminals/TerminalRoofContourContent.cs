/*
 * Creates a roof's outline: a "RoofContour" object under the given parent, with a
 * TerminalRoofContour bound to this content and a HighlightedObject added.
 */
using DrateLix.ComponentModel;

namespace DrateLix.Builders.Terminals
{
    public class TerminalRoofContourContent : ComponentModel.VisualContent
    {
        public override void Refresh()
        {
            base.Refresh();
        }

        public TerminalRoofContour Create(Transform parent, int floor, Terminal terminal)
        {
            // The parent is the roof's own transform when TerminalRoof.Awake calls this.
            var roofContour = Create("RoofContour", parent)
                .AddComponent<TerminalRoofContour>(new TerminalRoofContour(this, floor, terminal));
            
            
            roofContour.gameObject.AddComponent<HighlightedObject>();

            return roofContour;
        }
    }
}
