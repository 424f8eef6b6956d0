/*
 * Lets a console app hand out the interpreter that processes its input.
 */
namespace Assets.QuadalioConsole.Scripts
{
    public interface IConsoleApp
    {
        IConsoleInterpreter GetInterpreter();
    }
}
