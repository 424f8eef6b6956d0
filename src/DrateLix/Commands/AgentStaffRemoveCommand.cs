namespace DrateLix.Commands
{
	/// <summary>
	/// A command that fires staff (terminal officers or airfield vehicles).
	/// </summary>
	public interface AgentStaffRemoveCommand : ICommand
	{
	}
}
