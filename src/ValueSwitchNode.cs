/*
 * Routes flow by value. GetNextNode reads the value of the output connected to inputValue, turns
 * it into a string, and follows the output port with that name, or m_default when no such port
 * exists. A bool source produces "True" or "False", which match TruePortId and FalsePortId.
 */
using System;
using UnityEngine;
using XNode;

public class ValueSwitchNode : Node
{
    public const string DefaultPortId = "m_default";
    public const string TruePortId = "True";
    public const string FalsePortId = "False";

    [SerializeField]
    private RunStrategy.StrategyLink m_connection;

    public object inputValue;

    public Type GetInputValueType()
    {
        NodePort port = GetInputPort(nameof(inputValue));
        // Returns null when the input has no connection.
        if (port != null && port.IsConnected)
        {
	        return port.Connection.ValueType;
        }
        else return null;
    }

    public Node GetNextNode()
    {
        NodePort inputPort = GetInputPort(nameof(inputValue));
        // An unconnected input returns null, which RunStrategy treats as no transition.
        if (!inputPort.IsConnected)
        {
            return null;
        }

        var exitPort = inputPort.Connection;
        var exitPortValue = exitPort.GetOutputValue();
        var outPort = GetOutputPort(exitPortValue.ToString());
        if (outPort == null)
        {
            outPort = GetOutputPort(DefaultPortId);
        }

        // Null when the chosen port is missing or has no connection.
        return outPort?.Connection?.node;
    }
}
