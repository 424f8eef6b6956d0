// The start: a console program that does the Unity player's part for the game's scripts.
// `dotnet run --project player -- [-persistentDataPath DIR] [game flags]`: the game scene starts, each line of
// standard input is typed into the in-game console, and the program ends when the game quits.
public static class Program
{
    public static int Main(string[] args)
    {
        StandInPlayer.Setup(args);
        // A -crashServerUrl on this machine (127.0.0.1 or localhost) gets the local crash-report server, which keeps
        // its reports under the persistent data folder, so a later run's load_crash finds them.
        int crashServerArg = System.Array.IndexOf(args, "-crashServerUrl");
        var crashServerUrl = crashServerArg >= 0 && crashServerArg + 1 < args.Length ? new System.Uri(args[crashServerArg + 1]) : null;
        using var crashServer = crashServerUrl != null && crashServerUrl.IsLoopback
            ? new CrashReportServer(System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, "CrashReports"), crashServerUrl.Port)
            : null;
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
