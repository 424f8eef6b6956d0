/*
 * A serializable sprite and text pair; Clone copies both references into a new instance.
 */
using System;
using UnityEngine;

[Serializable]
public class ObjectInfoPanelServiceItemData
{
    public Sprite sprite;
    public string text;

    public ObjectInfoPanelServiceItemData Clone()
    {
        return new ObjectInfoPanelServiceItemData()
        {
            sprite = sprite,
            text = text
        };
    }
}
