/*
 * Asset listing human skins by name. GetAvailableKeys returns the names for selection and reports
 * the current key's index. If the key is missing, "key(Not Found)" is placed first and the index
 * is 0. With skins A and B and current key C, the result is C(Not Found), A, B and the index is 0;
 * with current key B, the result is A, B and the index is 1.
 */
using System.Collections.Generic;
using UnityEngine;
using static Human;

[CreateAssetMenu(menuName = "Resources/HumanSkins")]
public class SkinData : ScriptableObject, IKeyObserver
{
  [SerializeField] public List<Skin> m_skins;

  public bool Contains(string key)
  {
    for(int i = 0; i < m_skins.Count; i++)
    {
      if(m_skins[i].name == key)
        return true;
    }
    return false;
  }

  public string[] GetAvailableKeys(string currentKey, out int currentKeyIndex) {
    var result = new string[6];
    currentKeyIndex = m_skins.FindIndex(s => s.name == currentKey);
    bool keyNotFound = currentKeyIndex == -1;
    // Skins + not found
    result = new string[m_skins.Count + (keyNotFound ? 1 : 0)];
    if (keyNotFound) {
      result[0] = $"{currentKey}(Not Found)";
      currentKeyIndex = 0;
    }
    for (int i = 0; i < m_skins.Count; i++)
      result[i + (keyNotFound ? 1 : 0)] = m_skins[i].name;
    return result;
  }
}
