/*
 * Clickable land parcel that can be selected, highlighted and shown in an object window. Its title
 * and settings id come from the LandPieceSettingsCommon entry that SetupWithLandId looks up in
 * TerrainManager, so that method must run before landName or settingsId are read.
 */
using System.Collections.Generic;
using Settings;
using UnityEngine;

public class LandPiece : MonoBehaviour, IClickableObject, ObjectWindow.IContentLayoutProvider, IObjectEditorProvider
{
    public MeshRenderer spacingArea;

    public ObjectPickingTool.SelectionPriority selectionPriority =>
        ObjectPickingTool.SelectionPriority.Buildings;

    public List<HighlightData> highlightDatas { get; } = new List<HighlightData>();
    private ObjectEditor m_objectEditor;

    /// <summary>
    /// Created on first access for this GameObject and reused afterwards.
    /// </summary>
    public ObjectEditor objectEditor => m_objectEditor ?? (m_objectEditor = new ObjectEditor(gameObject));

    public string landName => landSettings.title;
    public string settingsId => landSettings.name;
    public LandPieceSettingsCommon landSettings { get; private set; }

    public void Highlight(bool highlight)
    {
        // Without spacingArea the outline is left untouched as well, since the method returns
        // before reaching it.
        if (spacingArea == null)
        {
            Debug.LogWarning("highlight is broken");
            return;
        }

        spacingArea.enabled = highlight;
        spacingOutline?.SetActive(highlight);
    }

    public string GetToolTipMessage(out bool isSettingsId)
    {
        isSettingsId = false;
        return "Land Piece to purchase";
    }

    public ObjectInfoPanelData GetObjectInfoData()
    {
        return null;
    }

    public void DidEndEditing()
    {
    }

    public string GetWindowName()
    {
        return "LandPieceWindow";
    }

    public string contentLayoutPrefab => "LandPieceContentLayout";
    public GameObject spacingOutline { get; set; }

    public void SetupWithLandId(string landId)
    {
        var manager = DrateLix.Utilities.DependencyResolver.Get<TerrainManager>(true);
        if (!manager.landSettings.ContainsKey(landId))
        {
            // An unknown id gets an empty settings object instead of throwing, so landName and
            // settingsId read that object's default values.
            landSettings = new LandPieceSettingsCommon();
            return;
        }

        landSettings = manager.landSettings[landId];
    }
}
