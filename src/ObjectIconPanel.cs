/*
 * Shows an object's open, stopping or stopped state as an icon and a localized label, next to the
 * object's item icon. InitAndSubscribe must run first: it stores the editor, subscribes to its
 * three state events and draws the first state. Each event redraws the controls and passes the new
 * status on through statusUpdated. ClearAndUnsubscribe removes those handlers and drops any
 * outside listeners, so a panel can be reused for another object.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ObjectIconPanel : MonoBehaviour
{
    [SerializeField] SpriteListObject m_statusTextures;
    [SerializeField] TMP_Text m_statusLabel;
    [SerializeField] Image m_statusImage;
    [SerializeField] Image m_objectIcon;
    private string[] m_statusNames = new string[] { "Open", "Stopping", "Stopped" };
    private ObjectEditor m_objectEditor;

    public Action<ObjectStatus> statusUpdated;
    public void InitAndSubscribe(ObjectEditor objectEditor)
    {
        m_objectEditor = objectEditor;
        m_objectEditor.hasBeenStoppedEvent += ObjectHasBeenStopped;
        m_objectEditor.hasBeenStartedEvent += ObjectHasBeenStarted;
        m_objectEditor.beginStoppingEvent += ObjectBeginStopping;

        Sprite icon = ObjectInfoPanelDataCreator.GetItemIcon(objectEditor.GetObjectSettingsId(), false);
        m_objectIcon.sprite = icon;

        UpdateStatusControls();
    }

    public void ClearAndUnsubscribe()
    {
        // Outside listeners are cleared first, so a late event can't reach a previous owner.
        statusUpdated = null;
        if (m_objectEditor != null)
        {
            m_objectEditor.hasBeenStartedEvent -= ObjectHasBeenStarted;
            m_objectEditor.hasBeenStoppedEvent -= ObjectHasBeenStopped;
            m_objectEditor.beginStoppingEvent -= ObjectBeginStopping;
        }
        m_objectEditor = null;
    }

    private void ObjectHasBeenStarted(IStoppableObject stoppableObject)
    {
        ObjectStatus newStatus = UpdateStatusControls();
        statusUpdated?.Invoke(newStatus);
    }

    private void ObjectHasBeenStopped(IStoppableObject stoppableObject)
    {
        ObjectStatus newStatus = UpdateStatusControls();
        statusUpdated?.Invoke(newStatus);
    }

    private void ObjectBeginStopping(IStoppableObject stoppableObject)
    {
        ObjectStatus newStatus = UpdateStatusControls();
        statusUpdated?.Invoke(newStatus);
    }

    public ObjectStatus GetObjectStatus()
    {
        try
        {
            // Stopped is tested before stopping, so an object reporting both shows Stopped. Any
            // exception from the editor also counts as Stopped.
            return m_objectEditor.IsStopped() ? ObjectStatus.Stopped : m_objectEditor.IsStopping() ? ObjectStatus.Stopping : ObjectStatus.Open;
        }
        catch (Exception)
        {
            return ObjectStatus.Stopped;
        }
    }

    private ObjectStatus UpdateStatusControls()
    {
        ObjectStatus status = GetObjectStatus();

        // Buildings with UnswitchableBuildingTag always display, and report, Open whatever their
        // real state.
        UnswitchableBuildingTag specialCondition = m_objectEditor.gameObject.GetComponent<UnswitchableBuildingTag>();
        if (specialCondition)
        {
            status = ObjectStatus.Open;
        }


        // The status value indexes both the sprite list and the localized names, so both must
        // follow the enum's order.
        Sprite statusIconSprite = m_statusTextures.m_items[(int)status].sprite;
        string name = LocalizationManager.objectStatusNames[(int)status];

        m_statusImage.sprite = statusIconSprite;
        m_statusLabel.text = name;
        return status;
    }
}
