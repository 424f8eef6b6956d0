/*
 * Base class for interactive tools, with a static registry that holds one instance per class name.
 * HandleInput is the per-frame driver: it asks CheckInput or CheckUIInput for a phase and turns it
 * into Start, Finish, Cancel, a deactivate request, or an idle tick. Activate or Start must store
 * the input manager before worldInput is read.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

using Pathfinding;
using UnityEngine.Serialization;

public abstract class Tool : DrateLix.Object {
	protected IInputManager m_inputManager;
	protected bool m_active;
	protected bool m_started;
	public    bool started { get { return m_started; } protected set { m_started = value; } }
		
	/// <summary>
	/// Keyed by the tool's class name, so registering a second instance of the same class replaces
	/// the first.
	/// </summary>
	private static Dictionary<string, Tool> CreatedTools = new Dictionary<string, Tool>();


	public abstract bool useGridSnapping { get; }

	public bool isActive { get { return m_active; } }

	/// <summary>
	/// When nothing is registered under the type name, this logs an error and returns null.
	/// </summary>
	public static T GetTool<T>() where T : Tool {
		var name = typeof(T).Name;
		Tool tool;
		if ( ! CreatedTools.TryGetValue(name, out tool)) {
			Debug.LogError("Tool " + name + " was not registered");
		}

		return (T)tool;
	}

	public static Tool ToolByName(string toolName) {
		Tool tool;
		if (!CreatedTools.TryGetValue(toolName, out tool)) {
			Debug.LogError("Tool " + toolName + " was not registered");
		}

		return tool;
	}

	public static void RegisterTool(Tool tool) {
		var name = tool.GetType().Name;
		CreatedTools[name] = tool;
	}

	public static void Clear() {
		CreatedTools.Clear();
	}

	public Tool() {
		m_active = false;
	}
  
	public string toolName { get { return GetType().Name; } }
	public virtual InputManager.WorldInput worldInput { 
		get { return m_inputManager.GetWorldInput(useGridSnapping); }
	}
	public virtual Vector3 worldPosition { 
		get { return worldInput.position; }
	}
	
	public virtual void Activate(IInputManager manager) {
		m_inputManager = manager;
		m_active = true;
	}
	public virtual void Deactivate() {
		m_active = false;
		m_started = false;
	}
  
	public virtual void Start(IInputManager manager) {
		m_started = true;
		m_inputManager = manager;
	}
  
	public enum InputPhase {
		NoInput,
		CanStart,
		ShouldFinish,
		ShouldCancel,
		ShouldDeactivate,
	}
	public virtual InputPhase CheckInput() {
		return InputPhase.NoInput;
	}
  
	public virtual InputPhase CheckUIInput() {
		return InputPhase.NoInput;
	}
  
	public virtual void Update(bool isOverUI) {}
	public virtual void UpdateCursor(bool isOverUI) {}
  
	public virtual bool EscPressed() {
		return false;
	}
  
	public virtual void Finish() {
		m_started = false;
	}
  
	public virtual void Cancel() {
		m_started = false; 
	}
  
	public virtual void OnDrawGizmos() { }

	public virtual void SetupWithParameters(Dictionary<string, object> parameters) {}

	public virtual bool HandleInput(bool isOverUI, 
									IInputManager inputManager) {
		// Over UI, only CheckUIInput is consulted, and it returns NoInput unless a subclass
		// overrides it.
		InputPhase result = isOverUI ? CheckUIInput() : CheckInput() ;
		bool shouldDeactive = false;
		if (result == Tool.InputPhase.CanStart) {
			Start(inputManager);
		} else if (result == Tool.InputPhase.ShouldFinish) {
			Finish();
		} else if (result == Tool.InputPhase.ShouldCancel) {
			Cancel();
		} else if (result == Tool.InputPhase.ShouldDeactivate) {
			shouldDeactive = true;
		} else if (result == Tool.InputPhase.NoInput) {
			// On a frame with no phase change, a tool that has not started only moves its cursor,
			// while a started tool gets its full Update.
			if (!started) {
				UpdateCursor(isOverUI);
			} else {
				Update(isOverUI);
			}
		}
		// Only ShouldDeactivate makes this return true. The caller decides what deactivation
		// means.
		return shouldDeactive;
	}
}
