/// <summary>
/// Delegate type that takes the IStoppableObject that has been started.
/// </summary>
public delegate void HasBeenStarted(IStoppableObject terminalObject);
