/*
 * Console interpreter contract; GetArguments returns a string array and an int, the same shape
 * CompletionHandler takes as args and argIndex.
 */
using DrateLix.Console;

namespace Assets.QuadalioConsole.Scripts
{
    public interface IConsoleInterpreter
    {
        (string[], int) GetArguments(string text, int carretPosition);

        void InterpreteText(string text);

        bool IsReadyForNext();

        CompletionHandler GetCompletionHandler(string commandName, int argumentIndex);
    }
}
