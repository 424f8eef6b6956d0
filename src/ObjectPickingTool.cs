/*
 * Drives an ObjectPicker through the tool input cycle: a left press starts, and the release
 * finishes only if the press began on a clickable object, because Start sets started from the
 * picker's hit.
 */
using DrateLix.Commands;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using UnityEngine;

public class ObjectPickingTool: Tool
{
    public override InputPhase CheckInput()
    {
        if (m_inputManager.GetMouseButtonDown(0))
        {
            return InputPhase.CanStart;
        }

        if (m_inputManager.GetMouseButtonUp(0) && started)
        {
            return InputPhase.ShouldFinish;
        }

        return InputPhase.NoInput;
    }

    public override bool useGridSnapping { get { return false; } }
    public override void Start(IInputManager manager)
    {
        base.Start(manager);
        started = m_objectPicker.Start().Item1 != null;
    }

    public override void UpdateCursor(bool isOverUI)
    {
        base.UpdateCursor(isOverUI);
        m_objectPicker.Update(isOverUI);
    }

    public override void Update(bool isOverUI)
    {
        base.Update(isOverUI);
        m_objectPicker.Update(isOverUI);
    }

    /// <summary>
    /// Without a hit at press time the release does nothing, not even the base Finish.
    /// </summary>
    public override void Finish()
    {
        if (!started)
            return;
        
        m_objectPicker.Finish();
        base.Finish();
    }

    /// <summary>
    /// Releases the highlight without treating the press as a click.
    /// </summary>
    public override void Cancel()
    {
        m_objectPicker.Release();
        base.Cancel();
    }

    private ObjectPicker m_objectPicker;
    private UIController m_uiController;

    public ObjectPickingTool(UIController controller)
    {
        m_uiController = controller;
    }

    /// <summary>
    /// The picker is created on first activation and kept for later ones.
    /// </summary>
    public override void Activate(IInputManager manager)
    {
        base.Activate(manager);
        if (m_objectPicker == null)
        {
            m_objectPicker = new ObjectPicker(m_inputManager, m_uiController);
        }
    }

    public override void Deactivate()
    {
        base.Deactivate();
        m_objectPicker?.Release();
    }

    /// <summary>
    /// Ordered by value; TerminalStaff and Passengers share 200 and so compare equal.
    /// </summary>
    public enum SelectionPriority
    {
        Lowest,
        Buildings = 100,
        TerminalStaff = 200,
        Passengers = 200,
        Vehicles = 400,
        Airliner = 500,
        Wall = 600,
        Room = 700
    }
}
