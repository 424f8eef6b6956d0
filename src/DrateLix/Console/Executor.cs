namespace DrateLix.Console
{
    /// <summary>
    /// Functions providing execution of commands of a different classes of a given number of arguments.
    /// </summary>
    public delegate void Executor0();

    /// <summary>
    /// in parameters are contravariant: an Executor1&lt;object&gt; can be used where an
    /// Executor1&lt;string&gt; is expected.
    /// </summary>
    public delegate void Executor1<in T>(T arg);

    public delegate void Executor2<in T, in U>(T arg1, U arg2);

    public delegate void Executor3<in T, in U, in V>(T arg1, U arg2, V arg3);

    public delegate void Executor4<in T, in U, in V, in W>(T arg1, U arg2, V arg3, W arg4);
}
