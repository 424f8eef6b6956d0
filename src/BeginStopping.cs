/// <summary>
/// Delegate type that takes the IStoppableObject involved in a begin-stopping notification.
/// </summary>
public delegate void BeginStopping(IStoppableObject terminalObject);
