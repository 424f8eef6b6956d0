/*
 * Stat data with a sprite, title and text; each instance loads the text item prefab through
 * ResourceLoader in its property initializer.
 */
using System;
using Classes.Game.UI.InfoPanel;
using UnityEngine;

[Serializable]
public class ObjectInfoPanelStatTextItemData : ObjectInfoPanelStatItemData
{
    public override ObjectInfoPanelStatItem behaviour { get; } = ResourceLoader.Load<ObjectInfoPanelStatTextItem>("Prefabs/UI/ObjectInfoPanel/StatTextItem");
    public Sprite sprite;
    public string title;
    public string statText;
}
