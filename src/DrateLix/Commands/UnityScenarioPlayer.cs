/*
 * Plays a Scenario in game time on a Unity coroutine. PlayScenario starts playback and picks a
 * paused or normal speed. It then runs a loop that executes a command, fetches the next one and,
 * unless the game is paused, steps back and schedules a TimeEvent that restarts the loop at that
 * command's due time. Setup must supply the TimeManager before PlayScenario. An abort and a normal
 * end both raise ScenarioFinishedEvent and pause the game.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DrateLix.Time;
using UnityEngine;
using DrateLix.Utilities;

namespace DrateLix.Commands
{
    public class UnityScenarioPlayer : MonoBehaviour, IScenarioPlayer
    {
        TimeEvent m_timeEvent;
        Action<ICommand, IBlackBoard> m_commandAdder;

        private TimeManager m_timeManager;


        /// <summary>
        /// Sends creation reports to the scenario's own board and to every recording board. This
        /// lets a replay that is being recorded again capture the new ids. Id lookups use only the
        /// playing board.
        /// </summary>
        private class CompositeBlackBoard : IBlackBoard
        {
            BlackBoard m_playingBlackboard;
            List<IBlackBoard> m_recordingBlackboards;

            public CompositeBlackBoard(BlackBoard playingBlackboard, List<IBlackBoard> recordingBlackboards)
            {
                m_playingBlackboard = playingBlackboard;
                m_recordingBlackboards = recordingBlackboards;
            }

            public void EntityCreated(ulong freshEntity)
            {
                m_playingBlackboard.EntityCreated(freshEntity);
                foreach (var blackboard in m_recordingBlackboards)
                {
                    ((BlackBoard) blackboard).EntityCreated(freshEntity);
                }
            }

            public void EntitiesCreated(List<ulong> freshEntities)
            {
                m_playingBlackboard.EntitiesCreated(freshEntities);
                foreach (var blackboard in m_recordingBlackboards)
                {
                    ((BlackBoard) blackboard).EntitiesCreated(freshEntities);
                }
            }

            public ulong GetUpdatedEntityId(ulong entityId)
            {
                return m_playingBlackboard.GetUpdatedEntityId(entityId);
            }
        }

        public void PlayScenario(Scenario scenario, List<IBlackBoard> blackBoards, Action<ICommand, IBlackBoard> commandAdder, SpeedType type)
        {
            string name = scenario.name;
            Debug.Log("SCENARIO " + name + " has been started");
            scenario.StartPlay(m_timeManager.now);
            var commposite = new CompositeBlackBoard(scenario.blackBoard, blackBoards);
            m_commandAdder = commandAdder;

            if (scenario.shouldStartPaused)
            {
                TimeManager.Pause();
            }
            else
            {
                TimeManager.SetSpeed(SpeedType.Normal, false);
            }

            StartCoroutine(ScheduleNextCommandOrFinish(scenario, commposite));
        }

        /// <summary>
        /// If the game is paused, the next command runs after two frames, with no time scheduling.
        /// Otherwise the fetched command is pushed back with StepBack and fetched again by the
        /// coroutine that the time event starts.
        /// </summary>
        private IEnumerator ScheduleNextCommandOrFinish(Scenario scenario, IBlackBoard blackBoard)
        {
            var command = scenario.NextCommand(out DateTime executeTime);
            while (command != null)
            {
                bool commmandSucceeded = ExecuteCommand(command, blackBoard);
                // A failed command ends the loop as if the scenario had run out of commands.
                command = commmandSucceeded ? scenario.NextCommand(out executeTime): null;
                if (command != null && TimeManager.speedType != SpeedType.Pause)
                {
                    // The wait is in game minutes from now: a command due 3 minutes ahead waits 3.
                    float execTimeElapsed = (float) (executeTime == DateTime.MaxValue ? 0 : (executeTime - m_timeManager.now).TotalMinutes);
                    scenario.StepBack();
                    m_timeEvent = m_timeManager.AddEvent(execTimeElapsed,
                        delegate(TimeEvent ev)
                        {
                            StartCoroutine(ScheduleNextCommandOrFinish(scenario, blackBoard));
                        });
                    break;
                }

                yield return new WaitForEndOfFrame();
                yield return new WaitForEndOfFrame();
            }

            if (command == null)
            {
                ScenarioFinished(scenario.name);
            }
        }

        private bool ExecuteCommand(ICommand command, IBlackBoard blackBoard)
        {
            bool ret = false;
            if (command.CanBeDone(blackBoard, out var blocker))
            {
                command.Execute(blackBoard);
                // Reports the executed command, with the composite board, to the caller-supplied
                // callback.
                m_commandAdder.Invoke(command, blackBoard);
                ret = true;
            }
            else
            {
                Debug.LogError("Command \"" + command +  "\" failed with reason: " + blocker);
                Debug.LogError("Scenario will be aborted");
            }

            return ret;
        }

        private void ScenarioFinished(string name)
        {
            ScenarioFinishedEvent?.Invoke(this, null);
            Debug.Log("SCENARIO: " + name + " has been finished FINISHED");
            m_timeManager.SetSpeedX(SpeedType.Pause, false);
        }

        void Awake()
        {
            DependencyResolver.Add(this);
        }

        /// <summary>
        /// Removes only the pending time event, which stops the scheduled chain at its next wait.
        /// </summary>
        public void Stop()
        {
            m_timeManager.RemoveEvent(m_timeEvent);
        }

        public event EventHandler ScenarioFinishedEvent;

        public void Setup(TimeManager timeManager)
        {
            m_timeManager = timeManager;
        }
    }
}
