/*
 * Hands out running numbers per settings id from one dictionary of counters. The dictionary is
 * cleared for a new game and before a load, and it is saved into the save pile as boxed key-value
 * pairs.
 */
using System.Collections.Generic;
using System.Linq;

public class ActorsCountManager : ISaveData
{

    /// <summary>
    /// Holds the last number issued for each settings id. An id that has never been seen is absent
    /// and reads as 0.
    /// </summary>
    private Dictionary<string, int> m_settingsIdCounts = new Dictionary<string, int>();

    private const string SaveDataKey = "ActorsCountManager";
    private const string NumberFormatString = "#{0}";

	public int GetCurrentNumber(string settingsId)
	{
		if (settingsId == null) return -1;
		
		if (m_settingsIdCounts.TryGetValue(settingsId, out int number)) {
			return number;
		}

		return 0;
	}

    /// <summary>
    /// Increments the stored counter and writes it back, so the first call for an id returns 1 and
    /// the next returns 2. A null id returns -1 and stores nothing.
    /// </summary>
    public int GetNewNumber(string settingsId) {

        if (settingsId == null) return -1;

        int newNumber = GetCurrentNumber(settingsId) + 1;

        m_settingsIdCounts[settingsId] = newNumber;
        return newNumber;
    }

    public string GetNewFormatedNumber(string settingsId) {
        int newNumber = GetNewNumber(settingsId);
        // A negative value comes only from a null id and is returned here as null. Otherwise a
        // number such as 3 becomes "#3".
        if (newNumber < 0) {
            return null;
        }
        return string.Format(NumberFormatString, newNumber);
    }
    
    public string GetFormatedNumberString(int number) {
	    return string.Format(NumberFormatString, number);
    }

    public void NewGame(GameSetup gameSetup)
    {
        m_settingsIdCounts.Clear();
    }

    public void NewGameLoaded(GameSetup gameSetup)
    {
    }

    public void SaveGame(SaveData saveData)
    {
        saveData.pile[SaveDataKey] = m_settingsIdCounts.ToList().ConvertAll(x => (object)x);
    }

    public void PrepareToLoadGame()
    {
        m_settingsIdCounts.Clear();

    }

    public void LoadGame(SaveData saveData)
    {
        if (saveData.pile.TryGetValue(SaveDataKey, out List<object> data)) {
            // SaveGame boxed each element as KeyValuePair<string,int>, so each one is unboxed to
            // rebuild the dictionary. If the key is missing, the dictionary cleared in
            // PrepareToLoadGame stays empty.
            m_settingsIdCounts = data.ToDictionary(pair => ((KeyValuePair<string, int>)pair).Key, pair => ((KeyValuePair<string, int>)pair).Value);
        }
    }

    public void Loaded(SaveData saveData)
    {
    }
}
