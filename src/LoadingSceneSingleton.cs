using System.Diagnostics;

/// <summary>
/// Outlives scene loads; Timer, when someone starts it, measures a scene load and the game scene
/// stops it on Start.
/// </summary>
public class LoadingSceneSingleton
{
    public static LoadingSceneSingleton Instance { get; } = new LoadingSceneSingleton();

    public Stopwatch Timer { get; set; }
}
