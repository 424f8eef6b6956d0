/*
 * Deterministic pseudo-random source. A nested struct keeps a 55-entry subtractive lagged
 * generator whose outputs lie in [0, 2^30). The outer class maps those outputs onto integer and
 * float ranges, list picks, shuffles and weighted choices. Random(int) always gives the same
 * sequence for the same seed. Save and Load pass the generator state out and back as a boxed
 * struct copy, so a sequence can be resumed. The parameterless constructor and Create seed from
 * the clock, while CreateFromSeed prefers a snapshot stored in the static predefinedRandom.
 */
using System;
using System.Collections.Generic;
using DrateLix.Structures;
using UnityEngine;

namespace DrateLix.Core
{
    public class Random : ISavableToObject
    {
        /// <summary>
        /// Plain assignment of this struct would share the state array; the copy constructor
        /// allocates a fresh array, so a snapshot and the live generator advance independently.
        /// </summary>
        [Serializable]
        struct RandomInternal
        {
            public int[] state;
            public int pos;

            public static float MAXF = 1024 * 1024 * 1024;
            /// <summary>
            /// 2^30. Every output of Next lies below this, and the &gt;&gt; 30 scaling in the range
            /// methods relies on that.
            /// </summary>
            public static int MAX = 1024 * 1024 * 1024;

            private int Mod(int n)
            {
                // Maps any int into [0, MAX), negatives included: Mod(-5) is (-5 + MAX) % MAX =
                // MAX - 5.
                return ((n % MAX) + MAX) % MAX;
            }

            public RandomInternal(int seed)
            {
                state = new int[55];
                pos = 54;

                int[] seedArray = new int[55];
                seedArray[0] = Mod(seed);
                seedArray[1] = 1;
                for (int i = 2; i < 55; i++)
                {
                    // Each entry is the difference of the two before it, so a single seed fills
                    // all 55 slots.
                    seedArray[i] = Mod(seedArray[i - 2] - seedArray[i - 1]);
                }

                for (int i = 0; i < 55; i++)
                {
                    // 34 and 55 share no factor, so i -> 34(i+1) mod 55 visits each seed entry
                    // exactly once. For example, state[0] takes seedArray[34] and state[1] takes
                    // seedArray[13].
                    state[i] = seedArray[(34 * (i + 1)) % 55];
                }

                // Draws and discards 165 values before the first value a caller sees.
                for (int i = 55; i < 220; i++)
                {
                    Next();
                }
            }

            public RandomInternal(RandomInternal randomInternal)
            {
                state = new int[55];
                pos = randomInternal.pos;
                Array.Copy(randomInternal.state, state, state.Length);
            }

            public int Next()
            {
                // The slot after pos, the oldest one, is replaced by itself minus the slot 32
                // ahead of pos, wrapped into [0, MAX). pos then moves onto the written slot, which
                // becomes the newest.
                int i = Mod(state[(pos + 1) % 55] - state[(pos + 32) % 55]);
                pos = (pos + 1) % 55;
                state[pos] = i;
                return i;
            }
        }

        private RandomInternal m_data;

        [Obsolete] public static object predefinedRandom { get; set; }

        public void CreateFromSeed(int seed)
        {
            // When the static holds a boxed RandomInternal, such as the object Save returns, a
            // copy of it is used and seed is ignored. Any other object falls through to normal
            // seeding.
            if (predefinedRandom != null)
            {
                object predefinedRandom = Random.predefinedRandom;

                if (predefinedRandom is RandomInternal)
                {
                    RandomInternal ri = (RandomInternal) predefinedRandom;
                    m_data = new RandomInternal(ri);
                    return;
                }
            }

            m_data = new RandomInternal(seed);
        }

        public Random()
        {
            m_data = new RandomInternal(GetTimeSeed());
        }

        public Random(int seed)
        {
            m_data = new RandomInternal(seed);
        }

        public int Next => m_data.Next();

        public int RandomInt32(uint range, ref Random random)
        {
            // Scales a value in [0, 2^30) to [0, range). Multiplying in long avoids overflow, and
            // >> 30 divides by 2^30.
            return (int) (((long) random.Next * range) >> 30);
        }

        public int FromRange(int min, int max)
        {
            // Returns an int in [min, max], both ends included: span = max - min + 1, and Next *
            // span >> 30 stays below span. For example, min 3, max 5 and Next 2^29 give 3 + (3 *
            // 2^29 >> 30) = 3 + 1 = 4.
            return min + (int) (((long) m_data.Next() * (max - min + 1)) >> 30);
        }

        public int FromRange(IntRange range)
        {
            return range.min + (int) (((long) m_data.Next() * (range.max - range.min + 1)) >> 30);
        }

        public float FromRange(float min, float max)
        {
            // Next / MAXF lies in [0, 1), so results run from min up to, but not including, max,
            // before float rounding.
            return min + (Next / RandomInternal.MAXF) * (max - min);
        }

        public float FromRange(Structures.Range range)
        {
            return range.min + (Next / RandomInternal.MAXF) * (range.max - range.min);
        }

        public T ValueFromList<T>(T[] list)
            where T : struct
        {
            T item = default;

            // An empty array returns default(T); a null array throws.
            if (list.Length > 0)
            {
                int idx = FromRange(0, list.Length - 1);
                item = list[idx];
            }

            return item;
        }

        public T ObjectFromList<T>(T[] list)
            where T : class
        {
            T item = null;

            // An empty array returns null.
            if (list.Length > 0)
            {
                int idx = FromRange(0, list.Length - 1);
                item = list[idx];
            }

            return item;
        }

        public T ObjectFromList<T>(List<T> list) where T : class
        {
            T item = null;

            if (list.Count > 0)
            {
                int idx = FromRange(0, list.Count - 1);
                item = list[idx];
            }

            return item;
        }

        public void Shuffle<T>(IList<T> list)
        {
            int n = list.Count;
            while (n > 1)
            {
                // Next is never negative, so k lands in [0, n-1]. Each pass swaps a randomly
                // chosen element into the last unshuffled slot, moving from the end toward the
                // front.
                int k = Mathf.Abs(Next) % n;
                n--;
                T value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
        }

        //Work only if all item ratio > 0
        public T ItemRatioDictValue<T>(Dictionary<T, int> dict, T defaultValue)
            where T : struct
        {
            T result = defaultValue;
            // An empty dictionary returns defaultValue.
            if (dict.Count > 0)
            {
                int sum = 0;
                foreach (int ratio in dict.Values)
                {
                    sum += ratio;
                }

                // Draws a ticket in [1, sum] and returns the first key whose running total reaches
                // it, so each key wins with probability ratio/sum. For example, {A:1, B:3} gives
                // sum 4, and ticket 3 passes A (total 1) and stops at B (total 4). Which key owns
                // which sub-range follows the dictionary's enumeration order.
                double randomInt = FromRange(1, sum);
                sum = 0;

                foreach (var kvp in dict)
                {
                    sum += kvp.Value;
                    if (randomInt <= sum)
                    {
                        result = kvp.Key;
                        break;
                    }
                }
            }

            return result;
        }

        public static int GetTimeSeed()
        {
            // The cast applies to Ticks before the modulo, so the result can be negative; the
            // constructor's Mod folds it into [0, MAX).
            return (int) System.DateTime.Now.Ticks % RandomInternal.MAX;
        }

        public void Create()
        {
            m_data = new RandomInternal(GetTimeSeed());
        }

        public void Load(object data)
        {
            // A copy is taken, so later draws leave the passed snapshot unchanged.
            m_data = new RandomInternal((RandomInternal) data);
        }

        public object Save()
        {
            // Returns a boxed copy, so later draws leave the saved object unchanged.
            return new RandomInternal(m_data);
        }
    }
}
