/*
 * Provides a window for loading, saving, or deleting save files, listing ShortSaveInfo entries in
 * a selectable scroll list. Setup stores the result callback and an optional name validator, picks
 * save or load titles from canCreate, and loads the file list. Selecting a row or typing in the
 * title field goes through SetSelected, which keeps m_selected, the title text and the buttons'
 * interactable states consistent. The select button closes the window and then passes the chosen
 * name to the callback. Game input is disabled while the window is active and re-enabled when it
 * closes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using DrateLix.Saving;
using DrateLix.Utilities;

public class OpenFileDialog : Window
{
    [SerializeField] private TMP_Text m_title;
    [SerializeField] private TMP_Text m_openButtonTitle;
    [SerializeField] private Button m_deleteButton;
    [SerializeField] private Button m_selectButton;
    [SerializeField] private ScrollRect m_scrollRect;
    [SerializeField] private FileItemView m_filePrefab;
    [SerializeField] private TMP_InputField m_selectedTitle;

    private string m_selected = string.Empty;
    private List<ShortSaveInfo> m_filesInfo = new List<ShortSaveInfo>();
    private SmartSelectableScrollList<FileItemView> m_scroll;
    private bool m_canCreate;
    private Action<string> m_callback;
    private Func<string, bool> m_validator;
    private Version m_currentVersion;
    private ShortSaveInfo m_selectedShortSaveInfo;

    private void Awake()
    {
        // The scroll list calls UpdateFileItem with each visible row's index to fill that row from
        // m_filesInfo.
        m_scroll = new SmartSelectableScrollList<FileItemView>(m_scrollRect, m_filePrefab, UpdateFileItem, false, true, SmartScrollList<FileItemView>.Setup.Vertical);
        m_scroll.itemSelected += OnSelected;

        m_deleteButton.onClick.AddListener(OnDeleteClicked);
        m_selectButton.onClick.AddListener(OnSelectClicked);

        m_selectButton.interactable = false;
        m_selectedTitle.onValueChanged.AddListener(OnTextChanged);
        m_currentVersion = new Version(Application.version);
    }

    private void UpdateFileItem(int index, FileItemView t)
    {
        // The index must be within m_filesInfo, which UpdateFiles keeps matched to the scroll
        // count.
        t.ShowFileInfo(index, m_filesInfo[index], null, m_currentVersion);
    }

    private void OnTextChanged(string text)
    {
        // Typing replaces m_selected with the typed text, so a typed name takes the same path as a
        // clicked one.
        SetSelected(text);
    }

    private void OnSelectClicked()
    {
        // When m_selected is non-blank, the validator, if one is set, checks the title text before
        // the window closes and m_selected is returned. When m_selected is blank, a non-blank
        // title is accepted only in create mode.
        if (!string.IsNullOrWhiteSpace(m_selected))
        {
            if (m_validator == null || m_validator.Invoke(m_selectedTitle.text))
            {
                CloseWindow();
                m_callback.Invoke(m_selected);
            }
            else
            {
                Debug.LogWarning("Invalid name " + m_selectedTitle.text);
            }
        }
        else if (m_canCreate && !string.IsNullOrWhiteSpace(m_selectedTitle.text))
        {
            CloseWindow();
            m_callback.Invoke(m_selectedTitle.text);
        }
        else
        {
            Debug.LogWarning("cannot delete: no selection");
        }
    }

    private void OnSelected(int itemIndex, bool selected)
    {
        var filesInfo = m_filesInfo[itemIndex];
        m_selectedShortSaveInfo = filesInfo;
        // Deselecting a row clears m_selected but leaves m_selectedShortSaveInfo set to that row.
        SetSelected(selected ? filesInfo.fileName : string.Empty);
    }

    private void SetSelected(string selected)
    {
        m_selected = selected;
        var deselected = string.IsNullOrEmpty(m_selected);
        m_selectedTitle.text = m_selected;
        m_deleteButton.interactable = !deselected;

        // The cast to object makes this a plain reference null check. A save with no version is
        // treated as compatible.
        bool isSaveCompatibleWithCurrentBuild =
            (object)m_selectedShortSaveInfo.version != null ? m_currentVersion.CanLoadSaveFrom(m_selectedShortSaveInfo.version) : true;
        // Select is enabled for any non-empty selection or title, provided the last clicked save
        // is loadable by the running build.
        m_selectButton.interactable = (!deselected || !string.IsNullOrEmpty(m_selectedTitle.text)) && isSaveCompatibleWithCurrentBuild;
    }

    private void OnDeleteClicked()
    {
        if (!string.IsNullOrEmpty(m_selected))
        {
            // After removal the selection is cleared and the list is reloaded, so the scroll count
            // follows the new file count.
            SaveDataSystem.Remove(m_selected);
            SetSelected(string.Empty);
            UpdateFiles();
        }
        else
        {
            Debug.LogWarning("cannot delete: no selection");
        }
    }

    /// <summary>
    /// Must be called after Awake, because UpdateFiles uses the scroll list created there. The
    /// title field is editable only when canCreate is true.
    /// </summary>
    public void Setup(Action<string> callback, Func<string, bool> validator, string initialSelected, bool canCreate = false)
    {
        m_callback = callback;
        m_validator = validator;
        m_canCreate = canCreate;
        m_selectedTitle.interactable = canCreate;

        m_title.text = m_canCreate
            ? LocalizationManager.GetLocalized("SAVE_GAME_TITLE")
            : LocalizationManager.GetLocalized("LOAD_GAME_TITLE");
        m_openButtonTitle.text = m_canCreate
            ? LocalizationManager.GetLocalized("SAVE_BUTTON_TEXT")
            : LocalizationManager.GetLocalized("LOAD_BUTTON_TEXT");

        UpdateFiles();
    }

    private void UpdateFiles()
    {
        m_filesInfo = SaveDataSystem.LoadSavesFiles();
        m_scroll.SetCount(m_filesInfo.Count);
        m_scroll.UpdateVisibleItems();
    }

    public override bool ShouldCloseWindow()
    {
        return true;
    }

    public override void WindowStatusChanged(bool isActive)
    {
        // The lookup passes false and the result is null-checked, so a missing InputsManager is
        // skipped.
        var inputs = DependencyResolver.Get<InputsManager>(false);
        if (inputs != null)
        {
            inputs.gameInput.isEnabled = !isActive;
        }
    }

    public override void WindowWillBeClosed()
    {
        var inputs = DependencyResolver.Get<InputsManager>(false);
        if (inputs != null)
        {
            inputs.gameInput.isEnabled = true;
        }
    }
}
