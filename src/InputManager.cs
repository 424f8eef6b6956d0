/*
 * Runs the active building tool each frame and serves as the game-side input source. Update
 * records whether the mouse is inside the screen, then hands input to the active tool, and falls
 * back to the default tool when the tool returns true. Rendering and gizmo callbacks are forwarded
 * to the same tool. Key, button and axis queries answer only while enabled and while the mouse is
 * on screen; the enabled flag is flipped from the console's open and close events through
 * InputsManager. Mouse positions are projected onto the y = 0 plane, optionally snapped to the
 * grid, and checked against a zone resolver to mark input outside the world.
 */
using Classes.Core.Input.Binding;
using NORRETO;
using DrateLix;
using DrateLix.Attributes;
using DrateLix.Core;
using DrateLix.Utilities;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

[LogAs("Tools")]
public class InputManager : MonoBehaviour, IInputManager, IInput
{
    public interface IInputZoneResolver
    {
        bool IsPointInZone(Vector3 point);
        bool IsShapeInZone(Shape shape);
    }

    public struct WorldInput
    {
        private readonly bool m_isOutsideTheWorld;
        public bool isOutsideTheWorld => m_isOutsideTheWorld;

        public Vector3 position;
        public Ray inputRay;

        public WorldInput(Vector3 position, Ray inputRay, bool isOutsideTheWorld = false)
        {
            this.position = position;
            this.inputRay = inputRay;
            m_isOutsideTheWorld = isOutsideTheWorld;
        }
    }
    /// <summary>
    /// Horizontal plane through the origin with an upward normal; every world position taken from
    /// the mouse lies on it.
    /// </summary>
    static Plane m_plane = new Plane(Vector3.up, Vector3.up * 0);

    public static bool IsOverUI()
    {
        // True when an EventSystem object is under the pointer or an IMGUI control holds the
        // mouse; EventSystem.current must exist.
        return EventSystem.current.IsPointerOverGameObject() ||
               GUIUtility.hotControl != 0;;
    }
    #region field
    [SerializeField] private SpriteRenderer m_selectionSprite;
    [SerializeField] private Assets.QuadalioConsole.Scripts.QuadalioConsole m_console;
    private IOnRender m_toolRender;
    private bool m_isEnabled;
    private bool m_hasMouseInput;
    [SerializeField] TerrainManager m_inputZoneResolver;
    #endregion

    #region Implementation
    public bool hasMouseFocus
    {
        get => m_hasMouseInput;
        set => m_hasMouseInput = value;
    }

    public SpriteRenderer selectionSprite => m_selectionSprite;
    [ShowOnly] public string activeBuildingToolName;
    private Tool m_activeBuildingTool;
    public Tool activeBuildingTool => m_activeBuildingTool;

    private Tool m_defaultTool = null;
    #endregion

    #region Implementation

    public void SetDefaulTool(Tool defaultTool) => m_defaultTool = defaultTool;
    public void ActivateDefaultTool() => SetActiveTool(m_defaultTool);

    #region SetActiveTool
    public void SetActiveTool(Tool tool)
    {
        // Reselecting the current tool is a no-op, so that tool is neither deactivated nor
        // activated again.
        if (m_activeBuildingTool == tool) return;
        if(m_activeBuildingTool != null)
        {
            NORRETO.Logger.Log(this, "Deactivate Tool: " + activeBuildingToolName);
            m_activeBuildingTool.Deactivate();
            SoundManager.PlaySoundSafe("Play_WindowClose");
        }

        m_activeBuildingTool = tool;

        // The new tool must not be null, since its name is read here. The render hook is the tool
        // itself when it implements IOnRender, and null otherwise.
        activeBuildingToolName = m_activeBuildingTool.toolName;
        m_toolRender = m_activeBuildingTool as IOnRender;
        NORRETO.Logger.Log(this, "Activate Tool: " + activeBuildingToolName);
        m_activeBuildingTool.Activate(this);
    }

    
    #endregion
    public void ResetTools()
    {
        if (m_activeBuildingTool != null)
        {
            m_activeBuildingTool.Deactivate();
        }
        // Clearing the reference lets the next SetActiveTool activate a tool even if it is the one
        // just deactivated.
        m_activeBuildingTool = null;
    }

    public void ActivateTool(string toolName, Dictionary<string, object> toolParams)
    {
        var tool = Tool.ToolByName(toolName);
        // Parameters are applied before SetActiveTool, so the tool is already configured by the
        // time Activate runs.
        tool.SetupWithParameters(toolParams);
        SetActiveTool(tool);
    }

    public Vector3 GetWorldPosition(bool useGrid)
    {
        var inputRay = SHCamera.active.ScreenPointToRay(mousePosition);
        // Raycast fails when the ray is parallel to the plane or points away from it, and the
        // method then returns Vector3.zero.
        if (m_plane.Raycast(inputRay, out float d))
        {
            var pos = inputRay.GetPoint(d);
            // Snapping needs a nonzero step, the Grid flag and useGrid, with IgnoreSnapping not
            // held. Because GetKey returns false while disabled, snapping still applies while the
            // console has input.
            if (Global.gridStep != 0 && !GetKey(KeyActions.IgnoreSnapping) && Global.RoadSnappingMask.HasFlag(RoadSnapTo.Grid) && useGrid)
            {
                // Rounds x and z to the nearest multiple of the step: with gridStep 2, x = 3.4
                // gives 3.4 / 2 = 1.7, which rounds to 2, so x becomes 4.
                pos = new Vector3(Mathf.RoundToInt(pos.x / Global.gridStep) * Global.gridStep,
                                    pos.y,
                                     Mathf.RoundToInt(pos.z / Global.gridStep) * Global.gridStep);
            }
            return pos;
        }
        return Vector3.zero;
    }

    public WorldInput GetWorldInput(bool useGrid)
    {
        var pos = GetWorldPosition(useGrid);
        // Without a resolver every point counts as on the terrain; the zero fallback position is
        // checked like any other point.
        var onTerrain = true;
        if(m_inputZoneResolver != null)
            onTerrain = m_inputZoneResolver.IsPointInZone(pos);

        return new WorldInput(pos, SHCamera.active.ScreenPointToRay(mousePosition), !onTerrain);
    }
    public bool IsOutsideTheWorld(Vector3 position)
    {
        // With no resolver, nothing is ever outside the world.
        return m_inputZoneResolver != null && !m_inputZoneResolver.IsPointInZone(position);
    }
    public bool IsOutsideTheWorld(Shape shape)
    {
        return m_inputZoneResolver != null && !m_inputZoneResolver.IsShapeInZone(shape);
    }
    #endregion

    #region Unity API
    private void Awake()
    {
        // Registered so that InputsManager and others can fetch it; it is removed again in
        // OnDestroy.
        DependencyResolver.Add(this);
    }
    public void InitDependencies()
    {
        var logger = DependencyResolver.Get<SelectableLogger<Global.LogTag>>(true);

        var inputManager = DependencyResolver.Get<InputsManager>(true);
        // Opening the console disables this input and enables the console input through
        // InputsManager.consoleActive.
        m_console.OnConsoleOpened += () =>
        {
            inputManager.consoleActive = true;
        };
        m_console.OnConsoleClosed += () =>
        {
            inputManager.consoleActive = false;
        };
    }

    private void Update()
    {
        var bounds = new Rect(0, 0, Screen.width, Screen.height);
        // Updated before the tool runs, so the tool's queries this frame use the current focus.
        hasMouseFocus = bounds.Contains(mousePosition);
        // When HandleInput returns true, control passes to the default tool.
        if (m_activeBuildingTool != null && m_activeBuildingTool.HandleInput(IsOverUI(), this))
        {
            ActivateDefaultTool();
        }
    }

    private void OnRenderObject()
    {
        m_toolRender?.OnRender();
    }

    private void OnDestroy()
    {
        DependencyResolver.Remove(this);
    }
    private void OnDrawGizmos()
    {
        m_activeBuildingTool?.OnDrawGizmos();
    }
    public void Reset()
    {
        // ResetTools first nulls the active tool, so the default tool is reactivated even if it
        // was already active.
        ResetTools();
        ActivateDefaultTool();
    }
    #endregion

    #region From Input

    public float ScrollWheel
    {
        get
        {
            float scroll = 0;
            // Unlike the other queries, scrolling is also blocked while the pointer is over UI;
            // the result is reduced to -1, 0 or 1.
            if ( m_isEnabled && m_hasMouseInput && !IsOverUI())
            {
                scroll = Input.GetAxis("Mouse ScrollWheel") * InputsManager.ScrollWheelSensitivity;
                scroll = System.Math.Sign(scroll);
                return scroll;
            }
            return scroll;
        }
    }

    // From Input
    public bool GetKey(KeyActionId keyActionId)
    {
        bool result = false;
        // Each query below returns false or zero unless input is enabled and the mouse is on
        // screen; a pointer over UI does not block them.
        if ( m_isEnabled && m_hasMouseInput)
        {
            result = KeyBinder.GetKey(keyActionId);
        }
        return result;
    }
    public bool GetKey(KeyCode keyCode)
    {
        bool result = false;
        if ( m_isEnabled && m_hasMouseInput)
        {
            result = Input.GetKey(keyCode);
        }
        return result;
    }

    public bool GetKeyDown(KeyActionId keyActionId)
    {
        bool result = false;
        if ( m_isEnabled && m_hasMouseInput)
        {
            result = KeyBinder.GetKeyDown(keyActionId);
        }
        return result;
    }
    public bool GetKeyDown(KeyCode keyCode)
    {
        bool result = false;
        if ( m_isEnabled && m_hasMouseInput)
        {
            result = Input.GetKeyDown(keyCode);
        }
        return result;
    }
    public bool GetKeyUp(KeyActionId keyActionId)
    {
        bool result = false;
        if ( m_isEnabled && m_hasMouseInput)
        {
            result = KeyBinder.GetKeyUp(keyActionId);
        }
        return result;
    }
    public bool GetKeyUp(KeyCode keyCode)
    {
        bool result = false;
        if ( m_isEnabled && m_hasMouseInput)
        {
            result = Input.GetKeyUp(keyCode);
        }
        return result;
    }

    public bool GetMouseButton(int id)
    {
        bool result = false;
        if ( m_isEnabled && m_hasMouseInput)
        {
            result = Input.GetMouseButton(id);
        }
        return result;
    }
    public bool GetMouseButtonDown(int id)
    {
        bool result = false;
        if ( m_isEnabled && m_hasMouseInput)
        {
            result = Input.GetMouseButtonDown(id);
        }
        return result;
    }
    public bool GetMouseButtonUp(int id)
    {
        bool result = false;
        if ( m_isEnabled && m_hasMouseInput)
        {
            result = Input.GetMouseButtonUp(id);
        }
        return result;
    }

    public Vector2 mousePosition
    {
        get
        {
            // Not gated, so tools can read the pointer while input is disabled.
            return Input.mousePosition;
        }
    }
    public float GetAxis(KeyActionId keyActionId)
    {
        var value = 0f;
        if (m_isEnabled && m_hasMouseInput)
        {
            value = Input.GetAxis((string)keyActionId);
        }
        return value;
    }	
    #region Implementation
    public bool isEnabled
    {
        get => m_isEnabled;
        set => m_isEnabled = value;
    }
    #endregion

    public Ray CameraToMouseRay()
    {
        return SHCamera.active.ScreenPointToRay(Input.mousePosition);
    }
    #endregion
}
