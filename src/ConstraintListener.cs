/// <summary>
/// Delegate type that takes an IConstraint and a bool flag for its broken state.
/// </summary>
public delegate void ConstraintListener(IConstraint constraint, bool broken);
