/*
 * Keeps the names of locked items per category. The state is seeded at a new game from the
 * configured lockers that match the game mode, restored from save data on load, and written back
 * on save. An item counts as available when its category set does not contain it. Locking and
 * unlocking change these sets and call the listeners registered for the category, and console
 * commands expose listing, locking and unlocking.
 */
using ExtensionMethods;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Settings;

public class LockManager : ISaveData, IConsoleCommandProvider
{
    public static string kFeatureCategory = "Feature";
    public static string kServiceCategory = "Service";
    GlobalSettingsManager m_settingsManager;
    /// <summary>
    /// Called with the item name, and with true on unlock or false on lock.
    /// </summary>
    public delegate void ILockerObserver(string lockerName, bool unlocked);
    private string m_gameMode;

    /// <summary>
    /// Configured lockers; only NewGame reads them.
    /// </summary>
    private List<LockedFeaturesSettings> m_lockedObjects = new List<LockedFeaturesSettings>();
    /// <summary>
    /// Category to currently locked names; this is the only runtime lock state that is saved and
    /// restored.
    /// </summary>
    private Dictionary<string, HashSet<string>> m_lockedItemsDict = new Dictionary<string, HashSet<string>>();

    private Dictionary<string, List<ILockerObserver>> m_listeners = new Dictionary<string, List<ILockerObserver>>();

    public LockManager(Dictionary<string, LockedFeaturesSettings> config = null)
    {
        m_lockedObjects = new List<LockedFeaturesSettings>();

        // With no config, a new game starts with nothing locked.
        if (config != null)
        {
            foreach (var settings in config.Values)
            {
                m_lockedObjects.Add(settings);
            }
        }

    }

    public void Loaded(SaveData saveData)
    {

    }

    public void LoadGame(SaveData saveData)
    {
        if (saveData.lockedItems != null)
        {
            // Lists are copied into sets, so duplicate names in a save collapse. When the save has
            // no lockedItems, the dictionary keeps what it held (PrepareToLoadGame clears it).
            m_lockedItemsDict = saveData.lockedItems.ToDictionary(x=>x.Key,x=>new HashSet<string>(x.Value));
        }
        m_gameMode = saveData.gameMode;
    }

    public void NewGame(GameSetup gameSetup)
    {
        m_gameMode = gameSetup.mode;
        foreach (var locker in m_lockedObjects)
        {
            // Only lockers whose modes include the game mode are locked; a repeated category and
            // name is logged and kept once.
            if (locker.modes.Contains(m_gameMode))
            {
                var category = m_lockedItemsDict.GetOrCreate(locker.category);
                string itemName = locker.name;
                if (!category.Contains(itemName))
                {
                    category.Add(itemName);
                }
                else
                {
                    Debug.LogWarning("a locker with a name \"" + itemName + "\" for category \"" + locker.category + "\"has already been added");
                }
            }
        }
    }

    public void NewGameLoaded(GameSetup gameSetup)
    {

    }

    public void PrepareToLoadGame()
    {
        m_lockedItemsDict.Clear();
    }

    public void SaveGame(SaveData saveData)
    {
        // Sets become lists for the save; LoadGame turns them back into sets.
        saveData.lockedItems = m_lockedItemsDict.ToDictionary(x => x.Key, x => x.Value.ToList());
    }

    #region Editor
    public bool IsItemAvailable(string category, string name)
    {
        // An unknown category or unknown name both mean available.
        m_lockedItemsDict.TryGetValue(category, out HashSet<string> names);
        if (names == null || !names.Contains(name))
        {
            return true;
        }
        return false;
    }

    public void UnlockItem(LockedFeature feature)
    {
        UnlockItem(feature.category, feature.name);
    }

    public void LockItem(LockedFeature feature)
    {
        LockItem(feature.category, feature.name);
    }

    public void UnlockItem(string category, string name)
    {
        // An unknown category returns here for every category, "OperationalEffect" included.
        if (!m_lockedItemsDict.TryGetValue(category, out HashSet<string> names))
        {
            Debug.LogWarning($"no such category |{category}| name {name}");
            return;
        }

        // Listeners are notified only when the name was actually locked, except in the
        // "OperationalEffect" category, which notifies on every unlock of a known category.
        if (names.Remove(name) || category == "OperationalEffect")
        {
            NotifyListeners(category, name, true);
        }
    }

    public void UnlockAllItem()
    {
        // Both the dictionary and each set are copied because UnlockItem removes names while the
        // loop runs.
        var lockDictCopy = new Dictionary<string, HashSet<string>>(m_lockedItemsDict);
        foreach (var category in lockDictCopy)
        {
            var names = new List<string>(category.Value);
            foreach (var name in names)
            {
                UnlockItem(category.Key, name);
            }
        }
    }

    public void ChangeLockersState(string[] lockers, bool locked)
    {
        foreach (var lockerString in lockers)
        {
            var locker = LockedFeature.Create(lockerString);
            if (locked)
            {
                LockItem(locker);
            }
            else
            {
                UnlockItem(locker);
            }
        }
    }

    public void LockItem(string category, string name)
    {
        // The category is created on demand, and listeners are notified even when the name was
        // already locked.
        m_lockedItemsDict.GetOrCreate(category).Add(name);
        NotifyListeners(category, name, false);
    }
    #endregion
    public void AddLockerListener(string category, ILockerObserver listener)
    {
        // The same listener added twice is called twice.
        m_listeners.GetOrCreate(category).Add(listener);
    }

    public void RemoveLockerListener(ILockerObserver listener)
    {
        foreach (var item in m_listeners.Values)
        {
            // List.Remove takes out one occurrence per category.
            item.Remove(listener);
        }
    }
    void NotifyListeners(string category, string lockedItem, bool unlocked)
    {
        m_listeners.TryGetValue(category, out var listeners);
        if (listeners != null)
        {
            foreach (var listener in listeners)
            {
                listener(lockedItem, unlocked);
            }
        }
    }

    /// <summary>
    /// Produces "Category.name" strings for llist and for the unlock completion list.
    /// </summary>
    private List<string> GetLockedList()
    {
        List<string> list = new List<string>();
        foreach (var category in m_lockedItemsDict)
        {
            foreach (var item in category.Value)
            {
                list.Add(category.Key + "." + item);
            }
        }
        return list;
    }

    public void AddConsoleCommands(DrateLix.Console.ConsoleInterpreter interpreter, DrateLix.Commands.CommandManager commandManager)
    {
        interpreter.AddGroup("Lockers");
        interpreter.AddCommand("llist", () =>
        {
            GetLockedList().ForEach(item => Debug.Log(item));

        }, "unlock <item_name>");

        interpreter.AddCommand("unlock", (string item) =>
        {
            UnlockItem(LockedFeature.Create(item));
        },
            "unlock <item_name>",
            interpreter.ListCompletion(() => GetLockedList())
            );

        interpreter.AddCommand("lock", (string item) =>
        {
            LockItem(LockedFeature.Create(item));
        }, "lock <item_name>");

        interpreter.AddCommand("unlock_all", () => UnlockAllItem(), "unlock all items");

        interpreter.AddCommand("unlockc", (string name) =>
        {
            if (m_lockedItemsDict.TryGetValue(name, out HashSet<string> categoryItems))
            {
                // Each pass unlocks the first remaining name, so the loop ends when the set is
                // empty.
                while (categoryItems.Count != 0)
                {
                    UnlockItem(name, categoryItems.First());
                }
            }
            else
            {
                // Logged only for a missing category; an existing but empty category does nothing.
                Debug.LogError("category " + name + " doesn't exits or is empty");
            }

        }, "unlock specific category",
interpreter.ListCompletion(() => m_lockedItemsDict.Keys.ToList()));

    }
}
