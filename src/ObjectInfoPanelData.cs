/*
 * A serializable description of an object for the info panel, with a title, sprite, texts and
 * lists of service and group entries. Clone gives a copy whose list entries are produced by each
 * entry's own Clone, while the strings and the sprite reference are assigned directly.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class ObjectInfoPanelData
{
    public string title;
    public Sprite sprite;
    public string longDescription;
    public string year;

    /// <summary>
    /// Both lists start with room for 16 entries, so a typical fill does not reallocate.
    /// </summary>
    public List<ObjectInfoPanelServiceItemData> services = new List<ObjectInfoPanelServiceItemData>(16);
    public List<ObjectInfoPanelGroupData> groups = new List<ObjectInfoPanelGroupData>(16);

    public void Clear()
    {
        title = string.Empty;
        sprite = null;
        longDescription = string.Empty;
        year = string.Empty;

        services.Clear();
        groups.Clear();
    }

    public ObjectInfoPanelData Clone()
    {
        ObjectInfoPanelData data = new ObjectInfoPanelData();
        data.CloneFrom( this );
        return data;
    }

    /// <summary>
    /// Entries are appended to any already present, so call Clear first when reusing an instance to
    /// get an exact copy.
    /// </summary>
    public void CloneFrom(ObjectInfoPanelData other)
    {
        this.title = other.title;
        this.sprite = other.sprite;
        this.longDescription = other.longDescription;
        this.year = other.year;

        foreach ( var service in other.services )
        {
            this.services.Add( service.Clone() );
        }

        foreach ( var group in other.groups )
        {
            this.groups.Add( group.Clone() );
        }
    }

}
