/// <summary>
/// Game-wide save hooks for new games, saving, preparing to load, loading, and after loading.
/// </summary>
public interface ISaveData
{
    void NewGame(GameSetup setup);

    void NewGameLoaded(GameSetup setup);

    void SaveGame(SaveData saveData);

    void PrepareToLoadGame();

    void LoadGame(SaveData saveData);

    void Loaded(SaveData saveData);
}
