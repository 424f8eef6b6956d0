/*
 * ScriptableObject asset listing every key action category, loaded lazily as one shared instance
 * by Get. On first load it is indexed into three dictionaries: category name to category, action
 * id to description, and action id to its owning category. Use Get to obtain the instance, because
 * the lookup methods read only those dictionaries and they stay empty until then.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Classes.Core.Input.Binding
{
    [CreateAssetMenu(menuName = "KeyBinding/KeyActionCategory")]
    public class KeyActionsConfig : ScriptableObject
    {
	    /// <summary>
	    /// Not serialized, so Unity never stores these maps; they start empty and are filled only
	    /// by Initialize.
	    /// </summary>
	    [NonSerialized]
	    private Dictionary<KeyActionId, KeyActionDescription> m_keyActionDescriptionsMap = new Dictionary<KeyActionId, KeyActionDescription>();

	    [NonSerialized]
	    private Dictionary<string, KeyActionCategory> m_categoriesMap = new Dictionary<string, KeyActionCategory>();

	    [NonSerialized]
	    private Dictionary<KeyActionId, KeyActionCategory> m_categoryByAction = new Dictionary<KeyActionId, KeyActionCategory>();
	    public List<KeyActionCategory> categories;

	    private static KeyActionsConfig m_instance;

	    public static KeyActionsConfig Get()
	    {
		    if (m_instance == null)
		    {
			    m_instance = ResourceLoader.Load<KeyActionsConfig>("KeyBinding/KeyActionsConfig");
			    // Runs once per loaded instance because m_instance is non-null afterwards; if Load
			    // returns null, this line throws NullReferenceException.
			    m_instance.Initialize();
		    }

		    return m_instance;
	    }

	    /// <summary>
	    /// Dictionary.Add throws ArgumentException on a repeated category name or on an action id
	    /// that appears twice anywhere in the asset, even in different categories.
	    /// </summary>
	    private void Initialize()
	    {
		    foreach (KeyActionCategory category in categories)
		    {
			    m_categoriesMap.Add(category.category, category);

			    foreach (KeyActionDescription keyActionDescription in category.keyActionDescriptions)
			    {
				    m_keyActionDescriptionsMap.Add(keyActionDescription.keyActionId, keyActionDescription);
				    m_categoryByAction.Add(keyActionDescription.keyActionId, category);
			    }
		    }
	    }

	    /// <summary>
	    /// Indexer access throws KeyNotFoundException for an unknown name; the two lookups below
	    /// behave the same way for an unknown action id.
	    /// </summary>
	    public KeyActionCategory GetCategoryByName(string category)
	    {
		    return m_categoriesMap[category];
	    }

	    public KeyActionDescription GetKeyActionDescription(KeyActionId keyActionId)
	    {
		    return m_keyActionDescriptionsMap[keyActionId];
	    }

	    public KeyActionCategory GetCategory(KeyActionId keyActionId)
	    {
		    return m_categoryByAction[keyActionId];
	    }
    }
}
