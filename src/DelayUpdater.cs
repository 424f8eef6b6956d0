using System;
using System.Collections.Generic;
using ExtensionMethods;

//helps control timing issues for code outside of the components monobehavior
public class DelayUpdater<T>
{
    private Dictionary<T, List<Action>> m_delayedUpdaters = new Dictionary<T, List<Action>>();
    private HashSet<T> m_triggered = new HashSet<T>();

    //marks this variant to be updated on the next flush
    public void Trigger(T variant)
    {
        // This is a set, so triggering a variant several times before a flush runs its actions
        // only once.
        m_triggered.Add(variant);
    }

    //executes all of the triggered updaters
    public void Flush()
    {
        // Triggering a new variant from inside an action changes this set while it is being
        // iterated, which throws.
        foreach(T variant in m_triggered)
        {
            // Triggered variants with no actions are skipped and still cleared.
            if(m_delayedUpdaters.TryGetValue(variant, out List<Action> updaters))
            {
                updaters.ForEach(x => x.Invoke());
            }
        }

        m_triggered.Clear();
    }

    public void Add(T variant, Action action)
    {
        m_delayedUpdaters.GetOrCreate(variant).Add(action);
    }
}
