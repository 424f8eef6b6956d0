/*
 * Runs a two-button prompt that sits alongside a SimpleWindow on the same GameObject. Awake wires
 * both buttons to handlers, and Setup fills the caption, the message and the button labels and
 * stores one callback per button. Each handler runs its callback and closes the SimpleWindow only
 * when the callback returns true or none was given. A callback that returns false leaves the
 * prompt open. Setup has to be called before the prompt is shown, or the buttons close it without
 * any callback.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class PromptWindow : Window
{
    [SerializeField]
    private TMP_Text m_caption;
    [SerializeField]
    private TMP_Text m_message;
    [SerializeField]
    private Button m_cancelButton;
    [SerializeField]
    private Button m_confirmButton;

    [SerializeField]
    private TMP_Text m_cancelButtonText;
    [SerializeField]
    private TMP_Text m_confirmButtonText;

    /// <summary>
    /// Both click handlers call Close on this, so a SimpleWindow must be on the same GameObject.
    /// </summary>
    private SimpleWindow m_simpleWindow;

    /// <summary>
    /// These callbacks decide whether their button closes the prompt. Setup replaces them on every
    /// call.
    /// </summary>
    private Func<bool> m_cancelCallback;
    private Func<bool> m_confirmCallback;

    private void Awake()
    {
        m_simpleWindow = gameObject.GetComponent<SimpleWindow>();

        m_cancelButton?.onClick.AddListener(CancelButtonClicked);
        m_confirmButton?.onClick.AddListener(ConfirmButtonClicked);
    }

    private void CancelButtonClicked()
    {
        // A null callback gives true through ??, so cancel closes the prompt. A callback returning
        // false keeps it open.
        bool cancel = m_cancelCallback?.Invoke() ?? true;
        if(cancel)
        {
            m_simpleWindow.Close();
        }
    }

    private void ConfirmButtonClicked()
    {
        bool confirm = m_confirmCallback?.Invoke() ?? true;
        if(confirm)
        {
            m_simpleWindow.Close();
        }
    }

    public override bool ShouldCloseWindow()
    {
        return true;
    }

    public override void WindowStatusChanged(bool isActive)
    {}

    public override void WindowWillBeClosed()
    {}

    public void Setup(string caption, string message, string cancelButtonText, string confirmButtonText, Func<bool> cancelCallback, Func<bool> confirmCallback)
    {
        m_caption.text = caption;
        m_message.text = message;
        // Only a null label falls back to the localized default. An empty string is shown as
        // given.
        m_cancelButtonText.text = cancelButtonText ?? LocalizationManager.GetLocalized("ConfirmationWindow_Cancel_Text_Text");
        m_confirmButtonText.text = confirmButtonText ?? LocalizationManager.GetLocalized("PROMPT_WINDOW_CONFIRM_BUTTON_TEXT");
        m_cancelCallback = cancelCallback;
        m_confirmCallback = confirmCallback;
    }
}
