/*
 * Shows one save file as a row in a selectable scroll list. ShowFileInfo fills in the name, the
 * version, the save date and the game year, and colours the version by whether the running build
 * can load it. Clicking the select button reports the row and its index through itemClicked, and
 * the selected setter switches the background colour.
 */
using System;
using DrateLix.Saving;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class FileItemView : MonoBehaviour, SmartSelectableScrollList<FileItemView>.ISelectableItem, IScrollItem
{
    [SerializeField] private Color m_notSupportedColor = Color.red;
    [SerializeField] private Color m_supportedColor = Color.white;
    [SerializeField] private TMP_Text m_fileName;
    [SerializeField] private TMP_Text m_version;
    [SerializeField] private TMP_Text m_saveDate;
    [SerializeField] private TMP_Text m_gameDate;
    [SerializeField] private Button m_editButton;
    [SerializeField] private Button m_selectButton;
    [SerializeField] private Color m_normalColor;
    [SerializeField] private Color m_selectedColor;
    [SerializeField] private Image m_background;

    private bool m_selected = false;

    public string fileName { get; private set; }

    private void Awake()
    {
        m_editButton.onClick.AddListener(OnEdit);
        m_selectButton.onClick.AddListener(OnSelected);
    }

    public void OnEdit()
    {
    }

    public void OnSelected()
    {
        // index is the value last set by ShowFileInfo, so the callback receives the row's current
        // data position.
        itemClicked?.Invoke(this, index);
    }

    public void ShowFileInfo(int index, ShortSaveInfo info, object gameInfo, Version buildVersion)
    {
        this.index = index;
        m_fileName.text = info.fileName;

        // An invalid version gets the localized old-version message in the unsupported colour. A
        // valid version is shown with its status and coloured by CanLoadSaveFrom against the build
        // version.
        if (!info.version.isValid)
        {
            m_version.color = m_notSupportedColor;
            m_version.text = LocalizationManager.GetLocalized("OLD_VERSION_MSG");
        }
        else
        {
            if (!buildVersion.CanLoadSaveFrom(info.version))
            {
                m_version.color = m_notSupportedColor;
            }
            else
            {
                m_version.color = m_supportedColor;
            }

            m_version.text = info.version.WithStatus();
        }

        m_saveDate.text = info.date.ToString("dd/MM/yyyy H:mm");

        // The game date is shown as a year only when it is set and falls on 1 January, for example
        // 1 Jan 1985 shows "1985"; any other date shows the not-available text.
        if (info.gameDate != default && info.gameDate.Month == 1 && info.gameDate.Day == 1)
        {
            m_gameDate.text = info.gameDate.ToString("yyyy");
        }
        else
        {
            m_gameDate.text = LocalizationManager.GetLocalized("NOT_AVAILABLE_MSG");
        }

        fileName = info.fileName;
        // The background is set again from m_selected so it matches the selection state whenever
        // new data is shown.
        m_background.color = m_selected ? m_selectedColor : m_normalColor;
    }

    public int index { get; private set; }
    public Action<FileItemView, int> itemClicked { get; set; }

    public bool selected
    {
        get => m_selected;
        set
        {
            m_selected = value;
            m_background.color = m_selected ? m_selectedColor : m_normalColor;
        }
    }

    public void WillBeHidden()
    {

    }
}
