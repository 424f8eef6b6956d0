/*
 * Indexes its serialized components by GameObject name in Awake, and looks them up by name and
 * type.
 */
using System.Collections.Generic;
using UnityEngine;

public class UIContentManager : MonoBehaviour
{
    private Dictionary<string, UnityEngine.Object> m_elementsDictionary = new Dictionary<string, Object>();
    [SerializeField] private List<MonoBehaviour> m_elements;

    private void Awake()
    {
        foreach (var element in m_elements)
        {
            // A later entry with the same name overwrites an earlier one.
            m_elementsDictionary[element.name] = element;
        }
    }

    public bool TryGetUIElement<T>(string elementName, out T element) where T : UnityEngine.Object
    {
        UnityEngine.Object elementFromDictionary;
        if (!m_elementsDictionary.TryGetValue(elementName, out elementFromDictionary))
        {
            element = null;
            return false;
        }

        // A name match of another type, or an object that is destroyed under Unity's null
        // equality, returns false.
        element = elementFromDictionary as T;
        return element != null;
    }
}
