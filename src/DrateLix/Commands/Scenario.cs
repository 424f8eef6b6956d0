/*
 * Holds a recorded sequence of commands, each with its delay from the start of recording, plus a
 * BlackBoard for entity-id translation and an opaque game-setup object. Recording calls
 * BeginRecord and then AddCommand for each command. Playback calls StartPlay, which re-bases the
 * delays onto a new start time, and then pulls commands one at a time with NextCommand, which also
 * returns each command's absolute due time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DrateLix.Commands
{
    [Serializable]
    public class Scenario
    {
        [Serializable]
        public struct Record
        {
            public TimeSpan delay;
            public ICommand command;

            public Record(TimeSpan delay, ICommand command)
            {
                this.delay = delay;
                this.command = command;
            }
        }

        string m_name;
        DateTime m_begining;
        List<Record> m_records = new List<Record>();

        BlackBoard m_blackBoard;

        /// <summary>
        /// Not serialized, so a loaded scenario starts playing from its first record.
        /// </summary>
        [NonSerialized]
        int m_currentRecord = 0;

        [Obsolete]
        object m_randomizerData = null; // used to set randomizer of game, so that next runs of scenario can produce the same result

        object m_gameSetupData = null;  // used to setup of game, so that next runs of scenario can produce the same result

        public string name
        {
            get => m_name;
            set => m_name = value;
        }

        public BlackBoard blackBoard => m_blackBoard;

        public bool isEmpty
        {
            get { return m_records.Count == 0; }
        }

        /// <summary>
        /// True for an empty scenario, or when the first command was recorded at zero delay, within
        /// Mathf.Epsilon seconds. A first delay of 0.5 s gives false.
        /// </summary>
        public bool shouldStartPaused
        {
            get
            {
                if (m_records.Count != 0)
                {
                    var first = m_records[0].delay.TotalSeconds;
                    return Math.Abs(first - 0.0f) < Mathf.Epsilon;
                }

                return true;
            }
        }

        public Scenario(string name)
        {
            m_name = name;
            m_blackBoard = new BlackBoard();
        }

        public void BeginRecord(DateTime timestamp)
        {
            // A full clear drops earlier recordings before the mode is switched to Recording.
            m_blackBoard.Clear();
            m_blackBoard.SetMode(BlackBoard.Mode.Recording);
            m_begining = timestamp;
        }

        public void AddCommand(ICommand command, DateTime timestamp)
        {
            // The delay is measured from the time passed to BeginRecord.
            TimeSpan delay = timestamp - m_begining;
            m_records.Add(new Record(delay, command));
        }

        public void AddCommand(ICommand command, DateTime timestamp, BlackBoard blackBoardChanges)
        {
            AddCommand(command, timestamp);
            m_blackBoard.AcceptChanges(blackBoardChanges);
        }

        public void StartPlay(DateTime timestamp)
        {
            m_blackBoard.SetMode(BlackBoard.Mode.Playing);
            // Only progress is cleared, which keeps both the recorded maps and the Playing mode
            // set just above.
            m_blackBoard.Clear(true);
            m_begining = timestamp;
            m_currentRecord = 0;
        }

        /// <summary>
        /// Undoes one advance made by NextCommand, so the same record is returned again. It should
        /// only follow a NextCommand call that returned a command.
        /// </summary>
        public void StepBack()
        {
            m_currentRecord--;
        }

        public ICommand NextCommand(out DateTime executeTime, bool ignoreLast = false)
        {
            ICommand ret = null;
            if (m_records.Count > m_currentRecord)
            {
                // With ignoreLast the final record is withheld without advancing: the result is
                // null and the time is DateTime.MaxValue.
                if (ignoreLast && m_currentRecord == m_records.Count - 1)
                {
                    //will not start execute time
                    executeTime = DateTime.MaxValue;
                }
                else
                {

                    var rec = m_records[m_currentRecord];
                    m_currentRecord++;
                    // Due time is the new start plus the recorded delay. For example, a start at
                    // 10:00 and a delay of 3 min give 10:03.
                    executeTime = m_begining + rec.delay;

                    ret = rec.command;
                }
            }
            else
            {
                executeTime = DateTime.MaxValue;
            }

            return ret;
        }

        public void SetGameSetup(object gameSetup)
        {
            m_gameSetupData = gameSetup;
        }

        public object GetGameSetup()
        {
            return m_gameSetupData;
        }

        [Obsolete]
        public object GetRandomizerData()
        {
            return m_randomizerData;
        }
    }
}
