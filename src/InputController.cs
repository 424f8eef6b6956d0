/*
 * Polls input every frame in LateUpdate and turns key actions into game and UI calls: grid steps,
 * terminal floor, help, quick save and load, escape, the console, mouse handling, time speed,
 * build mode and the bulldozer. Saving, loading and UI actions are resolved through
 * DependencyResolver when needed. Time speed changes go through the command manager, not straight
 * to TimeManager.
 */
using System;
using Assets.QuadalioConsole.Scripts;
using UnityEngine;
using Classes.Core.Input.Binding;
using DrateLix;
using DrateLix.Commands;
using DrateLix.Utilities;
using UnityEngine.SceneManagement;
using DrateLix.Time;
using DrateLix.Builders.Terminals;


public class InputController : MonoBehaviour
{
    [SerializeField] private UIController m_uiContoller;
    [SerializeField] private QuadalioConsole m_console;
    
    private InputManager m_inputManager;
    private CommandManager m_commandsManager;

    private void LateUpdate()
    {
        // Both managers are resolved on the first frame, so they must be registered by then.
        if (m_inputManager == null)
        {
            m_inputManager = DependencyResolver.Get<InputsManager>().gameInput;
            m_commandsManager = DependencyResolver.Get<CommandManager>();
        }

        // Holding Alt turns quick save and quick load into file dialogs.
        bool alt = m_inputManager.GetKey(KeyActions.Alt);

        if (m_inputManager.GetKeyDown(KeyActions.PreviousGridStep))
        {
            m_uiContoller.GetGridPanel().PreviousStep();
        }
        if (m_inputManager.GetKeyUp(KeyActions.NextGridStep))
        {
            m_uiContoller.GetGridPanel().NextStep();
        }

        if (m_inputManager.GetKeyDown(KeyActions.PreviousFloor))
        {
            // The shared floor value is changed here without any bounds check.
            TerminalBuilderSetup.floor--;
        }

        if (m_inputManager.GetKeyDown(KeyActions.NextFloor))
        {
            TerminalBuilderSetup.floor++;
        }
        
        // This else-if chain handles at most one of help, save, load, escape or console per frame,
        // in that order of priority.
        if(m_inputManager.GetKeyDown(KeyActions.GameHelp))
        {
            m_uiContoller.ShowHelpWindow();
        }
        else if (m_inputManager.GetKeyDown(KeyActions.QuickSave))
        {
            if ( alt )
            {
                var gc = DependencyResolver.Get<GameController>();
                var window = DependencyResolver.Get<UIController>().windowManager.OpenWindow<OpenFileDialog>("SaveFileDialog");
                // The save dialog suggests the autosave name, and the chosen file is passed to
                // GameController.SaveFile.
                window.Setup(file => gc.SaveFile(file), null, SaveDataSystem.AutoSaveName, true);
            }
            else
            {
                // A quick save always uses the quick save name with the current time, so it
                // replaces the previous one.
                var saveData = new SaveData(SaveDataSystem.QuickSaveName, System.DateTime.Now);
                DependencyResolver.Get<GameController>().SaveGame(saveData);
            }
        }
        else if (m_inputManager.GetKeyDown(KeyActions.QuickLoad))
        {
            if (alt)
            {
                var window = DependencyResolver.Get<UIController>().windowManager.OpenWindow<OpenFileDialog>("SaveFileDialog");
                var gc = DependencyResolver.Get<GameController>();
                // The load dialog suggests the quick save name, and the chosen file is passed to
                // GameController.LoadFile.
                window.Setup(file => gc.LoadFile(file), null, SaveDataSystem.QuickSaveName, false);
            }
            else if( SaveDataSystem.DoesQuickSaveExist() )
            {
                DependencyResolver.Get<GameController>().LoadFile(SaveDataSystem.QuickSaveName);
            }
            else
            {
                Debug.LogWarning("Could not find save file");
            }
        }
        else if (Input.GetKeyDown(KeyCode.Escape))
        {
            // Escape closes an open console first and reaches the UI only when the console is
            // hidden.
            if (m_console.isShown)
            {
                m_console.Close();
            }
            else
            {
                m_uiContoller.EscPressed();
            }
        }
        else if (Input.GetKeyDown(KeyCode.BackQuote))
        {
            m_console.TriggerFullWindow();
        }

        // This runs every frame, whichever key was handled, and passes the mouse position and
        // whether the left button was released this frame.
        m_uiContoller.windowManager.MouseDown(Input.mousePosition, Input.GetMouseButtonUp(0));

        /// TIME SPEED
        if (m_inputManager.GetKeyDown(KeyActions.PauseGame))
        {
            TogglePause(!TimeManager.isPaused);
        }
        else if (m_inputManager.GetKeyDown(KeyActions.SlowSpeed))
        {
            SetSpeed(SpeedType.Slow);
        }
        else if (m_inputManager.GetKeyDown(KeyActions.NormalSpeed))
        {
            SetSpeed(SpeedType.Normal);
        }
        else if (m_inputManager.GetKeyDown(KeyActions.FastSpeed))
        {
            SetSpeed(SpeedType.Fast);
        }
        else if (m_inputManager.GetKeyDown(KeyActions.ExtremeSpeed))
        {
            SetSpeed(SpeedType.Extreme);
        }
        else if (m_inputManager.GetKeyDown(KeyActions.SpeedOfLight))
        {
            if (!TimeManager.IsSpeedLocked(SpeedType.SpeedOfLight))
            {
                SetSpeed(SpeedType.SpeedOfLight);
            }
        }
        else if (m_inputManager.GetKeyDown(KeyActions.IncreaseSpeed) && TimeManager.speedType != SpeedType.SpeedOfLight)
        {
            // This relies on SpeedType values being consecutive integers, and the step is skipped
            // if the next speed is locked.
            var increasedSpeed = (SpeedType)((int)TimeManager.speedType + 1);

            if (!TimeManager.IsSpeedLocked(increasedSpeed))
            {
                SetSpeed(increasedSpeed);
            }
        }
        else if (m_inputManager.GetKeyDown(KeyActions.DecreaseSpeed) && TimeManager.speedType != SpeedType.Pause)
        {
            // The variable holds the speed one step below the current speed.
            var increasedSpeed = (SpeedType)((int)TimeManager.speedType - 1);
            // Stepping down into Pause only happens when the current speed is above Slow.
            if (increasedSpeed != SpeedType.Pause || TimeManager.speedType > SpeedType.Slow)
            {
                SetSpeed(increasedSpeed);
            }
        }
        else if(m_inputManager.GetKeyDown(KeyActions.BuildMode))
        {
            DependencyResolver.Get<UIController>().TogglePanelCategory();
        }
        else if(m_inputManager.GetKeyDown(KeyActions.BulldozerTool))
        {
            DependencyResolver.Get<UIController>().SelectBuldoser();
        }
    }

    void TogglePause(bool pause)
    {
        if(pause)
        {
            // Pausing sets the speed to Pause, but unpausing issues ResumeTime instead of a chosen
            // speed.
            m_commandsManager.CheckAndExecute(new TimeManager.SetSpeedCommand(SpeedType.Pause));
        }
        else
        {
            m_commandsManager.CheckAndExecute(new TimeManager.ResumeTime());
        }
    }

    void SetSpeed(SpeedType speedType)
    {
        m_commandsManager.CheckAndExecute(new TimeManager.SetSpeedCommand(speedType));
    }
}
