/*
 * Wraps a System.Guid for Unity serialization. The explicit layout overlays four serialized ints
 * on the guid's 16 bytes, so restoring the ints also restores the guid. Comparison and equality
 * work against both UnityGuid and raw Guid values by the wrapped guid.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

[Serializable]
[StructLayout(LayoutKind.Explicit)]
public class UnityGuid : IComparable, IComparable<Guid>, IEquatable<Guid> {
    [FieldOffset(0)] public Guid guid;

    [FieldOffset(0)] [SerializeField] private int m_guidPart1;
    [FieldOffset(4)] [SerializeField] private int m_guidPart2;
    [FieldOffset(8)] [SerializeField] private int m_guidPart3;
    [FieldOffset(12)] [SerializeField] private int m_guidPart4;

    public UnityGuid() {
        guid = Guid.NewGuid();
    }

    public UnityGuid(string guidString) {
        guid = Guid.Parse(guidString);
    }

    /// <summary>
    /// Writing the four ints fills the guid through the overlay, in the same layout that is
    /// serialized.
    /// </summary>
    public UnityGuid(int guidPart1, int guidPart2, int guidPart3, int guidPart4) {
        this.m_guidPart1 = guidPart1;
        this.m_guidPart2 = guidPart2;
        this.m_guidPart3 = guidPart3;
        this.m_guidPart4 = guidPart4;
    }

    public static implicit operator Guid(UnityGuid uGuid) {
        return uGuid.guid;
    }

    public int CompareTo(object obj) {
        switch (obj) {
            case null:
                // Null and unrelated types get -1, so this instance orders before them.
                return -1;
            case UnityGuid uGuid:
                return guid.CompareTo(uGuid.guid);
            case Guid obGuid:
                return guid.CompareTo(obGuid);
            default:
                return -1;
        }
    }

    public int CompareTo(Guid other) {
        return guid.CompareTo(other);
    }

    public bool Equals(Guid other) {
        return guid == other;
    }

    public override bool Equals(object obj) {
        switch (obj) {
            case null:
                return false;
            case UnityGuid uGuid:
                // Goes through the implicit conversion to Guid and then Guid's ==.
                return uGuid == guid;
            case Guid obGuid:
                return obGuid == guid;
            default:
                return false;
        }
    }

    public override int GetHashCode() {
        return guid.GetHashCode();
    }
}
