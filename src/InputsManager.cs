/*
 * Keeps the game input and the console input mutually exclusive, and supplies the scroll
 * sensitivity that both multiply by.
 */
using UnityEngine;
using DrateLix.Utilities;

public class InputsManager
{
    public static float ScrollWheelSensitivity
    {
        get
        {
            // The sensitivity is 25 on the Windows player, the Windows editor and the WSA x64
            // player, and 1 everywhere else.
            if (Application.platform == RuntimePlatform.WindowsPlayer ||
            Application.platform == RuntimePlatform.WSAPlayerX64 ||
            Application.platform == RuntimePlatform.WindowsEditor)
            {
                return 25;
            }

            return 1;
        }
    }

    public InputsManager()
    {
        gameInput = DependencyResolver.Get<InputManager>(true);
        consoleInput = DependencyResolver.Get<ConsoleInput>(true);

        // Goes through the setter, so construction leaves game input enabled and console input
        // disabled; both inputs must already be registered with DependencyResolver.
        consoleActive = false;
    }

    public InputManager gameInput { get; private set; }
    public IInput consoleInput { get; private set; }

    private bool m_consoleActive;
    public bool consoleActive
    {
        get => m_consoleActive;
        set
        {
            m_consoleActive = value;
            consoleInput.isEnabled = m_consoleActive;
            gameInput.isEnabled = !m_consoleActive;
        }
    }
}
