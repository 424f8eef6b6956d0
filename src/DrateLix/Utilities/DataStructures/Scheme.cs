/*
 * Estimates how long a set of parallel processes takes. Each process is a row with a list of stage
 * durations, and a dependency makes one stage wait until another stage has ended. Keys of any type
 * become row numbers through converters registered with AddSequence; each converter reserves a
 * contiguous block of rows, and an optional second key maps to a stage column. Block(...).By(...)
 * records a dependency as four ints, and CalculateDuration replays all rows stage by stage to find
 * the latest end time. Sequences must be registered before their keys are used for lengths or
 * dependencies.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using static DrateLix.Utilities.EnumUtils;

#endregion

namespace DrateLix.Utilities.DataStructures
{
    public class Scheme
    {
        #region Types
        /// <summary>
        /// Turns a second key into a stage column.
        /// </summary>
        public delegate int SecondElementMap<T>(T t);

        private interface TypeConverterFirstCoord<T1>
        {
            int GetRow(T1 t);
        }
        /// <summary>
        /// Hands out rows from m_start upward in order of first use. Example: after
        /// AddSequence&lt;A&gt;(3), the first A key asked for gets row 0 and the next new one gets
        /// row 1; a sequence registered afterwards starts at row 3.
        /// </summary>
        private class TypeConverter<T1, T2> : TypeConverterFirstCoord<T1>
        {
            private int m_start;
            private SecondElementMap<T2> m_map2;
            private Dictionary<T1, int> m_map1 = new Dictionary<T1, int>();

            public TypeConverter(int start, SecondElementMap<T2> map)
            {
                m_start = start;
                m_map2 = map;
            }

            public int GetRow(T1 t)
            {
                if (m_map1.ContainsKey(t))
                    return m_map1[t];
                
                m_map1[t] = m_start;
                return m_start++;
            }

            /// <summary>
            /// Uses the same lazy row assignment as GetRow, with the column taken from m_map2.
            /// </summary>
            public (int, int) GetCoordinates(T1 t1, T2 t2)
            {
                if (m_map1.ContainsKey(t1))
                    return (m_map1[t1], m_map2(t2));

                m_map1[t1] = m_start;
                return (m_start++, m_map2(t2));
            }
        }

        /// <summary>
        /// Blocks a whole-row key. Its coordinates come from the single-key GetCoordinates, which
        /// resolves to column 0.
        /// </summary>
        public class Dependency<T>
        {
            private Scheme scheme;
            private T t;

            public Dependency(Scheme parentScheme, T t)
            {
                scheme = parentScheme;
                this.t = t;
            }

            public void By<U1, U2>(U1 u1, U2 u2)
            {
                (int, int) block = scheme.GetCoordinates(u1, u2);
                (int, int) blocked = scheme.GetCoordinates(t);
                scheme.AddDependency(block, blocked);
            }

            public void By<U>(U u)
            {
                (int, int) block = scheme.GetCoordinates(u);
                (int, int) blocked = scheme.GetCoordinates(t);
                scheme.AddDependency(block, blocked);
            }
        }

        public interface IDependency
        {
            void By<T1, T2>(T1 t1, T2 t2);
            void By<T>(T t);
        }

        /// <summary>
        /// Blocks the specific stage (t1, t2). Each By call adds one dependency in which the
        /// argument is the blocker and this stage waits.
        /// </summary>
        public class Dependency<T1, T2> : IDependency
        {
            private Scheme scheme;
            private T1 t1;
            private T2 t2;

            public Dependency(Scheme parentScheme, T1 t1, T2 t2)
            {
                scheme = parentScheme;
                this.t1 = t1;
                this.t2 = t2;
            }

            public void By<U1, U2>(U1 u1, U2 u2)
            {
                (int, int) block = scheme.GetCoordinates(u1, u2);
                (int, int) blocked = scheme.GetCoordinates(t1, t2);
                scheme.AddDependency(block, blocked);
            }

            public void By<U>(U u)
            {
                (int, int) block = scheme.GetCoordinates(u);
                (int, int) blocked = scheme.GetCoordinates(t1, t2);
                scheme.AddDependency(block, blocked);
            }
        }

        #endregion

        #region Fields
        /// <summary>
        /// Maps a row to its stage durations. Only rows present here take part in
        /// CalculateDuration.
        /// </summary>
        private Dictionary<int, float[]> m_lengths = new Dictionary<int, float[]>();
        /// <summary>
        /// Each entry is (blocker row, blocker stage, blocked row, blocked stage).
        /// </summary>
        private List<(int, int, int, int)> m_dependencies = new List<(int, int, int, int)>();
        private Dictionary<Type, object> m_types = new Dictionary<Type, object>();

        private int m_rowsTotal = 0;
        private int m_columnMax = 0;


        /// <summary>
        /// Does nothing if no sequence is registered for T1. An unseen key gets the next free row
        /// of its block.
        /// </summary>
        public void SetStagesLengths<T1>(T1 t, float[] durations)
        {
            var type1 = typeof(T1);

            if (m_types.TryGetValue(type1, out var t1Mapper))
            {
                int process = -1;
                if (t1Mapper is TypeConverterFirstCoord<T1> mapper)
                {
                    process = mapper.GetRow(t);
                }

                if (process >= 0)
                    m_lengths[process] = durations;
                else
                    UnityEngine.Debug.LogError($"couldn't find the process with id {t}");
                
            }
        }

        /// <summary>
        /// Dictionary.Add throws if the row already has lengths, unlike the keyed overload, which
        /// overwrites them.
        /// </summary>
        public void SetStagesLengths(int block, float[] durations)
        {
            m_lengths.Add(block, durations);
        }

        public IDependency Block<T,U>(T t, U u)
        {
            return new Dependency<T, U>(this, t, u);
        }

        /// <summary>
        /// Uses the value counts of both enums as the row and column bounds, and maps the second
        /// enum to its integer value for the column.
        /// </summary>
        public void AddEnumSequence<T1, T2>() where T1: Enum where T2: struct, Enum
        {
            AddSequence<T1,T2>(Enum.GetValues(typeof(T1)).Length, Enum.GetValues(typeof(T2)).Length, x => x.ToInt());
        }

        public void AddSequence<T1, T2>(int max1, int max2, SecondElementMap<T2> map)
        {
            m_columnMax = Math.Max(m_columnMax, max2);
            // Registering the same first type twice throws, because m_types.Add rejects duplicate
            // keys.
            m_types.Add(typeof(T1), new TypeConverter<T1, T2>(m_rowsTotal, map));
            m_rowsTotal += max1;
        }

        public void AddSequence<T>(int max)
        {
            m_types.Add(typeof(T), new TypeConverter<T, int>(m_rowsTotal, x => x));
            m_rowsTotal += max;
        }

        private (int, int) GetCoordinates<T1, T2>(T1 t1, T2 t2)
        {
            var type1 = typeof(T1);

            if (m_types.TryGetValue(type1, out var t1Mapper))
                return (t1Mapper as TypeConverter<T1, T2>).GetCoordinates(t1, t2);

            UnityEngine.Debug.LogError($"couldn't find mapper call AddSequence first ");
            return (-1, -1);
        }

        /// <summary>
        /// Only finds converters registered through AddSequence&lt;T&gt;(max), whose column map is
        /// the identity, so the result is always (row, 0).
        /// </summary>
        private (int, int) GetCoordinates<T>(T t)
        {
            var type = typeof(T);
            if (m_types.TryGetValue(type, out var typeMapper))
                return (typeMapper as TypeConverter<T, int>).GetCoordinates(t, 0);

            UnityEngine.Debug.LogError($"couldn't find mapper call AddSequence first ");
            return (-1, -1);
        }

        public void AddDependency((int, int) block, (int, int) blocked)
        {
            m_dependencies.Add((block.Item1, block.Item2, blocked.Item1, blocked.Item2));
        }

        /// <summary>
        /// Advances each row by at most one stage per round. A stage can start only when none of
        /// its dependencies remain unreleased, and it begins at the later of its row's previous end
        /// and its blockers' latest end. Example: P has stages [2, 3], Q has [4], and Q stage 0
        /// blocks P stage 1. Round 1 ends P0 at 2 and Q0 at 4 and releases the dependency. Round 2
        /// starts P1 at max(4, 2) and ends it at 7. Round 3 advances nothing, so the result is 7.
        /// </summary>
        public float CalculateDuration(out bool deadlock)
        {
            float totalDuration = 0;

            // index and durations are addressed by the position l in the enumeration of
            // m_lengths.Keys, not by row number. Both loops enumerate the same unchanged
            // dictionary, so the positions line up.
            var amountOfLines = m_lengths.Count;
            float[] durations = new float[amountOfLines];
            int[] index = new int[amountOfLines];
            var dependencies = new List<(int, int, int, int)>(m_dependencies);
            var dependents = new List<(int,  int, float)>();

            for (int i = 0; i < index.Length; i++)
            {
                index[i] = 0;
                durations[i] = 0; 
            }
            var resolvedByThisIteration = new List<(int, int, float)>();

            int releaseTry = 0;
            int l = 0;
            bool repeat;
            do
            {
                releaseTry++;

                repeat = false;
                resolvedByThisIteration.Clear();
                l = 0;
                foreach (var process in m_lengths.Keys)
                {
                    int segment = index[l];

                    // Skip the row if all its stages are done, or if its next stage still has a
                    // dependency whose blocker has not been resolved.
                    if (m_lengths[process].Length == segment ||
                        dependencies.FindIndex(x => x.Item3 == process && x.Item4 == segment) != -1)
                    {
                        l++;
                        continue;
                    }

                    float duration = m_lengths[process][segment];
                    float lastStageEnd = durations[l];

                    // Holds the latest end time of blockers already released for this stage, if
                    // any.
                    var blockerForSegment = dependents.FindIndex(x => x.Item1 == process && x.Item2 == segment);

                    if (blockerForSegment != -1)
                    {
                        lastStageEnd = Math.Max(dependents[blockerForSegment].Item3, lastStageEnd);
                    }

                    lastStageEnd += duration;

                    durations[l] = lastStageEnd;

                    resolvedByThisIteration.Add((process, segment, lastStageEnd));

                    repeat = true;
                    index[l] = segment + 1;
                    l++;
                }

                // Blockers are released only after the full pass, so a stage that waits on one
                // resolved in this round starts in a later round.
                foreach (var resolvedBlocker in resolvedByThisIteration)
                {                    
                    int pos = 0;
                    // After RemoveAt(pos), the next search starts at the same pos, which now holds
                    // the following entry.
                    while ((pos = dependencies.FindIndex(pos, x => x.Item1 == resolvedBlocker.Item1 && x.Item2 == resolvedBlocker.Item2)) != -1)
                    {
                        var resolvedSegment = dependencies[pos];
                        int dependentIndex = dependents.FindIndex(x => x.Item1 == resolvedSegment.Item3 && x.Item2 == resolvedSegment.Item4);
                        if (dependentIndex == -1)
                            dependents.Add((resolvedSegment.Item3, resolvedSegment.Item4, resolvedBlocker.Item3));
                        else
                        {
                            var tuple = dependents[dependentIndex];
                            dependents[dependentIndex] = (tuple.Item1, tuple.Item2, Math.Max(dependents[dependentIndex].Item3, resolvedBlocker.Item3));
                        }
                        dependencies.RemoveAt(pos);
                    }
                }
            } while (repeat == true);

            // A row that never reached its last stage, for example two stages waiting on each
            // other, sets deadlock. Its partial end time still counts toward the maximum.
            deadlock = false;
            l = 0;
            foreach (var process in m_lengths.Keys)
            {
                deadlock = deadlock || !(index[l] == m_lengths[process].Length);
                totalDuration = Math.Max(totalDuration, durations[l]);
                l++;
            }
            
            return totalDuration;
        }

        #endregion
    }
}
