/// <summary>
/// Delegate type that takes the IStoppableObject that has been stopped.
/// </summary>
public delegate void HasBeenStopped(IStoppableObject terminalObject);
