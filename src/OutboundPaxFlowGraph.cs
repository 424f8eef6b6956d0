/*
 * State flow graph asset typed by the TerminalServiceData.State and OutboundTerminalService.PS
 * enums.
 */
using UnityEngine;

[CreateAssetMenu]
public class OutboundPaxFlowGraph : StateFlowGraphT<TerminalServiceData.State, OutboundTerminalService.PS> {}
