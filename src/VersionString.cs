/*
 * Writes the application version, formatted by WithStatus, into the text field in Start.
 */
using TMPro;
using UnityEngine;

public class VersionString : MonoBehaviour
{
    [SerializeField] TMP_Text m_text;
    void Start()
    {
        m_text.text = new Version(Application.version).WithStatus();
    }
}
