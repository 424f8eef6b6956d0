/*
 * Displays and edits one key slot, identified by action id and slot index. A click opens the
 * KeyMappingListener, and the captured key goes to KeyBinder.Set. The label is rewritten only when
 * keyHasBeenAssigned reports this same action and slot, and it listens only while enabled.
 */
using Classes.Core.Input.Binding;
using TMPro;
using UnityEngine;

public class KeyMappingItemHotKey : MonoBehaviour
{
    [SerializeField] private TMP_Text m_hotKeyText;
    [SerializeField] private KeyMappingListener m_listenerView;

    private KeyActionId m_keyActionId;
    private int m_index;

    void OnEnable()
    {
        KeyBinder.keyHasBeenAssigned += KeyHasBeenAssigned;
    }

    void OnDisable()
    {
       KeyBinder.keyHasBeenAssigned -= KeyHasBeenAssigned;
    }

    private void KeyHasBeenAssigned(KeyActionId keyActionId, int index, KeyCode newKeyCode)
    {
	    if (m_keyActionId == keyActionId && m_index == index)
	    {
		    m_hotKeyText.text = newKeyCode.ToString();
	    }
    }

    public void Setup(KeyActionId keyActionId, int index)
    {
	    m_keyActionId = keyActionId;
	    m_index = index;

	    m_hotKeyText.text = KeyBinder.GetKeyCode(m_keyActionId, index).ToString();
    }

    public void OnClick()
    {
	    m_listenerView.Show((code) => { KeyBinder.Set(m_keyActionId, m_index, code); });
    }
}
