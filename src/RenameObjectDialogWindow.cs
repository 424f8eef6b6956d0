/*
 * Edits a name in a modal dialog. Game input is blocked while the dialog exists, and the result is
 * reported through hasBeenRenamed and hasBeenClosed. The caller sets onValidate to reject names,
 * and the confirm button is enabled only for non-empty text that passes it. Every way out goes
 * through CloseDialog, which restores game input and destroys the dialog.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using DrateLix;
using DrateLix.Game.Buildings;
using DrateLix.Utilities;
using TMPro;

public class RenameObjectDialogWindow : MonoBehaviour
{
    [SerializeField] private Button m_confirmButton;
    [SerializeField] private Button m_closeButton; 
    [SerializeField] private TMP_InputField m_inputField;
    public int maxLength = 20;

    private InputsManager m_inputsManager;


    public Action<string> hasBeenRenamed;
    public Action hasBeenClosed;
    public Func<string, bool> onValidate;
    
    private void Awake()
    {
        m_confirmButton.onClick.AddListener(Confirm);
        m_closeButton.onClick.AddListener(CloseDialog);
        
        // Setup later replaces this limit with its own maxLength argument.
        m_inputField.characterLimit = maxLength;
        m_inputField.onValueChanged.AddListener(OnInputValueChanged);
        
        m_inputsManager = DependencyResolver.Get<InputsManager>();
        m_inputsManager.gameInput.isEnabled = false;
    }

    private void Start()
    {
        // Confirm starts disabled until the user edits the text, even when Setup filled in a valid
        // name.
        m_confirmButton.interactable = false;
    }

    private void OnInputValueChanged(string text)
    {
        // A missing validator counts as passing; empty text, or a validator that returns false,
        // disables confirm.
        m_confirmButton.interactable = text.Length > 0 && onValidate?.Invoke(text) != false;
    }
    
    private void OnDestroy()
    {
        hasBeenRenamed = null;
        onValidate = null;
    }
    
    /// <summary>
    /// Destroy takes effect at the end of the frame, so hasBeenClosed still runs on a live object
    /// after it is requested.
    /// </summary>
    private void CloseDialog()
    {
        m_inputsManager.gameInput.isEnabled = true;
        Destroy(gameObject);

        hasBeenClosed?.Invoke();
    }
    
    /// <summary>
    /// The name is reported before closing, so listeners see the rename before the close.
    /// </summary>
    private void Confirm()
    {
        hasBeenRenamed?.Invoke(m_inputField.text);
        CloseDialog();
    }

    public void Close()
    {
        CloseDialog();
    }

    /// <summary>
    /// The alphanumeric flag can only turn that validation on; passing false leaves the current
    /// setting in place.
    /// </summary>
    public void Setup(string name, int maxLength = 20, bool alphanumeric = false)
    {
        if (alphanumeric)
        {
            m_inputField.characterValidation = TMP_InputField.CharacterValidation.Alphanumeric;
        }

        m_inputField.text = name;
        m_inputField.characterLimit = maxLength;
    }
}
