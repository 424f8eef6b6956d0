/*
 * Adds its console commands to a given interpreter and command manager.
 */
using DrateLix.Commands;
using DrateLix.Console;

public interface IConsoleCommandProvider
{
    void AddConsoleCommands(ConsoleInterpreter interpreter, CommandManager commandManager);
}
