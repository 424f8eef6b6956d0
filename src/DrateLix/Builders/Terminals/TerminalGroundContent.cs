/*
 * Creates a terminal's ground: a "TerminalGround" object under the terminal's transform, with a
 * TerminalGround bound to this content and a HighlightedObject added.
 */
using DrateLix.ComponentModel;

namespace DrateLix.Builders.Terminals
{
    public class TerminalGroundContent : ComponentModel.VisualContent
    {
        public override void Refresh()
        {
            base.Refresh();
        }

        public TerminalGround Create(Transform parent, int floor, Terminal terminal)
        {
            var ground = Create("TerminalGround", terminal.transform, true)
                .AddComponent<TerminalGround>(new TerminalGround(this, terminal));
            
            ground.gameObject.AddComponent<HighlightedObject>();

            return ground;
        }
    }
}
