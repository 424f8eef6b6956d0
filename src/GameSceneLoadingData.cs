/// <summary>
/// Static fields describing how the game scene should load: the mode, setup and file name, with the
/// mode defaulting to Unknown.
/// </summary>
public static class GameSceneLoadingData
{
    public enum LoadingMode
    {
        Unknown,
        NewGame,
        LoadQuickSave,
        LoadGame
    }

    public static LoadingMode mode;
    public static GameSetup setup;
    public static string fileName;
}
