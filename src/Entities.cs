/*
 * Static counter that issues entity ids: after Clear the first id is 1, so 0 is never handed out;
 * SaveGame and LoadGame store and restore the counter.
 */
using DrateLix;

public static class Entities
{
    private static ulong m_lastEntityId = 0;

    public static void Clear()
    {
        m_lastEntityId = 0;
    }

    public static ulong GetNextId()
    {
        return ++m_lastEntityId;
    }

    public static void SaveGame(SaveData saveData)
    {
        saveData.lastEntityId = m_lastEntityId;
    }

    public static void LoadGame(SaveData saveData)
    {
        if (saveData != null)
            m_lastEntityId = saveData.lastEntityId;
    }
}
