/*
 * Lets the player move an existing object, or swap it for an upgrade, by positioning a stencil
 * preview and committing a command on left-button release. Setup must run before Activate, which
 * begins editing, builds the stencil and turns on grid, build mode and overlays, remembering which
 * of these it switched on itself. Every Update and UpdateCursor re-checks location and cost into
 * m_canPlaceObject. Finish issues the command and raises m_shouldDeactivate, so CheckInput ends
 * the tool and Deactivate restores the UI.
 */
using System;
using Classes.Core.Input;
using Classes.Core.Input.Binding;
using DrateLix.Builders.Terminals;
using DrateLix.Commands;
using DrateLix.Game;
using DrateLix.Lenses;
using DrateLix.Roads;
using DrateLix.Utilities;
using UnityEngine;

public class ObjectEditingTool : Tool
{
    private ObjectEditor m_objectEditor;
    private ConstructionManager m_constructionManager;
    private CommandManager m_commandManager;
    private UIController m_uiController;
    private FinanceManager m_financeManager;

    /// <summary>
    /// Preview that follows the cursor; its last targetResult supplies the position and ray used
    /// when the command is built.
    /// </summary>
    private StencilDesc m_stencilObject;
    /// <summary>
    /// Verdict of the last placement check; gates both left-button finishing and command creation
    /// in EndObjectEditing.
    /// </summary>
    private bool m_canPlaceObject;
    private bool m_shouldDeactivate;
    /// <summary>
    /// True only when Activate entered build mode itself, so Deactivate leaves build mode only in
    /// that case; m_needHideGrid does the same for the grid.
    /// </summary>
    private bool m_showedBuildingPanel;

    private SimpleUnityLogger m_logger;

    private bool m_needHideGrid;

    /// <summary>
    /// Null or empty for a plain move; otherwise the upgrade target, which changes the stencil, the
    /// cost check and the command type.
    /// </summary>
    private string m_upgradingSettingsId;

    public ObjectEditingTool(UIController controller, SimpleUnityLogger logger)
    {
        m_logger = logger;
        m_uiController = controller;
        m_constructionManager = DependencyResolver.Get<ConstructionManager>();
        m_commandManager = DependencyResolver.Get<CommandManager>();
        m_financeManager = DependencyResolver.Get<FinanceManager>();
    }

    /// <summary>
    /// A pending deactivation wins over every mouse check. A left release finishes only while the
    /// last placement check passed, so releasing over an invalid spot does nothing; a right release
    /// cancels.
    /// </summary>
    public override InputPhase CheckInput()
    {
        if (m_shouldDeactivate)
        {
            return InputPhase.ShouldDeactivate;
        }
        
        if (!started)
        {
            return InputPhase.CanStart;
        }

        if (m_inputManager.GetMouseButtonUp(0) && started && m_canPlaceObject)
        {
            return InputPhase.ShouldFinish;
        }

        if (started && m_inputManager.GetMouseButtonUp(1))
        {
            return InputPhase.ShouldDeactivate;
        }

        return base.CheckInput();
    }

    public override InputPhase CheckUIInput()
    {
        if (m_shouldDeactivate)
        {
            return InputPhase.ShouldDeactivate;
        }

        return base.CheckUIInput();
    }

    public override bool useGridSnapping { get { return false; } }

    /// <summary>
    /// Commits the edit and flags deactivation, so the next CheckInput returns ShouldDeactivate.
    /// </summary>
    public override void Finish()
    {
        m_shouldDeactivate = true;
        m_uiController.windowManager.ShowActiveWindows();
        EndObjectEditing(m_objectEditor);
        base.Finish();
    }

    /// <summary>
    /// The first Esc is consumed and only schedules deactivation; a later press before Deactivate
    /// resets the flag falls through to the base handling.
    /// </summary>
    public override bool EscPressed()
    {
        if (!m_shouldDeactivate)
        {
            m_shouldDeactivate = true;
            return true;
        }

        return base.EscPressed();
    }

    /// <summary>
    /// Relies on Setup having supplied m_objectEditor. An upgrade previews the target settings id,
    /// so its footprint is checked instead of the current one.
    /// </summary>
    public override void Activate(IInputManager manager)
    {
        base.Activate(manager);

        if (!m_uiController.IsGridShown())
        {
            m_needHideGrid = true;
            m_uiController.ShowGridSettings(true);
        }

        m_constructionManager.EnableEditorColliders(true);
        m_uiController.windowManager.HideActiveWindows();
        if (!m_uiController.isBuildMode)
        {
            m_showedBuildingPanel = true;
            m_uiController.SetBuildMode(true);
        }
        m_uiController.ShowHelper(UIController.UIHelperWindow.BuildingEdit, true);
        DependencyResolver.Get<TerminalBuilder>().HighlightCorners();
        m_uiController.HideToolTip();
        m_objectEditor.BeginEditing();
        if (string.IsNullOrEmpty(m_upgradingSettingsId))
        {
            m_stencilObject = m_constructionManager.CreateStencilForObject(m_objectEditor.entity.settingsId);
        }
        else
        {
            m_stencilObject = m_constructionManager.CreateStencilForObject(m_upgradingSettingsId);
        }
        SoundManager.mainAudio.PlaySound("Play_Select_02");
        if (m_stencilObject != null)
        {
            m_stencilObject.SetRotation(m_objectEditor.gameObject.transform.eulerAngles);

            LenseManager.Activate<SpacingAreaLense>(x => x.SetStencil(m_stencilObject));
            DependencyResolver.Get<NewRoadBuilderManager>().ShowAdditionalLayers(true);
        }
    }

    public override void Deactivate()
    {
        // A failure in any teardown step is logged instead of propagating, and the steps after it
        // are skipped.
        base.Deactivate();
        m_uiController.HideToolTip();
        try
        {
            m_objectEditor.DidEndEditing();
            if (m_needHideGrid)
            {
                m_uiController.ShowGridSettings(false);
                m_needHideGrid = false;
            }
            m_uiController.windowManager.ShowActiveWindows();
            m_constructionManager.ReleaseStencilObject(m_stencilObject);
            m_constructionManager.EnableEditorColliders(false);

            m_shouldDeactivate = false;
            if (m_showedBuildingPanel)
            {
                m_showedBuildingPanel = false;
                m_uiController.SetBuildMode(false);
            }

            LenseManager.Deactivate<SpacingAreaLense>();
            DependencyResolver.Get<NewRoadBuilderManager>().ShowAdditionalLayers(false);
            m_uiController.ShowHelper(UIController.UIHelperWindow.BuildingEdit, false);
            DependencyResolver.Get<TerminalBuilder>().HideCornersHighlighting();
        } catch (Exception ex)
        {
            m_logger.LogError("failed in object editing tool deactivation. exception " + ex.StackTrace);
        }
    }

    public override void UpdateCursor(bool isOverUI)
    {
        if (m_objectEditor != null)
        {
            UpdateEditableObject(m_objectEditor);
        }
        base.UpdateCursor(isOverUI);
    }

    public override void Update(bool isOverUI)
    {
        if (m_objectEditor != null)
        {
            UpdateEditableObject(m_objectEditor);
        }
        base.Update(isOverUI);
    }

    /// <summary>
    /// Must be called before Activate; no upgrade id, or an empty one, makes the session a plain
    /// move.
    /// </summary>
    public void Setup(ObjectEditor objectEditor, string upgradeSettingsId = null)
    {
        var settingsId = objectEditor.entity.settingsId;
        m_upgradingSettingsId = upgradeSettingsId;
        m_objectEditor = objectEditor;
    }

    /// <summary>
    /// Runs every frame from both Update and UpdateCursor; an exception is logged together with
    /// which references were null.
    /// </summary>
    private void UpdateEditableObject(ObjectEditor objectEditor)
    {
        try
        {
            // With Ctrl held, GetKey rotates on every frame the rotate key stays down and passes
            // false; without Ctrl only the press frame rotates, passing true. Shift selects
            // counter-clockwise in both cases.
            if (m_inputManager.GetKey(KeyActions.Ctrl))
            {
                var changeLevel = m_inputManager.GetKey(KeyActions.Rotate);
                var counterClockwise = m_inputManager.GetKey(KeyActions.Shift);
                if (changeLevel)
                {
                    SoundManager.mainAudio.PlaySound("Play_UI_Highlight");
                    m_stencilObject.RotateStencilObject(false, counterClockwise);
                }
            } else
            {
                if (m_inputManager.GetKeyDown(KeyActions.Rotate))
                {
                    var counterClockwise = m_inputManager.GetKey(KeyActions.Shift);
                    SoundManager.mainAudio.PlaySound("Play_UI_Highlight");
                    m_stencilObject.RotateStencilObject(true, counterClockwise);
                }
            }
            // Cleared every frame and shown again below only while a problem remains, so it
            // vanishes once placement becomes valid.
            m_uiController.HideToolTip();
            var targetResult = m_constructionManager.UpdateStencilDescAndView(m_stencilObject, worldInput);
            m_canPlaceObject = targetResult.allowPlacement;
            if (!m_canPlaceObject)
            {
                m_uiController.ShowToolTip(LocalizationManager.GetLocalized("WRONG_LOCATION_TOOLTIP"));
            } else if (!string.IsNullOrEmpty(m_upgradingSettingsId))
            {
                // Cost is checked only for upgrades and only after the location passed, so a bad
                // location shows the location tooltip, not the money one.
                m_canPlaceObject = CanBuy(objectEditor.entity.settingsId, m_upgradingSettingsId);
                if (!m_canPlaceObject)
                {
                    m_uiController.ShowToolTip(LocalizationManager.GetLocalized("NOT_ENOUGH_MONEY_TOOLTIP"));
                }
            }
            m_stencilObject.creationManager.RefreshObjectView(m_canPlaceObject);
            objectEditor.UpdateAllowPlacement(m_canPlaceObject);
        } catch (Exception ex)
        {
            m_logger.LogError(string.Format("Couldn't update Editable Object m_stencilObject is null = {0} / objectEditor is null = {1} exception {2}",
                m_stencilObject == null, objectEditor == null, ex));
        }
    }

    public bool CanBuy(string fromSettingsId, string toSettingsId)
    {
        return m_financeManager.CanBuyItemWithCost(MoveCommand.GetPrice(fromSettingsId, toSettingsId));
    }

    /// <summary>
    /// Builds a command only when the last check passed; otherwise editing just ends. Position, ray
    /// and yaw come from the stencil, and the command runs only if CheckCommand reports no blocker.
    /// </summary>
    private void EndObjectEditing(ObjectEditor objectEditor)
    {
        m_uiController.HideToolTip();

        if (objectEditor != null)
        {
            if (m_canPlaceObject)
            {
                var targetPosition = m_stencilObject.targetResult.worldInput.position;
                var ray = m_stencilObject.targetResult.worldInput.inputRay;
                var rotation = m_stencilObject.gameObject.transform.eulerAngles.y;
                var entityId = objectEditor.entity.entityId;
                ICommand command;
                if (!string.IsNullOrEmpty(m_upgradingSettingsId))
                {
                    command = new UpgradeCommand(entityId, targetPosition, m_stencilObject.creationManager.transform.position,
                        ray.origin, ray.direction,
                        rotation, m_upgradingSettingsId);
                } else
                {
                    command = new MoveCommand(entityId, targetPosition, m_stencilObject.creationManager.transform.position,
                        ray.origin, ray.direction,
                        rotation);
                }
                SoundManager.mainAudio.PlaySound("Play_Place_Building");
                CommandBlocker commandBlocker;
                if (m_commandManager.CheckCommand(command, out commandBlocker))
                {
                    m_commandManager.ExecuteCommand(command);
                }
            }
            m_objectEditor.DidEndEditing();
        }
        m_constructionManager.ReleaseStencilObject(m_stencilObject);      
    }
}
