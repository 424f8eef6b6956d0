/*
 * Holds a group title and its stat data list, with a copy that shares the same stat objects.
 */
using System.Collections.Generic;

public class ObjectInfoPanelGroupData
{
    public string         title;
    public List<ObjectInfoPanelStatItemData> stats = new List<ObjectInfoPanelStatItemData>(16);

    public ObjectInfoPanelGroupData(string title)
    {
        this.title = title;
    }

    public ObjectInfoPanelGroupData Clone()
    {
        ObjectInfoPanelGroupData cloned = new ObjectInfoPanelGroupData(title);
        cloned.CloneFrom(this);
        return cloned;
    }

    /// <summary>
    /// The other group's stat references are appended to this list, not copied, and any existing
    /// entries are kept.
    /// </summary>
    public void CloneFrom(ObjectInfoPanelGroupData other)
    {
        foreach (var stat in other.stats)
        {
            stats.Add(stat);
        }
    }
}
