// Stand-in for UnityEngine.UI.Extensions.UILineRenderer (Unity UI Extensions). Draws nothing; keeps
// the line's points.
using System.Collections.Generic;

namespace UnityEngine.UI.Extensions
{
    public class UILineRenderer : MaskableGraphic
    {
        public List<Vector2> Points { get; set; } = new List<Vector2>();
    }
}
