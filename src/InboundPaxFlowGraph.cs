/*
 * An asset-creatable flow graph typed on the inbound terminal service's State and PS types.
 */
using UnityEngine;

[CreateAssetMenu()]
public class InboundPaxFlowGraph : StateFlowGraphT<
    InboundTerminalService.State,
    InboundTerminalService.PS>
{ }
