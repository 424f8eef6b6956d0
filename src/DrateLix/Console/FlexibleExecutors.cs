namespace DrateLix.Console
{
    /// <summary>
    /// Waiter function provides the waiting of an execution finish.
    /// </summary>
    /// <returns>True if the waiting is over and the control can be returned to the client.</returns>
    public delegate bool Waiter();

    /// <summary>
    /// Functions providing waiting execution of commands of a different classes of a given number of arguments.
    /// They return waiter functions.
    /// </summary>
    public delegate Waiter WaitingExecutor0();

    /// <summary>
    /// Each executor starts the work and returns a Waiter; poll the Waiter until it returns true.
    /// The in parameters are contravariant, as in Executor1.
    /// </summary>
    public delegate Waiter WaitingExecutor1<in T>(T arg);

    public delegate Waiter WaitingExecutor2<in T, in U>(T arg1, U arg2);

    public delegate Waiter WaitingExecutor3<in T, in U, in V>(T arg1, U arg2, V arg3);

    public delegate Waiter WaitingExecutor4<in T, in U, in V, in W>(T arg1, U arg2, V arg3, W arg4);
}
