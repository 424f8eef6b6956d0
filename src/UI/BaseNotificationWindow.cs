/*
 * Shows one notification at a time in a window. ShowNotificationWindowFor fills the caption,
 * message, type icon and button states from the notification, then passes the same data to the
 * ShowSpecificData hook for subclasses. The buttons wired in Awake act on the notification shown
 * last. Locate moves the camera to its actor, dismiss removes it and closes the window, and next
 * marks it read and moves on, either in this window or in the window the next notification names.
 */
using TMPro;
using UI;
using UnityEngine;
using UnityEngine.UI;

namespace UI {
public class BaseNotificationWindow : Window, WindowManager.INotificationWindow
{
    [SerializeField] Image       m_notificationTypeIcon;
    [SerializeField] Button      m_locateButton;
    [SerializeField] TMP_Text    m_caption;
    [SerializeField] TMP_Text    m_message;
    [SerializeField] SpriteListObject m_notificationTypes;
    [SerializeField] Button m_dismissButton  = default;
    [SerializeField] Button m_nextButton     = default;
    [SerializeField] Toggle m_openOnAppearenceToggle = default;

    NotificationData m_notificationData;

    ulong m_actorId;
    ulong m_currentEntityId;
    /// <summary>
    /// Cached per notification type: it is fetched again only when the shown type changes, and the
    /// appearance toggle writes into it.
    /// </summary>
    NotificationData.Settings m_notificationSettings;
    SimpleWindow              m_simpleWindow;

    void Awake() {

        // The dismiss button closes the window through this component, so a SimpleWindow must sit
        // on the same object.
        m_simpleWindow = gameObject.GetComponent<SimpleWindow>();

        m_locateButton?.onClick.AddListener(LocateClicked);
        m_dismissButton?.onClick.AddListener(DismissNotification);
        m_nextButton?.onClick.AddListener(ShowNextNotification);
        m_openOnAppearenceToggle?.onValueChanged.AddListener(OpenOnAppearenceToggle_OnValueChanged);
    }

    /// <summary>
    /// Compares against the id recorded by the last ShowNotificationWindowFor call; before any show
    /// that id is 0.
    /// </summary>
    public bool IsShowingFor(ulong entityId)
    {
        return m_currentEntityId == entityId;
    }

    public void ShowNotificationWindowFor(GlobalEntity globalEntity)
    {
        var notificationData = (NotificationData)globalEntity;

        // Settings are looked up on the first show and whenever the type differs from the previous
        // notification, so consecutive notifications of one type share the cached value.
        if (m_notificationData == null || m_notificationData.type != notificationData.type) {
            m_notificationSettings = NotificationManager.GetSettings(notificationData);
        }

        m_notificationData = notificationData;

        m_caption.text = m_notificationData.caption;
        m_message.text = m_notificationData.message;
        m_notificationTypeIcon.sprite = m_notificationTypes.GetSpriteForName(m_notificationData.type.ToString());

        m_actorId = m_notificationData.associatedActor;
        m_currentEntityId = m_notificationData.id;

        // Locate is offered only when the associated actor resolves; LocateClicked repeats the
        // lookup rather than keeping this actor.
        ActorsManager.TryGet(m_actorId, out var actor);
        if (m_locateButton != null) {
            m_locateButton.gameObject.SetActive(actor != null);
        }
        if (m_openOnAppearenceToggle != null) {
            m_openOnAppearenceToggle.isOn = m_notificationSettings.openOnAppearance;
        }
        if (m_nextButton != null) {
            // Next is usable only when the manager returns a different notification; getting the
            // same one back means there is nothing else to step to.
            m_nextButton.interactable = NotificationManager.GetNextNotification(notificationData) != notificationData;
        }
        // Runs last so that overrides see the base fields already set for this notification.
        ShowSpecificData(m_notificationData);
    }

    protected virtual void ShowSpecificData(NotificationData entity) { }

    public void LocateClicked()
    {
        ActorsManager.TryGet(m_actorId, out var actor);
        if (actor != null)
        {
            var camera = DrateLix.Utilities.DependencyResolver.Get<SHCamera>();
            camera.GoTo(actor.transform.position);
        }
    }

    void DismissNotification()
    {
        var nextData = NotificationManager.GetNextNotification(m_notificationData);
        NotificationManager.Remove(m_notificationData);
        m_simpleWindow.Close();
    }

    void ShowNextNotification()
    {
        var nextData = NotificationManager.GetNextNotification(m_notificationData);
        NotificationManager.MarkAsReaded(m_notificationData);
        SoundManager.mainAudio.PlaySound("Play_WindowOpen");
        // A null or identical next notification leaves the window as it is, although the current
        // one has already been marked read above.
        if (nextData != null && nextData != m_notificationData)
        {
            // A notification naming another window is handed to the window manager and this window
            // closes; one with the same window name is redrawn here in place.
            if (m_notificationData.windowName != nextData.windowName)
            {
                DrateLix.Utilities.DependencyResolver.Get<UIController>(true).windowManager.ShowNotificationWindow(nextData);
                CloseWindow();
            }
            else
            {
                ShowNotificationWindowFor(nextData);
            }
        }
    }

    void OpenOnAppearenceToggle_OnValueChanged(bool newValue)
    {
        m_notificationSettings.openOnAppearance = newValue;
    }

    public override bool ShouldCloseWindow() => true;

    public override void WindowStatusChanged(bool isActive)
    {
    }

    public override void WindowWillBeClosed()
    {
    }
}
}
