/*
 * A yes, no and cancel dialog that reports the choice through the Closed callback and then closes.
 * Each button, the window's own Button component and CloseForEsc invoke Closed once, clear it,
 * then close. WindowWillBeClosed reports Cancel only if Closed has not already been cleared.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class ConfirmationWindow : Window
{
    [SerializeField] Button m_yesButton = null;
    [SerializeField] Button m_noButton  = null;
    [SerializeField] Button m_cancelButton = null;
    
    new public enum Result
    {
        Accept,
        Decline,
        Cancel
    }

    /// <summary>
    /// Cleared after each call so that a later WindowWillBeClosed does not report a second result.
    /// </summary>
    new public System.Action<Result, ConfirmationWindow> Closed;

    private void Awake()
    {

        m_yesButton.onClick.AddListener( OnYesClicked );
        m_noButton.onClick.AddListener(  OnNoClicked );
        m_cancelButton.onClick.AddListener( OnCancelClicked );

        // A click on the window's own Button counts as Cancel.
        this.GetComponent<Button>().onClick.AddListener(OnCancelClicked);
    }

    public void CloseForEsc()
    {
        OnCancelClicked();
    }

    void OnYesClicked()
    {
        Closed?.Invoke( Result.Accept, this );
        Closed = null;
        CloseWindow();
    }

    void OnNoClicked()
    {
        Closed?.Invoke( Result.Decline, this );
        Closed = null;
        CloseWindow();
    }

    void OnCancelClicked()
    {
        Closed?.Invoke( Result.Cancel, this );
        Closed = null;
        CloseWindow();
    }

    public override bool ShouldCloseWindow()
    {
        return true;
    }

    public override void WindowStatusChanged( bool isActive )
    {
        
    }

    public override void WindowWillBeClosed()
    {
        Closed?.Invoke( Result.Cancel, this );
        Closed = null;
    }
}
