/*
 * Removes roads, terminal objects and buildings using mouse input. Each cursor update checks first
 * for a clickable terminal object under the pointer and then for a road. Holding the left button
 * repeats road removal, but the same spot is retried only after m_minRemovingInterval seconds,
 * while a changed position is tried at once. Every removal is passed to
 * CommandManager.CheckCommand and executed only if that check passes. Building clicks come from
 * the ObjectPicker through HandleClick. Esc only sets a flag, and the next CheckInput or
 * CheckUIInput returns ShouldDeactivate.
 */
using Classes.Core;
using DrateLix.Builders.Terminals;
using DrateLix.Commands;
using DrateLix.Lenses;
using DrateLix.Roads;
using DrateLix.Structures;
using DrateLix.Terminal.Commands;
using DrateLix.Utilities;
using UnityEngine;
using Object = UnityEngine.Object;
using Vector3 = UnityEngine.Vector3;

public class BulldozerTool : Tool
{
    private NewRoadBuilderManager m_roadBuilderManager;
    private TerminalBuilder m_terminalBuilder;
    private CommandManager m_commandManager;
    private UIController m_uiController;

    /// <summary>
    /// Seconds to wait before another removal is tried at an unchanged position while the button is
    /// held. Each removal attempt also resets the countdown to this value.
    /// </summary>
    private float m_minRemovingInterval = 0.3f;
    private float m_timeLeftToRemoving;

    private ObjectPicker m_objectPicker;

    public BulldozerTool()
    {
        m_roadBuilderManager = DependencyResolver.Get<NewRoadBuilderManager>();
        m_terminalBuilder = DependencyResolver.Get<TerminalBuilder>();
        m_commandManager = DependencyResolver.Get<CommandManager>();
        m_uiController = DependencyResolver.Get<UIController>();
    }

    private Vector3? m_lastPosition = null;
    private bool m_shouldDeactivate;

    /// <summary>
    /// Always returns true. The first press sets m_shouldDeactivate, and further presses change
    /// nothing until Deactivate clears the flag.
    /// </summary>
    public override bool EscPressed()
    {
        if (!m_shouldDeactivate)
        {
            m_shouldDeactivate = true;
            return true;
        }

        return true;
    }

	public override void Start(IInputManager manager)
    {
        base.Start(manager);
        m_objectPicker.Start();
    }

    /// <summary>
    /// The picker is finished only if the tool was started, so a Finish call without a matching
    /// Start does nothing.
    /// </summary>
    public override void Finish()
    {
        if (!started)
        {
            return;
        }

        m_objectPicker.Finish(false);
        
        base.Finish();
    }

    public override InputPhase CheckUIInput()
    {
        if (m_shouldDeactivate)
        {
            return InputPhase.ShouldDeactivate;
        }

        return base.CheckUIInput();
    }

    public override InputPhase CheckInput()
    {
        if (m_shouldDeactivate)
        {
            return InputPhase.ShouldDeactivate;
        }

        // A right-button press cancels the tool.
        if (m_inputManager.GetMouseButtonDown(1))
        {
            return InputPhase.ShouldCancel;
        }

        return InputPhase.NoInput;
    }

    public override bool useGridSnapping
    {
        get
        {
            return false;
        }
    }

    public override void Update(bool isOverUI)
    {
        m_objectPicker.Update(isOverUI);
        base.Update(isOverUI);
    }

    public override void UpdateCursor(bool isOverUI)
    {
        base.UpdateCursor(isOverUI);

        if (isOverUI)
        {
            return;
        }

        m_objectPicker.Update(isOverUI);

        // On a new left press, a clickable terminal object under the cursor takes priority: it is
        // removed and road handling is skipped for this frame. Without a press, a terminal object
        // under the cursor still stops road highlighting.
        if (Input.GetMouseButtonDown(0))
        {
            if (UpdateTerminalHighlighting(worldInput))
            {
                TryRemoveClickableObject(worldInput);
                return;
            }
        } else if (UpdateTerminalHighlighting(worldInput))
        {
	        return;
        }

        if (Input.GetMouseButton(0))
        {
            var position = worldPosition;

            // Short-circuiting means the countdown only runs down while the position is unchanged.
            // For example, after a reset to 0.3 with frames of 0.16 s, the first frame leaves 0.14
            // and the second leaves -0.02, so the removal is retried on that second frame.
            if (m_lastPosition == null || m_lastPosition != position || (m_timeLeftToRemoving -= Time.deltaTime) <= 0)
            {
                m_lastPosition = position;
                m_timeLeftToRemoving = m_minRemovingInterval;

                if (TryRemoveRoad(position))
                {
                    return;
                }
            }
        }
        else
        {
            // Zeroing the countdown on release means the next press at the same spot passes the
            // check at once, because subtracting deltaTime gives a value below zero.
            m_timeLeftToRemoving = 0;

            if (UpdateRoadHighlighting(worldPosition))
            {
                return;
            }
        }

        //start windows management only after there aren't objects left for destroying
        if (Input.GetMouseButtonDown(0))
        {
            m_objectPicker.Finish(true);
        }
    }

    public override void Cancel()
    {
        base.Cancel();

        DependencyResolver.Get<UIController>().DiscardSelectedTopPanelButton();
        m_objectPicker.Release();
    }

    public override void Activate(IInputManager manager)
    {
        SoundManager.mainAudio.PlaySound("Play_BuldoserOn");
        base.Activate(manager);
        
        DependencyResolver.Get<CursorManager>().ActivateCursor(Global.BuldoserCursorIndex);

        if (m_objectPicker == null)
        {
            // The picker is created only once and then reused across activations. It is set up not
            // to open object windows.
            m_objectPicker = new ObjectPicker(m_inputManager, m_uiController) { openWindows = false };
        }
        // This subscription is added on every Activate and removed in Deactivate, so activations
        // and deactivations in pairs keep a single handler attached.
        m_objectPicker.HandleClick += HandleClick;
        
        DependencyResolver.Get<UIController>().ShowBuldoserHelper(true);
    }

    public override void Deactivate()
    {
		// Clearing the flag lets Esc deactivate the tool again the next time it is active.
		m_shouldDeactivate = false;
		
		m_objectPicker.HandleClick -= HandleClick;
		
        SoundManager.mainAudio.PlaySound("Play_WindowClose");
        
        base.Deactivate();
        
        DependencyResolver.Get<CursorManager>().ActivateDefaultCursor();

        m_roadBuilderManager.RemoveHighlighting();
        
        DependencyResolver.Get<UIController>().ShowBuldoserHelper(false);

        m_objectPicker.Release();
    }

    private bool UpdateRoadHighlighting(Vector3 unsnappedPoint)
    {
        return m_roadBuilderManager.HighlightObjectsUnderPoint(unsnappedPoint);
    }

    private bool UpdateTerminalHighlighting(InputManager.WorldInput worldInput)
    {
        return m_terminalBuilder.TryGetClickableObject(worldInput) != null;
    }

    /// <summary>
    /// Only ObjectEditorLink clicks are handled. A building that is already stopped is deleted at
    /// once. A building that is stopping only shows a notice. Otherwise a stop command is checked
    /// and executed, and IsStopped is checked again so that a building that stops immediately is
    /// deleted in the same click. If it does not stop at once, it needs a later click.
    /// </summary>
    private void HandleClick(IClickableObject clickableObject)
    {
        var link = clickableObject as ObjectEditorLink;
        if (link != null)
        {
            if(link.objectEditor.IsStopped())
        	{
        		ObjectWindow.DeleteObject(link.objectEditor);
                return;
        	}
        	
	        if(link.objectEditor.IsStopping())
	        {
				ScreenNotifications.Add("The building is stopping, wait until or workers finish their tasks");
	        	return;
	        }
	        
	        ICommand command = new ChangeBuildingStateCommand(link.objectEditor.entity.entityId, ChangeBuildingStateCommand.State.Stop);
	        CommandManager commandManager = DependencyResolver.Get<CommandManager>();
        	CommandBlocker blocker;
        	if(commandManager.CheckCommand(command, out blocker))
        	{
				commandManager.ExecuteCommand(command);
        	}
        	
        	if(link.objectEditor.IsStopped())
        	{
        		ObjectWindow.DeleteObject(link.objectEditor);
			}
        }
    }

    /// <summary>
    /// Returns true only when a road was highlighted under the point and its removal command passed
    /// the check and ran. The countdown is reset as soon as a road is found, even if the command is
    /// then blocked.
    /// </summary>
    private bool TryRemoveRoad(Vector3 position)
    {
        if (UpdateRoadHighlighting(position))
        {
            m_timeLeftToRemoving = m_minRemovingInterval;

            ICommand command = new RemoveRoadCommand(position);
            CommandBlocker blocker;
            if (m_commandManager.CheckCommand(command, out blocker))
            {
                m_commandManager.ExecuteCommand(command);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Works like TryRemoveRoad for terminal objects. The RemoveCommand carries the hit position
    /// and the input ray's origin and direction.
    /// </summary>
    bool TryRemoveClickableObject(InputManager.WorldInput worldInput)
    {
        var clickableObject = m_terminalBuilder.TryGetClickableObject(worldInput);
        if (clickableObject != null)
        {
	        m_timeLeftToRemoving = m_minRemovingInterval;

	        ICommand command = new DrateLix.Terminal.Commands.RemoveCommand(worldInput.position,
		        worldInput.inputRay.origin, worldInput.inputRay.direction);
 
	        CommandBlocker blocker;
	        if (m_commandManager.CheckCommand(command, out blocker))
	        {
		        m_commandManager.ExecuteCommand(command);
		        return true;
	        }
        }

		return false;
    }
}
