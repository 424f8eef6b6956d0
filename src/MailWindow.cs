/*
 * Shows the current quest's sender and text each time the window is enabled. Any attempt to close
 * the window runs MailHasBeenRead, which accepts the quest, and returns false.
 */
using DrateLix;
using DrateLix.Utilities;
using UnityEngine;

public class MailWindow : Window
{
    [SerializeField] private TMPro.TMP_Text m_from;
    [SerializeField] private TMPro.TMP_Text m_text;
    
    private QuestManager m_questManager;

    private bool m_wasPaused;
    private string m_cameraMovement;
    
    private void Awake()
    {
        m_questManager = DependencyResolver.Get<QuestManager>();
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        var q = m_questManager.GetCurrentQuest();

        // If there is no current quest, the text and camera movement from the last quest stay as
        // they were.
        if (q == null)
        {
            return;
        }

        ShowEmail(q.settings.from, q.settings.text);
        m_cameraMovement = q.settings.cameraMovement;
    }

    public void ShowEmail(string from, string message)
    {
        m_from.text = from;
        m_text.text = message;
    }

    public void MailHasBeenRead()
    {
        // Both branches accept the quest, so the camera movement value does not change the result.
        if (!string.IsNullOrEmpty(m_cameraMovement))
        {
            m_questManager.AcceptQuest();
            return;
        }
        
        m_questManager.AcceptQuest();
    }
    
    /// <summary>
    /// This accepts the quest and unsubscribes itself, so each path it is subscribed to triggers it
    /// once.
    /// </summary>
    private void MovementStopped(CPC_CameraPath cpcCameraPath)
    {
        m_questManager.AcceptQuest();
        cpcCameraPath.movementStopped -= MovementStopped;
    }

    #region WINDOW OVERRIDES
    public override bool ShouldCloseWindow()
    {
        MailHasBeenRead();
        // Returning false reports that the window should not close from this call.
        return false;
    }

    public override void WindowStatusChanged( bool isActive)
    {
        
    }

    public override void WindowWillBeClosed()
    {
        
    }
    #endregion
}
