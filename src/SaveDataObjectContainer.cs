/*
 * Two adapters connect a single object to the save lifecycle under a fixed key in
 * saveData.pileOfSingles: the generic one wraps an ISavableToObject, and RandomWrapper wraps the
 * engine's Random. Both store Save() under that key. On load, each calls Load with the stored
 * value, or falls back to Create when the key is absent.
 */
using DrateLix;
using DrateLix.Core;
using UnityEngine;
using Object = DrateLix.Object;
using Random = DrateLix.Core.Random;

public class SaveDataObjectContainer<T> : ISaveData where T: ISavableToObject
{
    private readonly string m_name;
    private readonly T m_target;
    public SaveDataObjectContainer(T target, string name)
    {
        m_name = name;
        m_target = target;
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

    public void LoadGame(SaveData saveData)
    {
        if (saveData.pileOfSingles.TryGetValue(m_name, out var data))
        {
            m_target.Load(data);
        }
        else m_target.Create();
    }

    public void Loaded(SaveData saveData)
    {
    }

    public void SaveGame(SaveData saveData)
    {
        saveData.pileOfSingles[m_name] = m_target.Save();
    }
}

public class RandomWrapper : ISaveData
{
    private readonly string m_name;
    private readonly Random m_target;
    public RandomWrapper(Random target, string name)
    {
        m_name = name;
        m_target = target;
    }

    public void NewGame(GameSetup gameSetup)
    {
        // New games seed the generator from GameSetup.randomSeed, so two setups with the same seed
        // start from the same generator state.
        m_target.CreateFromSeed(gameSetup.randomSeed);
    }

    public void NewGameLoaded(GameSetup gameSetup)
    {
    }

    public void PrepareToLoadGame()
    {
    }

    public void LoadGame(SaveData saveData)
    {
        if (saveData.pileOfSingles.TryGetValue(m_name, out var data))
        {
            m_target.Load(data);
        }
        else m_target.Create();
    }

    public void Loaded(SaveData saveData)
    {
    }

    public void SaveGame(SaveData saveData)
    {
        saveData.pileOfSingles[m_name] = m_target.Save();
    }
}
