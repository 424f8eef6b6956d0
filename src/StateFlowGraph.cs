/*
 * An xNode graph asset whose RunStrategy nodes are the states of a state machine, starting at
 * m_initialNode. Callers pass a state Guid plus an enum outcome. The graph looks the node up in a
 * Guid-to-node map built on first use and passes the request to that node, which returns the next
 * Guid or a new strategy instance. StateFlowGraphT fixes the state enum type so that callers can
 * request it through GetStatesEnumType.
 */
using XNode;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using System;

[CreateAssetMenu]
public class StateFlowGraph : NodeGraph
{
    // Inititial node is used when we start the state machine
    [SerializeField]
    private RunStrategy m_initialNode;
    public RunStrategy initialNode => m_initialNode;

    /// <summary>
    /// The cache stays null while the graph has no BlackboardNode, so the search is repeated on
    /// each access until one exists.
    /// </summary>
    private BlackboardNode m_blackboardNode;
    public BlackboardNode blackboardNode {
        get {
            if(m_blackboardNode == null)
            {
                m_blackboardNode = nodes.FirstOrDefault(n => n is BlackboardNode) as BlackboardNode;
            }

            return m_blackboardNode;
        }
    }


    public interface INodeStateProvider
	{
        Color GetNodeTint(Node node);
	}

    public INodeStateProvider nodeStateProvider;

    /// <summary>
    /// Built on first access and never rebuilt, so nodes added after that point are missing from
    /// it.
    /// </summary>
    protected Dictionary<System.Guid, RunStrategy> guidToStrategy => m_guidToStrategy ?? (m_guidToStrategy = BuildGuidToStrategyDictionary());
    private Dictionary<System.Guid, RunStrategy> m_guidToStrategy;

    private Dictionary<System.Guid, RunStrategy> BuildGuidToStrategyDictionary()
    {
        var result = new Dictionary<System.Guid, RunStrategy>();
        foreach (var n in nodes)
        {
            if (n is RunStrategy rs)
            {
                // If two nodes share a Guid, the later one in the nodes list wins.
                result[rs.guid] = rs;
            }
        }
        return result;
    }
    
    public override Node AddNode(Type type)
	{
        Node newNode = base.AddNode(type);
        if (newNode is RunStrategy runStrategy )
		{
            // Every RunStrategy added through the graph receives its Guid here.
            runStrategy.Created();
        }
        return newNode;
	}

    public string[] GetAllStates(bool guidOnly)
	{
        if (guidOnly)
		{
            return  guidToStrategy.Keys.Select(k => k.ToString()).ToArray();
        }

        var result = new string[guidToStrategy.Count];
        int n = 0;
        foreach (var kvp in guidToStrategy)
        {
            // Each entry looks like "WalkStrategy (guid)". An unset strategy type leaves only "
            // (guid)".
            result[n++] = $"{kvp.Value.strategyType} ({kvp.Key})";
        }
        return result;
    }

    public System.Guid[] GetAllStateGuids()
    {
        var guids = guidToStrategy.Keys;
        var result = new System.Guid[guids.Count];
        // Returns a copy, so callers cannot change the map's keys.
        guids.CopyTo(result, 0);
        return result;
    }

    public virtual Type GetStatesEnumType()
	{
        // The base graph has no states enum, and StateFlowGraphT returns T instead.
        return null;
	}

    public System.Guid GetNextState<T>(System.Guid oldStateGuid, T state, bool finished) where T : Enum
    {
        // An unknown Guid throws KeyNotFoundException from the dictionary indexer, and the same
        // holds for the lookups below.
        return guidToStrategy[oldStateGuid].GetNextState(state, finished);
    }

    public System.Guid GetNextState<T>(System.Guid oldStateGuid, T state) where T : Enum
    {
        return guidToStrategy[oldStateGuid].GetNextState(state);
    }

    public Passenger.IStrategy GetStrategyForState(System.Guid guidState)
    {
        // Each call builds a new strategy instance with its inputs freshly applied.
        return guidToStrategy[guidState].CreateStrategy();
    }

    public RunStrategy GetNodeForGuid(System.Guid stateGuid)
    {
        return guidToStrategy[stateGuid];
    }
}

[CreateAssetMenu]
public class StateFlowGraphT<T, G> : StateFlowGraph where T : Enum where G : Enum 
{
    [Serializable]
    public class GuidName
    {
        public G state;
        public RunStrategy strategyNode;
    }

    [SerializeField][HideInInspector]
    private T m_statesEnum;
    public T statesEnum => m_statesEnum;

    public List<GuidName> guidNames;

    public override Type GetStatesEnumType()
	{
        return typeof(T);
	}

    /// <summary>
    /// These overloads take T directly, so callers need no explicit type arguments. They do the
    /// same as the generic base methods.
    /// </summary>
    public System.Guid GetNextState(System.Guid oldStateGuid, T state, bool finished)
    {
        return guidToStrategy[oldStateGuid].GetNextState(state, finished);
    }

    public System.Guid GetNextState(System.Guid oldStateGuid, T state)
    {
        return guidToStrategy[oldStateGuid].GetNextState(state);
    }
}
