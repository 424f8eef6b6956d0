using UnityEngine;

[System.Serializable]
public class TypeId {
    [SerializeField]
    private string m_id;

    public string id {
        get { return m_id; }
    }

    public TypeId(string id) {
        m_id = id;
    }

    #region implicit convertion

    /// <summary>
    /// Throws NullReferenceException when rValue is null.
    /// </summary>
    public static implicit operator string(TypeId rValue) {
        return rValue.id;
    }

    public static implicit operator TypeId(string rValue) {
        return new TypeId(rValue);
    }

    #endregion

    #region compare

    public override int GetHashCode() {
        // Falls back to the reference hash when id is null.
        return id == null ? base.GetHashCode() : id.GetHashCode();
    }

    public override bool Equals(object obj) {
        return Equals(obj as TypeId);
    }

    /// <summary>
    /// Compares ids with case-sensitive ordinal string comparison.
    /// </summary>
    public bool Equals(TypeId obj) {
        // If parameter is null return false (cast to object to prevent recursion).
        if ((object)obj == null) {
            return false;
        }

        // Return true if the fileds match:
        return obj.id.Equals(id);
    }

    public static bool operator ==(TypeId obj1, TypeId obj2) {
        // Check if both are null or both are same instance
        if (ReferenceEquals(obj1, obj2)) {
            return true;
        }

        // If one is null, but not both, return false.
        if (((object)obj1 == null) || ((object)obj2 == null)) {
            return false;
        }

        // basic check
        if (obj1.id == null) {
            return false;
        }

        if (obj2.id == null) {
            return false;
        }

        // Return true if the fileds match:
        return (obj1.id.Equals(obj2.id));
    }

    public static bool operator !=(TypeId obj1, TypeId obj2) {
        return !(obj1 == obj2);
    }

    #endregion

    public override string ToString() {
        return id;
    }
}
