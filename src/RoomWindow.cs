/*
 * Window that shows room information. ShowInfoFor treats the clicked object as a Room and sets the
 * header to the localized room name plus its 1-based position in the terminal's room list, so the
 * third room gets 3. The window is closed whenever its game object is inactive.
 */
using DrateLix.Builders.Terminals;
using TMPro;
using UnityEngine;

public class RoomWindow : Window, IObjectInfoWindow {
  [System.NonSerialized] private Room m_room;
  public override bool ShouldCloseWindow() {
    return true;
  }

  public override void WindowStatusChanged(bool isActive) {}

  public override void WindowWillBeClosed() { }

  [SerializeField] TMP_Text header = default;
  public bool ShowInfoFor(IClickableObject obj) {
    m_room = obj as Room;
    header.text = LocalizationManager.GetLocalized("ROOM_NAME_STRING")+(m_room.terminal.rooms.IndexOf(m_room)+1);
    return false;
  }

  public bool IsShowingInfoFor(IClickableObject obj) {
    return true;
  }

  public bool isClosed {
    get {
      return !gameObject.activeSelf;
    }

  }
}
