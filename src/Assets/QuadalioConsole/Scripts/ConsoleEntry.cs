namespace Assets.QuadalioConsole.Scripts
{
    /// <summary>
    /// One line of the console history.
    /// </summary>
    public struct ConsoleEntry
    {
        public ConsoleLineView.Type type;
        public string text;
    }
}
