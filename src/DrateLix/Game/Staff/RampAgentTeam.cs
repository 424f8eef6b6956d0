/*
 * Ramp worker type with no behaviour of its own beyond RampWorker.
 */
using UnityEngine;
using DrateLix.Structures;
using DrateLix.Utilities;

namespace DrateLix.Game.Staff
{
    public class RampAgentTeam : RampWorker
    {
        
    }

}
