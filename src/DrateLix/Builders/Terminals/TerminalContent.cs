/*
 * Holds the settings a terminal is built from: corner and wall content, a top material, outer and
 * inner side materials, and lists of ground, roof and floor content. Refresh passes the refresh on
 * to every nested content. Create builds a named object and attaches a Terminal that gets this
 * content and the given provider.
 */
using System.Collections.Generic;
using DrateLix.ComponentModel;
using UnityEngine;

namespace DrateLix.Builders.Terminals
{
    public class TerminalContent : ComponentModel.Content
    {
        public TypeId typeId;

        public CornerContent cornerContent;
        public WallContent wall;

        public Material topMaterial;
        public float uvSegmentLength = 10f;

        public List<Material> externalSideMaterials;
        public List<Material> internalSideMaterials;

        public List<TerminalGroundContent> grounds;
        public List<TerminalRoofContent> roofs;

        public List<RoomFloorContent> floors;

        public TerminalRoofContent roofShadowFixContent;

        public override void Refresh()
        {
            base.Refresh();

            cornerContent.Refresh();
            wall.Refresh();

            // The shadow-fix roof content is optional and is skipped when null. Corner, wall and
            // the three lists must be set, since they are used without a null check.
            roofShadowFixContent?.Refresh();

            foreach (var content in grounds)
                content.Refresh();

            foreach (var content in roofs)
                content.Refresh();

            foreach (var content in floors)
                content.Refresh();
        }

        public Terminal Create(string name, TerminalContentProvider contentProvider)
        {
            // The Terminal keeps a reference to this content, so later Refresh calls act on the
            // same content the terminal uses.
            var terminal = base.Create(name, null)
                .AddComponent<Terminal>(new Terminal(this, contentProvider));
            
            return terminal;
        }
    }
}
