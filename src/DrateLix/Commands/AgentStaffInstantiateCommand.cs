namespace DrateLix.Commands
{
	/// <summary>
	/// A command that hires staff (terminal officers or airfield vehicles).
	/// </summary>
	public interface AgentStaffInstantiateCommand : ICommand
	{
	}
}
