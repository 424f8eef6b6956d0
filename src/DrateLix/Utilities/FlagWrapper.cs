/*
 * Serializable value that stores an enum's flag bits as a uint, filled by implicit conversion from
 * T or by SetFrom. It offers bit tests, set and clear operations, and conversion to and from lists
 * of member names. Being a struct, each mutating method changes only the copy it is called on, so
 * calling one on a copy returned from a property leaves the original unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DrateLix.Utilities
{
    [Serializable]
    public struct FlagWrapper<T> : IFlagWrapper where T : struct, Enum
    {
        uint m_flags;

        private FlagWrapper(T val)
        {
            m_flags = EnumUtils.ToUInt(val);
        }

        public bool NoneAreSet()
        {
            return m_flags == 0;
        }

        public void Clear()
        {
            m_flags = 0;
        }

        public bool HasFlag(T flagT)
        {
            uint flag = EnumUtils.ToUInt(flagT);
            // Any shared bit counts, so a wrapper holding only A answers true for the mask A|B.
            return (m_flags & flag) != 0;
        }

        public bool AreAllTrue(T flags)
        {
            uint f1 = EnumUtils.ToUInt(flags);
            // Every bit of flags must be set; an empty mask (0) always passes.
            return f1 == (m_flags & f1);
        }

        public void Set(T flagT, bool val)
        {
            uint flag = EnumUtils.ToUInt(flagT);
            if (val)
                m_flags |= flag;
            else
                m_flags &= ~flag;
        }

        public void Set(T flag)
        {
            m_flags |= EnumUtils.ToUInt(flag);
        }

        public void Unset(T flag)
        {
            m_flags &= ~EnumUtils.ToUInt(flag);
        }

        public void UnsetIf(T flagT, bool condition)
        {
            uint flag = EnumUtils.ToUInt(flagT);

            // A false condition leaves the flags untouched.
            if ((m_flags & flag) != 0 && condition)
                m_flags &= ~flag;
        }

        public override string ToString()
        {
            return m_flags.ToString();
        }

        public List<string> GetFlagsList(List<string> list)
        {
            string[] names = Enum.GetNames(typeof(T));
            if (list == null)
            {
                list = new List<string>(names.Length);
            }

            // Names and values are paired by index, and both arrays come back sorted by value.
            // Cast<uint> unboxes each value, which requires T's underlying type to be uint. A
            // zero-valued member is never listed, and a combined member appears when any of its
            // bits is set. Names are appended to the given list without clearing it.
            var temp = Enum.GetValues(typeof(T)).Cast<uint>();
            int index = -1;
            foreach (var flagValue in temp)
            {
                index++;
                if ((m_flags & flagValue) == 0)
                    continue;

                list.Add(names[index]);
            }

            return list;
        }

        public uint GetUIntFlagsValue(List<string> flags)
        {
            // Resets to zero first, so the result holds only the listed names. An unknown name
            // makes Enum.Parse throw partway through, leaving the flags parsed up to that point.
            m_flags = 0;
            foreach (string f in flags)
                Set((T) Enum.Parse(typeof(T), f));
            return m_flags;
        }

        public void SetFrom(T flags)
        {
            m_flags = EnumUtils.ToUInt(flags);
        }

        /// <summary>
        /// Lets a T value be assigned directly to a wrapper.
        /// </summary>
        public static implicit operator FlagWrapper<T>(T rValue)
        {
            return new FlagWrapper<T>(rValue);
        }
    }
}
