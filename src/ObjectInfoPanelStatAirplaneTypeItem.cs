/*
 * Shows which airplane types are supported, using a cast to the airplane-type data, which throws
 * for any other data type.
 */
using Classes.Game.UI.InfoPanel;
using Settings;
using UnityEngine;

public class ObjectInfoPanelStatAirplaneTypeItem : ObjectInfoPanelStatItem
{
    [SerializeField] private AirplaneTypeWidget m_airplaneTypeWidget;

    public override void UpdateView(ObjectInfoPanelStatItemData data)
    {
        var statData = (ObjectInfoPanelStatAirplaneTypeItemData)data;
        m_airplaneTypeWidget.ShowSupported(statData.airplaneTypes);
    }
}
