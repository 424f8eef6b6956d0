/*
 * Creates walls for a terminal. Create builds a "Wall" game object under the terminal's transform
 * and adds highlighting and render-queue components. It then attaches a new Wall that joins the
 * two corners and uses the external material.
 */
using UnityEngine;
using DrateLix.ComponentModel;

namespace DrateLix.Builders.Terminals
{
    public class WallContent : ComponentModel.VisualContent
    {
        public float width = 0.5f;

        public override void Refresh()
        {
            base.Refresh();
        }

        public Wall Create(Terminal terminal, Material externalMaterial, Corner corner1, Corner corner2)
        {
            var go = base.Create("Wall", terminal.transform);
            go.AddComponent<HighlightedObject>();
            go.AddComponent<RenderQueueSetter>();
            
            return go.AddComponent(new Wall(this, terminal, corner1, corner2, externalMaterial));
        }
    }
}
