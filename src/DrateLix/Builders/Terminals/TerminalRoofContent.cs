/*
 * Configures terminal roofs: optional contour content and the distance limit a roof uses to decide
 * visibility, plus creation of roof objects.
 */
using DrateLix.ComponentModel;

namespace DrateLix.Builders.Terminals
{
    public class TerminalRoofContent : ComponentModel.VisualContent
    {
        public TerminalRoofContourContent contour;

        /// <summary>
        /// TerminalRoof.Update compares both the camera's forward ground distance and the
        /// input-to-wall distance against this.
        /// </summary>
        public float maxRaycastDistance = 1200f;
        public float minRaycastDistance = 300f;

        public override void Refresh()
        {
            base.Refresh();

            contour?.Refresh();
        }

        public TerminalRoof Create(Transform parent, int floor, Terminal terminal, bool needContour)
        {
           // The object name shows which kind of roof it is: "Roof" with a contour,
           // "RoofShadowFix" without.
           return Create(needContour ? "Roof" : "RoofShadowFix", parent, true)
                .AddComponent<TerminalRoof>(new TerminalRoof(this, floor, terminal, needContour));
        }
    }
}
