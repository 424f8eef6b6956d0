/*
 * Maps each key action to a fixed number of key-code slots and answers per-frame input queries
 * through Unity's legacy Input API. The mapping is built lazily: a saved JSON copy in PlayerPrefs
 * is loaded first, then config defaults fill in any action it lacks, and every list is padded with
 * KeyCode.None. Set rebinds one slot, removes the same key from other actions in the same
 * category, raises keyHasBeenAssigned for every changed slot and saves at once. Reset deletes the
 * saved copy and rebuilds from defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace Classes.Core.Input.Binding
{
	public static class KeyBinder
    {
	    /// <summary>
	    /// Lists shorter than this are padded with KeyCode.None, but longer default or saved lists
	    /// are not trimmed.
	    /// </summary>
	    public static int maxKeysForAction = 3;

	    /// <summary>
	    /// Arguments are the action, slot index and new key; it also fires with KeyCode.None for
	    /// each slot that Set clears.
	    /// </summary>
	    public static Action<KeyActionId, int, KeyCode> keyHasBeenAssigned;

	    private const string keyMappingPrefsKey = "KeyMapping";

	    private static Dictionary<KeyActionId, List<KeyCode>> m_mappedKeys = new Dictionary<KeyActionId, List<KeyCode>>();
	    private static bool m_isInitialized = false;
        private static KeyActionsConfig m_keyActionsConfig => KeyActionsConfig.Get();

        public static KeyActionsConfig GetConfig() => m_keyActionsConfig;

        /// <summary>
        /// True if any slot of the action is held this frame; GetKeyDown and GetKeyUp below follow
        /// the same any-slot rule.
        /// </summary>
        public static bool GetKey(KeyActionId keyActionId)
        {
	        if(!m_isInitialized)
	        {
		        Initialize();
	        }

	        List<KeyCode> keysToPass = GetKeyCodes(keyActionId);

	        foreach(KeyCode key in keysToPass)
	        {
		        if(UnityEngine.Input.GetKey(key))
		        {
			        return true;
		        }
	        }

	        return false;
        }

        public static bool GetKeyDown(KeyActionId keyActionId)
        {
	        if(!m_isInitialized)
	        {
		        Initialize();
	        }

	        List<KeyCode> keysToPass = GetKeyCodes(keyActionId);

	        foreach(KeyCode key in keysToPass)
	        {
		        if(UnityEngine.Input.GetKeyDown(key))
		        {
			        return true;
		        }
	        }

	        return false;
        }

        public static bool GetKeyUp(KeyActionId keyActionId)
        {
	        if(!m_isInitialized)
	        {
		        Initialize();
	        }

	        List<KeyCode> keysToPass = GetKeyCodes(keyActionId);

	        foreach(KeyCode key in keysToPass)
	        {
		        if(UnityEngine.Input.GetKeyUp(key))
		        {
			        return true;
		        }
	        }

	        return false;
        }

        /// <summary>
        /// Logs and returns null for an action absent from the mapping, so the foreach in GetKey,
        /// GetKeyDown and GetKeyUp would then throw NullReferenceException.
        /// </summary>
        public static List<KeyCode> GetKeyCodes(KeyActionId keyActionId)
        {
	        if(!m_isInitialized)
	        {
		        Initialize();
	        }

	        if(!m_mappedKeys.TryGetValue(keyActionId, out List<KeyCode> keysToPass))
	        {
		        Debug.LogError($"No mapped key for action {keyActionId}");
	        }

	        return keysToPass;
        }

        /// <summary>
        /// After Initialize every list has at least maxKeysForAction entries, so this returns slot
        /// 0, possibly KeyCode.None; First would throw only on an empty list.
        /// </summary>
        public static KeyCode GetFirstKeyCode(KeyActionId keyActionId)
        {
        	if(!m_isInitialized)
		        {
			        Initialize();
		        }

		        List<KeyCode> keys = GetKeyCodes(keyActionId);

		        if(keys.Count == 0)
		        {
			        Debug.LogError($"No mapped key for action {keyActionId}");
		        }

		        return keys.First();
        }

        /// <summary>
        /// Reads the config directly, so it does not trigger Initialize.
        /// </summary>
        public static KeyActionDescription GetKeyDescription(KeyActionId keyActionId)
        {
        	return m_keyActionsConfig.GetKeyActionDescription(keyActionId);
        }

        public static KeyCode GetKeyCode(KeyActionId keyActionId, int index)
        {
	        if(!m_isInitialized)
	        {
		        Initialize();
	        }

	        // Throws if the action is unmapped or index is outside the list, for example index 3
	        // when the list has 3 slots.
	        return m_mappedKeys[keyActionId][index];
        }

        public static void Reset()
        {
	        PlayerPrefs.DeleteKey(keyMappingPrefsKey);
	        PlayerPrefs.Save();
	        m_isInitialized = false;
	        Initialize();
        }

        /// <summary>
        /// Example: an action with defaults [W] and no saved entry becomes [W, None, None] when
        /// maxKeysForAction is 3. Saved entries for actions no longer in the config are kept.
        /// </summary>
        public static void Initialize()
        {
	        // The flag is set first, so a query that arrives while this runs does not start a
	        // second initialization.
	        m_isInitialized = true;
	        m_mappedKeys.Clear();

	        // When saved data exists, TryLoad replaces the whole dictionary object, so the Clear
	        // above matters only when nothing is saved.
	        TryLoad();

	        foreach(KeyActionCategory category in m_keyActionsConfig.categories)
	        {
	        	foreach(KeyActionDescription keyActionDescription in category.keyActionDescriptions)
		        {
			        if (!m_mappedKeys.TryGetValue(keyActionDescription.keyActionId, out _))
			        {
				        m_mappedKeys.Add(keyActionDescription.keyActionId, new List<KeyCode>(keyActionDescription.defaultKeyCodes));
			        }

			        while (m_mappedKeys[keyActionDescription.keyActionId].Count < maxKeysForAction)
			        {
				        m_mappedKeys[keyActionDescription.keyActionId].Add(KeyCode.None);
			        }
		        }
	        }
        }

        public static void Save()
        {
	        // Keys are written as strings via KeyActionId.ToString, and KeyCode values as numbers,
	        // because no enum converter is given.
	        string json = JsonConvert.SerializeObject(m_mappedKeys, Formatting.Indented);
	        PlayerPrefs.SetString(keyMappingPrefsKey, json);
	        PlayerPrefs.Save();
        }

        public static bool TryLoad()
        {
	        if (PlayerPrefs.HasKey(keyMappingPrefsKey))
	        {
		        string json = PlayerPrefs.GetString(keyMappingPrefsKey);
		        // Replaces the dictionary wholesale; actions missing from the saved JSON are
		        // filled in afterwards by Initialize.
		        m_mappedKeys = JsonConvert.DeserializeObject<Dictionary<KeyActionId, List<KeyCode>>>(json);
		        return true;
	        }

	        return false;
        }

        /// <summary>
        /// Clearing happens before the assignment because the target slot may already hold code;
        /// assigning first would let RemoveAllForCategory wipe the new binding. Conflicts are
        /// checked only within the action's own category, so one key can stay bound in several
        /// categories.
        /// </summary>
        public static void Set(KeyActionId keyActionId, int index, KeyCode code)
        {
	        // GetCategory throws KeyNotFoundException for an action not in the config, before
	        // anything is changed.
	        RemoveAllForCategory(code, m_keyActionsConfig.GetCategory(keyActionId));
	        m_mappedKeys[keyActionId][index] = code;

	        keyHasBeenAssigned?.Invoke(keyActionId, index, code);

	        Save();
        }

        /// <summary>
        /// Clears every slot in the category, the target action included, that holds keyCode, and
        /// fires the event for each cleared slot before Set fires its own.
        /// </summary>
        private static void RemoveAllForCategory(KeyCode keyCode, KeyActionCategory category)
        {
	        foreach (KeyActionDescription keyActionDescription in category.keyActionDescriptions)
	        {
		        List<KeyCode> keys = m_mappedKeys[keyActionDescription.keyActionId];
		        for(int i = 0; i < keys.Count; i++)
		        {
			        KeyCode key = keys[i];
			        if (key == keyCode)
			        {
				        m_mappedKeys[keyActionDescription.keyActionId][i] = KeyCode.None;
				        keyHasBeenAssigned?.Invoke(keyActionDescription.keyActionId, i, KeyCode.None);
			        }
		        }
	        }
        }
    }
}
