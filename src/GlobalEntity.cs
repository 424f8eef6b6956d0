/*
 * Base for serializable entities that take a new id from Entities when constructed; id 0 counts as
 * invalid, and GetNextId does not issue it after a Clear.
 */
using DrateLix;
using System;

[Serializable]
public class GlobalEntity : DrateLix.Object
{
    public ulong id;
    public static ulong InvalidId = 0;

    public GlobalEntity()
    {
        id = Entities.GetNextId();
    }

    public bool HasValidId()
    {
        return id != 0;
    }

    public static bool IsValidId(ulong entityId)
    {
        return entityId != 0;
    }

    public override string ToString()
    {
        return id.ToString() + " " + base.ToString();
    }
}
