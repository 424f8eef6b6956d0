using System.Diagnostics;

/// <summary>
/// Outlives scene loads; Timer measures the load from the main menu's new game to the game scene's Start.
/// </summary>
public class LoadingSceneSingleton
{
    public static LoadingSceneSingleton Instance { get; } = new LoadingSceneSingleton();

    /// <summary>The timer that the main menu starts when it sends a new game to the game scene.</summary>
    public Stopwatch Timer { get => MainMenu.loadingSceneTimer; set => MainMenu.loadingSceneTimer = value; }
}
