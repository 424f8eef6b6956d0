/// <summary>
/// A constraint with a broken flag and Execute and Destroyed calls, which raises stateChanged
/// through ConstraintListener.
/// </summary>
public interface IConstraint
{
    bool broken { get; }

    void Execute();
    void Destroyed();

    event ConstraintListener stateChanged;
}
