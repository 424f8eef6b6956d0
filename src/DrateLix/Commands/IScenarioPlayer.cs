using System;
using System.Collections.Generic;

namespace DrateLix.Commands
{
    /// <summary>
    /// Interface of the scenario player.
    /// </summary>
    public interface IScenarioPlayer
    {
        /// <summary>
        /// Event when the scenario playing has finished.
        /// </summary>
        event EventHandler ScenarioFinishedEvent;

        /// <summary>
        /// Invokes playing of the scenario. 
        /// </summary>
        /// <param name="scenario">The scenario to be player.</param>
        /// <param name="recordingBlackboards">Black board that is used for commands when they have been recoreded.</param>
        /// <param name="commandAdder">This method is called after a command has been played back.</param>
        /// <param name="speed">Time speed for playing of the scenario.</param>
        void PlayScenario(Scenario scenario, List<IBlackBoard> recordingBlackboards, Action<ICommand, IBlackBoard> commandAdder, DrateLix.Time.SpeedType speed);

        /// <summary>
        /// Halts playback that PlayScenario started. Subscribers to ScenarioFinishedEvent should
        /// not assume it fires after Stop, because that depends on the implementing player.
        /// </summary>
        void Stop();
    }
}
