/*
 * An xNode node with two constant outputs: the m_true port yields true and any other port, m_false
 * included, yields false.
 */
using UnityEngine;
using XNode;

public class StaticBoolValue : Node
{
    [SerializeField] private bool m_true;
    [SerializeField] private bool m_false;

	public StaticBoolValue()
	{
        m_true = true;
    }

    public override object GetValue(NodePort port)
	{
        return port.fieldName == "m_true";   
    }
}
