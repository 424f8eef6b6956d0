using System;

// A basic implementaion of IConstraint

[System.Serializable]
public sealed class  Constraint : IConstraint
{
    // .ctor
    public Constraint(bool broken = true)
    {
        // New constraints start broken unless told otherwise.
        m_broken = broken;
    }

    // Set object status as fixed 
    public void Fix()
    {
        m_broken = false;
        // Listeners are notified on every Fix or Break, even when the state does not change.
        stateChanged?.Invoke(this, m_broken);
    }

    // Set object status as broken 
    public void Break()
    {
        m_broken = true;
        stateChanged?.Invoke(this, m_broken);
    }

    // Notification that object has been destroyed
    public void Destroyed()
    {}

    // To run state logic without state changing
    public void Execute()
    {}

    // Reads currect status of object
    public bool broken => m_broken;

    public event ConstraintListener stateChanged;

    bool m_broken;
}
