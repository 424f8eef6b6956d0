/*
 * A selectable object that carries a picking priority and highlight data, switches its highlight,
 * and supplies tooltip text, info panel data and a window name.
 */
using System.Collections.Generic;

public interface IClickableObject
{
    ObjectPickingTool.SelectionPriority selectionPriority { get; }
    List<HighlightData> highlightDatas { get; }

    void Highlight(bool highlight);
    string GetToolTipMessage(out bool isSettingsId);
    ObjectInfoPanelData GetObjectInfoData();
    void DidEndEditing();
    string GetWindowName();
}
