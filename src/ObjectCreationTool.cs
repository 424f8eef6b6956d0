/*
 * Places buildings and decorations. SetupWithParameters looks up a settings id in a prefab table
 * built in the constructor and selects that prefab. Once a prefab is selected, CheckInput and
 * CheckUIInput report CanStart, and Start creates a placement stencil and binds the spacing lens
 * to it. Each Update handles rotation, refreshes the stencil's placement, checks money and
 * location, and on a left release sends a BuildCommand through CommandManager. After a successful
 * build the tool finishes, unless multiple construction is requested by key or is on by default
 * for the object; in that case the stencil stays and its targets and obstacles are refreshed.
 * Finish, Cancel and Deactivate all clear the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static CreationManager;
using DG.Tweening;
using Newtonsoft.Json;
using DrateLix.Builders;
using DrateLix.Builders.Terminals;
using DrateLix.Commands;
using DrateLix.Lenses;
using DrateLix.Roads;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.UI;
using Classes.Core.Input.Binding;

public class ObjectCreationTool : Tool, ITopPanelTool
{
    /// <summary>
    /// Maps each settings id to its prefab, with building ids first and then decoration ids.
    /// Decoration ids are added with Add, so an id that also exists among the buildings throws in
    /// the constructor.
    /// </summary>
    private Dictionary<string, string> m_prefabBySettings = new Dictionary<string, string>();
    private GameObject m_objectForPlacement = null;
    private StencilDesc m_stencylObjectForPlacement = null;
    private string m_objectForPlacementPrefab = null;
    private string m_settingsId = null;
    private bool m_objectCanBePlaced = false;
    ConstructionManager m_constructionManager;
    private CommandManager m_commandManager;
    private FinanceManager m_financeManager;
    private UIController m_uiController;
    readonly SimpleUnityLogger m_logger;
    
    public ObjectCreationTool(SimpleUnityLogger logger)
    {
        m_logger = logger;
        m_constructionManager = DependencyResolver.Get<ConstructionManager>();
        m_prefabBySettings = m_constructionManager.buildingSettings
                                                  .ToDictionary(settings => settings.Key, settings => settings.Value.prefab);
        
        foreach (var pair in m_constructionManager.decorationSettings
                                                  .ToDictionary(settings => settings.Key, settings => settings.Value.prefab))
        {
	        m_prefabBySettings.Add(pair.Key, pair.Value);
        }

        m_commandManager = DependencyResolver.Get<CommandManager>();
        m_financeManager = DependencyResolver.Get<FinanceManager>();
        m_uiController = DependencyResolver.Get<UIController>();
    }

    public override InputPhase CheckInput()
    {
	    // CanStart is reported whenever a prefab is selected and the tool has not started. Esc
	    // finishes the tool and a right-button release cancels it, but only after it has started.
	    if(m_objectForPlacementPrefab != null && !started) 
        {
	        return InputPhase.CanStart;
        }
	    if (started && m_inputManager.GetKeyDown(KeyActions.ESC))
	    {
		    return InputPhase.ShouldFinish;
        }
	    if(started && m_inputManager.GetMouseButtonUp(1))
	    {
		    return InputPhase.ShouldCancel;
	    }
	    return InputPhase.NoInput;
    }

    public override InputPhase CheckUIInput()
    {
        if (m_objectForPlacementPrefab != null && !started)
        {
            return InputPhase.CanStart;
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

    public override void Start(IInputManager manager)
    {
        base.Start(manager);

        // A stencil is created only when none exists. SetObjectForPlacement releases the old
        // stencil and sets the field to null, so each new selection gets a fresh stencil and lens
        // binding.
        if (m_stencylObjectForPlacement == null)
        {
            m_stencylObjectForPlacement = m_constructionManager.CreateStencilForObject(m_settingsId);
            LenseManager.Activate<SpacingAreaLense>(x => x.SetStencil(m_stencylObjectForPlacement));
        }

        // started depends on whether a prefab is selected, even though base.Start ran first.
        started = m_objectForPlacementPrefab != null;
        var result = m_constructionManager.UpdateStencilDescAndView(m_stencylObjectForPlacement, worldInput);
        m_objectCanBePlaced = result.allowPlacement;
    }

    public override void Update(bool isOverUI)
    {
        base.Update(isOverUI);

        try
        {
            // Without Ctrl, rotation happens once per Rotate key press. With Ctrl held, rotation
            // runs on every frame the key is held, with false as the first argument. In both cases
            // Shift sets the negative flag.
            if (!m_inputManager.GetKey(KeyActions.Ctrl))
            {
                var rotate = m_inputManager.GetKeyDown(KeyActions.Rotate);
                var negative = m_inputManager.GetKey(KeyActions.Shift);
                if (rotate)
                {
                    SoundManager.mainAudio.PlaySound("Play_UI_Highlight");
                    m_stencylObjectForPlacement.RotateStencilObject(true, negative);
                }
            }
            else
            {
                var rotate = m_inputManager.GetKey(KeyActions.Rotate);
                var negative = m_inputManager.GetKey(KeyActions.Shift);
                
                if (rotate)
                {
                    SoundManager.mainAudio.PlaySound("Play_UI_Highlight");
                    m_stencylObjectForPlacement.RotateStencilObject(false, negative);
                }
            }

            m_uiController.HideToolTip();
            var result = m_constructionManager.UpdateStencilDescAndView(m_stencylObjectForPlacement, worldInput);
            // The money check comes before m_objectCanBePlaced is updated. When the player cannot
            // pay, the method returns before the click check, so nothing is built that frame.
            if (!CanBuy())
            {
                m_stencylObjectForPlacement.UpdateStencilView(false);
                m_uiController.ShowToolTip(LocalizationManager.GetLocalized("NOT_ENOUGH_MONEY_TOOLTIP"));
                return;
            }
            m_objectCanBePlaced = result.allowPlacement;
            if(!result.allowPlacement)
            {
				m_uiController.ShowToolTip(LocalizationManager.GetLocalized("WRONG_LOCATION_TOOLTIP"));
            }
            // A build is tried only on a left-button release that is not over the UI. An invalid
            // location plays the error sound instead.
            if (m_inputManager.GetMouseButtonUp(0) && !isOverUI)
            {
                if (m_objectCanBePlaced)
                {
                    var position = m_stencylObjectForPlacement.targetResult.worldInput.position;
                    var ray = m_stencylObjectForPlacement.targetResult.worldInput.inputRay;
                    
                    float rotationToPlace = m_stencylObjectForPlacement.gameObject.transform.eulerAngles.y;
                    
                    var embeddedLinesController = m_stencylObjectForPlacement.creationManager.objectInfo.gameObject.GetComponent<EmbeddedLinesController>();
                    Vector3? linePosition = null;
                    // linePosition is the midpoint of the first embedded line; for example, a
                    // start of (0,0,0) and an end of (2,0,4) give (1,0,2). It stays null when
                    // there is no controller or the list is empty.
                    if (embeddedLinesController != null && embeddedLinesController.embeddedLines.Count > 0)
                    {
                        var entryDoor = embeddedLinesController.embeddedLines[0];
                        linePosition = Vector3.Lerp(entryDoor.lineStart.position, entryDoor.lineEnd.position, 0.5f);
                    }

                    ICommand command = new BuildCommand(m_settingsId, position,
                        m_stencylObjectForPlacement.creationManager.transform.position,
                        linePosition, ray.origin, ray.direction, rotationToPlace);

                    CommandBlocker blocker;
                    if (m_commandManager.CheckCommand(command, out blocker))
                    {
                        m_commandManager.ExecuteCommand(command);
                        SoundManager.mainAudio.PlaySound("Play_Place_Building");
                        // The tool finishes only if the multiple-construction key is not held and
                        // the object's default flag is off.
                        if (m_inputManager.GetKey(KeyActions.MultipleConstructing) == false
                                                  && m_stencylObjectForPlacement.creationManager.objectInfo
														  .multipleConstructingActiveByDefault == false)
                        {
                            Finish();
                        }
                        else
                        {
                            // The spacing lens is turned off and on again with the same stencil,
                            // after which the stencil's targets and obstacles are refreshed.
                            LenseManager.Deactivate<SpacingAreaLense>();
                            LenseManager.Activate<SpacingAreaLense>(x => x.SetStencil(m_stencylObjectForPlacement));
                            
                            m_stencylObjectForPlacement.UpdateTargets();
                            m_stencylObjectForPlacement.UpdateObstacles();
                        }
                    }
                    else
                    {
                        // When the check fails, the blocker's description is logged and no command
                        // is executed.
                        m_logger.LogWarning("Command fail " + blocker.description);
                    }
                }
                else
                {
	                SoundManager.mainAudio.PlaySound("Play_Error");
                }
            }
        }
        catch (Exception e)
        {
            // Exceptions are logged with the settings id and are not rethrown, so that frame's
            // placement is simply dropped.
            m_logger.LogError(string.Format("fatal error during placing object {0} : {1}",m_settingsId, e));
        }
    }

    /// <summary>
    /// Does nothing unless the tool has started. The selection is cleared before base.Finish runs.
    /// </summary>
    public override void Finish()
    {
        if (!started)
        {
            return;
        }

        SetObjectForPlacementByPrefab(null);
        
        base.Finish();

        DependencyResolver.Get<UIController>().DiscardSelectedTopPanelButton();
    }

    public override void Cancel()
    {
        SetObjectForPlacementByPrefab(null);
        
        base.Cancel();
        
        DependencyResolver.Get<UIController>().DiscardSelectedTopPanelButton();
        m_uiController.HideToolTip();
    }

    public override void Activate(IInputManager manager)
    {
        base.Activate(manager);
        
        DependencyResolver.Get<UIController>().ShowHelper(UIController.UIHelperWindow.Building, true);
        LenseManager.Activate<DirectionArrowsLense>(null);
        DependencyResolver.Get<NewRoadBuilderManager>().ShowAdditionalLayers(true);
        DependencyResolver.Get<TerminalBuilder>().HighlightCorners();
    }

    public override void Deactivate()
    {
        DependencyResolver.Get<UIController>().ShowHelper(UIController.UIHelperWindow.Building, false);
        SetObjectForPlacementByPrefab(null);
        LenseManager.Deactivate<DirectionArrowsLense>();
        DependencyResolver.Get<NewRoadBuilderManager>().ShowAdditionalLayers(false);
        DependencyResolver.Get<TerminalBuilder>().HideCornersHighlighting();
        base.Deactivate();
    }

    /// <summary>
    /// Releases the current stencil and resets the placement flag. A null object turns off the
    /// spacing lens. Otherwise, if the tool has already started, Start is called at once to build a
    /// stencil for the new object.
    /// </summary>
    private void SetObjectForPlacement(GameObject objectForPlacement)
    {
        m_objectForPlacement = objectForPlacement;
        if (m_constructionManager != null)
        {
            if (m_stencylObjectForPlacement != null)
            {
                m_constructionManager.ReleaseStencilObject(m_stencylObjectForPlacement);

                m_stencylObjectForPlacement = null;

                m_objectCanBePlaced = false;
            }
        }
        
        if (m_objectForPlacement == null)
        {
            LenseManager.Deactivate<SpacingAreaLense>();
            
            return;
        }
        
        if (started)
        {
            Start(m_inputManager);
        }
    }
    
    /// <summary>
    /// Works as a toggle: passing the prefab that is already selected clears the selection, so
    /// selecting the same building twice deselects it.
    /// </summary>
    void SetObjectForPlacementByPrefab(string objectPrefab)
    {
        if(m_objectForPlacementPrefab == objectPrefab)
        {
            m_objectForPlacementPrefab = null;
        }
        else
        {
            m_objectForPlacementPrefab = objectPrefab;
        }
        SetObjectForPlacement(ResourceLoader.Load<GameObject>(m_objectForPlacementPrefab));
    }

    /// <summary>
    /// Does nothing for null parameters. m_settingsId is assigned before the lookup, so it keeps an
    /// unknown id even when the method logs an error and returns without changing the prefab.
    /// </summary>
    public override void SetupWithParameters(Dictionary<string, object> parameters)
    {
        if (parameters == null)
        {
            return;
        }
        object settingsId;
        parameters.TryGetValue("settingsId", out settingsId);
        m_settingsId = settingsId as string;
        if (!m_prefabBySettings.ContainsKey(m_settingsId))
        {
            m_logger.LogError("there is no such thing as " + m_settingsId + " in our buildings");
            return;
        }
        var prefab = m_prefabBySettings[m_settingsId];
        m_logger.Log("prefab = " + prefab);
        SoundManager.mainAudio.PlaySound("Play_ObjectSelect");
        SetObjectForPlacementByPrefab(prefab);
    }

    public bool HasObject { get { return string.IsNullOrEmpty(m_objectForPlacementPrefab) == false;  } }

    /// <summary>
    /// Checks whether the current settings id can be afforded, using the price from
    /// MoveCommand.GetPriceFor.
    /// </summary>
    private  bool CanBuy() { 
        return m_financeManager.CanBuyItemWithCost(MoveCommand.GetPriceFor(m_settingsId));
    }
    public float GetPriceFor(string x)
    {
        return MoveCommand.GetPriceFor(x);
    }
    /// <summary>
    /// Upkeep stays 0 when GetCommonSettings returns null. If settings is null, an empty string is
    /// returned. A formatting exception is logged and also results in an empty string.
    /// </summary>
    public string GetToolTipFor(string itemName)
    {
        float upkeepCost = 0;
        Settings.BuildingsSettingsCommon settings;
        if (m_constructionManager.GetCommonSettings(itemName, out settings) != null)
        {
            upkeepCost = settings.maintenanceCost;
        }
        else
        {
            m_logger.Log("Cannot get building settings for " + itemName);   
        }

        var upkeepStringFull = LocalizationManager.GetLocalized("UPKEEP_INFO_STRING");
        var upkeepMessage = string.Empty;
        if (settings == null)
        {
            m_logger.LogError("Couldn't find config with name " + itemName);
            return upkeepMessage;
        }
        try
        {
            upkeepMessage = string.Format(upkeepStringFull, settings.title, StringFormatHelper.ConvertToMoneyFormat(upkeepCost));    
        }
        catch (Exception e)
        {
            m_logger.LogError(string.Format("exception occured when showing tool tip for {0} : {1}",itemName,e));
        }
        
        return upkeepMessage;
    }
}
