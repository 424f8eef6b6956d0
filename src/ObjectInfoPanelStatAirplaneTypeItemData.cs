/*
 * Stat data listing airplane types; each instance loads the airplane-type item prefab through
 * ResourceLoader in its property initializer.
 */
using Classes.Game.UI.InfoPanel;
using Settings;
using System.Collections.Generic;
using System;

[Serializable]
public class ObjectInfoPanelStatAirplaneTypeItemData : ObjectInfoPanelStatItemData
{
    public override ObjectInfoPanelStatItem behaviour { get; } = ResourceLoader.Load<ObjectInfoPanelStatAirplaneTypeItem>("Prefabs/UI/ObjectInfoPanel/StatAirplaneTypeItem");
    public List<AirplaneSettings.AirplaneType> airplaneTypes;
}
