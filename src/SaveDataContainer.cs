/*
 * Connects an ISavable to the save lifecycle by storing its saved GlobalEntity in
 * saveData.pileOfSingles under the savable's name. LoadGame and Loaded both look that entry up and
 * cast it to GlobalEntity. A missing entry is skipped silently by LoadGame and with a warning by
 * Loaded.
 */
using DrateLix;
using UnityEngine;

public class SaveDataContainer : ISaveData
{
    private ISavable m_target;
    public SaveDataContainer(ISavable savable)
    {
        m_target = savable;
    }

    public void Loaded(SaveData saveData)
    {
        if (saveData.pileOfSingles.TryGetValue(m_target.savableName, out var data))
        {
            m_target.Loaded((GlobalEntity)data);
        }
        else
            Debug.LogWarning($"no save for container in {m_target.savableName}");
    }

    public void LoadGame(SaveData saveData)
    {
        if (saveData.pileOfSingles.TryGetValue(m_target.savableName, out var data))
        {
            m_target.Load((GlobalEntity)data);
        }
    }

    public void NewGame(GameSetup gameSetup)
    {
        m_target.Create();
    }

    public void NewGameLoaded(GameSetup gameSetup)
    {
    }

    public void PrepareToLoadGame()
    {
    }

    public void SaveGame(SaveData saveData)
    {
        saveData.pileOfSingles[m_target.savableName] = m_target.Save();
    }
}
