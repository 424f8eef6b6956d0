/*
 * Connects apply, decline, undo and redo buttons to an IChangeList. SetupChangeList must run
 * before the buttons do anything; until then each action only logs an error. After setup, button
 * states are recomputed on every ListChangedEvent. HasBeenApplied reports true after Apply and
 * false after Decline.
 */
using System;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class ChangesListView : MonoBehaviour
{
    [SerializeField] private Button m_applyButton;
    [SerializeField] private Button m_declineButton;
    [SerializeField] private Button m_undoButton;
    [SerializeField] private Button m_redoButton;
    
    IChangeList       m_changeList;
    
    public Action<bool> HasBeenApplied;

    private void Awake()
    {
        // Assumes all four serialized buttons are assigned in the inspector.
        m_applyButton.onClick.AddListener(Apply);
        m_declineButton.onClick.AddListener(Decline);
        m_undoButton.onClick.AddListener(Undo);
        m_redoButton.onClick.AddListener(Redo);
    }

    public void SetupChangeList(IChangeList changeList) {
        this.m_changeList    = changeList;
        // The handler is added on each call, so calling this again with another list also keeps
        // listening to the previous one.
        this.m_changeList.ListChangedEvent += OnListChanged;
        SetupState();
    }

    private void OnListChanged(object sender, EventArgs e) {
        SetupState();
    }

    private void SetupState() {
        // active counts done changes and total counts recorded ones. For example, active 0 of
        // total 3 enables only redo, and active 2 of 3 enables all four buttons.
        this.m_applyButton.interactable   = m_changeList.active > 0;
        this.m_undoButton.interactable    = m_changeList.active > 0;
        this.m_redoButton.interactable    = m_changeList.active < m_changeList.total;
        this.m_declineButton.interactable = m_changeList.active > 0;
    }

    private void Apply()
    {
        if (m_changeList != null)
        {
            m_changeList.Apply();
            HasBeenApplied?.Invoke(true);
        }
        else
        {
            Debug.LogError("setup a change list first");
        }
    }

    public void Undo()
    {
        if(m_changeList != null) {
            m_changeList.Undo();
        }
        else {
            Debug.LogError("setup a change list first");
        }
    }

    public void Redo()
    {
        if(m_changeList != null) {
            // Redo re-applies the next undone change through the list's Do.
            m_changeList.Do();
        }
        else {
            Debug.LogError("setup a change list first");
        }
    }
    
    public void Decline() 
    {
        if(m_changeList != null) {
            m_changeList.Decline();
            HasBeenApplied?.Invoke(false);
        }
        else 
        {
            Debug.LogError("setup a change list first");
        }
    }
}
