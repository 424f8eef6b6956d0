// The start: a console program that does the Unity player's part for the game's scripts.
// `dotnet run --project player -- [-persistentDataPath DIR] [game flags]`: the game scene starts, each line of
// standard input is typed into the in-game console, and the program ends when the game quits.
public static class Program
{
    public static int Main(string[] args)
    {
        StandInPlayer.Setup(args);
        StandInPlayer.StartScene(StandInPlayer.GameScene);
        if (System.Array.IndexOf(args, "-testScript") >= 0)
        {
            // The game's test-script mode types its own lines and quits when the script ends.
            UnityEngine.StandInLoop.Run(int.MaxValue);
        }
        else
        {
            StandInPlayer.RunWithStandardInput(System.Console.In);
        }
        return 0;
    }
}
