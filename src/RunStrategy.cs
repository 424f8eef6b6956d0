/*
 * An xNode node that stands for one state. It holds a strategy type, builds an instance of that
 * type filled from connected input ports, and chooses the following state by following its output
 * ports. Each node is identified by a Guid set in Created, which StateFlowGraph calls when the
 * node is added and uses as the key in its Guid-to-node map. The transition lookup uses a port
 * named after the enum value when m_hasStatePorts is set and m_anyState otherwise, falls back to
 * m_otherPort, and then passes through ValueSwitchNode chains until it reaches another
 * RunStrategy. When nothing leads on, it returns its own Guid, so the state stays the same.
 */
using System;
using System.Reflection;
using System.Linq;
using UnityEngine;
using XNode;

public class RunStrategy : Node
{
    /// <summary>
    /// Catch-all port used when state ports are on and no port matches the enum value's name.
    /// </summary>
    public const string OtherPortId = "m_otherPort";

    [HideInInspector]
    [SerializeField]
    private bool m_hasStatePorts;

    [SerializeField]
    private StrategyLink m_run;

    [SerializeField]
    private StrategyLink m_finished;

    [SerializeField]
    private StrategyLink m_anyState;

    [SerializeField]
    private UnityGuid m_guid;

    [SerializeField]
    [TypeReferences.ClassExtends(typeof(Passenger.IStrategy), true)]
    private TypeReferences.ClassTypeReference m_strategy;

    [Serializable]
    public class StrategyLink
	{
    }

    public System.Guid guid => m_guid.guid;
    public System.Type strategyType => m_strategy?.Type;

    /// <summary>
    /// Used by ApplyInputsToStrategy to search a strategy's fields, private ones included.
    /// </summary>
    public static BindingFlags ExposedFieldBindingFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

	/// <summary>
	/// Marks strategy fields that are filled from an input port with the same name as the field.
	/// </summary>
	public class ExposedFieldAttribute : Attribute
	{
	}

	/// <summary>
	/// Gives the node a fresh identity. The graph builds its Guid map once, so a Guid changed after
	/// that map exists is not seen by it.
	/// </summary>
	public void Created()
	{
        m_guid = new UnityGuid();
	}

    protected override void Init() {
        base.Init();
    }

    // Return the correct value of an output port when requested
    public override object GetValue(NodePort port) {
        return null;
    }

    public Passenger.IStrategy CreateStrategy()
	{
        // m_strategy must name a type with a parameterless constructor that implements
        // Passenger.IStrategy, or the as-cast yields null.
        Type t = m_strategy.Type;
        Passenger.IStrategy strategyInstance = null;
        strategyInstance = Activator.CreateInstance(t) as Passenger.IStrategy;
        ApplyInputsToStrategy(strategyInstance);

        return strategyInstance;
    }

    private void ApplyInputsToStrategy(Passenger.IStrategy strategy)
    {
        Type t = strategy.GetType();
        // Only fields that have ExposedField and are either public or SerializeField are
        // candidates. Fields without a matching input port keep their default value.
        foreach (FieldInfo target in t.GetFields(ExposedFieldBindingFlags)
            .Where(fi => fi.GetCustomAttribute(typeof(ExposedFieldAttribute)) != null && (fi.IsPublic || fi.GetCustomAttribute(typeof(SerializeField))!=null)))
		{
			NodePort np = GetInputPort(target.Name);
            if (np!=null)
			{
                // On a type mismatch the error is logged and only that field is skipped, while the
                // rest are still applied.
                if (!target.FieldType.IsAssignableFrom(np.ValueType))
                {
                    Debug.LogError($"type mismatch between input:{np.ValueType} and field:{target.FieldType} in {t}");
                    continue;
                }

                object val = np.GetInputValue();
                target.SetValue(strategy, val);
            }
        }
    }

    public System.Guid GetNextState<T>( T state, bool finished) where T : Enum
    {
        var stateType = state.GetType();
        // With state ports, a value Walking selects the port "Walking". Without them, every value
        // shares m_anyState, and finished overrides both choices.
        string nodeName = m_hasStatePorts ? Enum.GetName(stateType, state) : "m_anyState";
        if (finished)
        {
            nodeName = "m_finished";
        }

        NodePort port = GetOutputPort(nodeName);
        // A missing port falls back to m_otherPort only when state ports are on, and this covers
        // m_finished as well.
        if (port == null && m_hasStatePorts)
        {
            port = GetOutputPort(OtherPortId);
        }
        
        if (!port.IsConnected )
        {
            return guid;
        }
        
        var node = port.Connection.node;
        var found = false;
        // A RunStrategy ends the walk with its Guid, a ValueSwitchNode steps on, and any other
        // node or a null result from GetNextNode ends the loop, so the node keeps its own Guid.
        while(!found)
        {
	        if (node is RunStrategy runStrategy)
	        {
	            return runStrategy.guid;
	        }

	        if (!(node is ValueSwitchNode n))
	        {
	            found = true;
		        continue;
	        }

            node = n.GetNextNode();
        }

        return guid;
    }
    
    /// <summary>
    /// Same lookup as above without the finished override, written as a loop over ValueSwitchNode.
    /// </summary>
    public System.Guid GetNextState<T>( T state) where T : Enum
    {
        var stateType = state.GetType();
        string nodeName = m_hasStatePorts ? Enum.GetName(stateType, state) : "m_anyState";
        NodePort port = GetOutputPort(nodeName);
        if (port == null && m_hasStatePorts)
        {
            port = GetOutputPort(OtherPortId);
        }
        if (!port.IsConnected )
        {
            return guid;
        }

        var node = port.Connection.node;
        while (node is ValueSwitchNode n)
        {
            node = n.GetNextNode();
        }

        return node is RunStrategy runStrategy ? runStrategy.guid : guid;
    }
}
