/*
 * Base for stat data; each subclass supplies the prefab component that displays it.
 */
using Classes.Game.UI.InfoPanel;
using UnityEngine;


public abstract class ObjectInfoPanelStatItemData
{
    public abstract ObjectInfoPanelStatItem behaviour { get; }
}
