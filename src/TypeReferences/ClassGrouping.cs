using UnityEngine;
using System;

namespace TypeReferences
{
    /// <summary>
    /// Enum describing how the class should be grouped in the inspector dropdown.
    /// <para>None     - Classes are displayed in an alphabetical list, without any grouping.
    /// ByNamespace    - Classes are grouped by their namespace(s), in a hierarchical structure based on each segment of the namespace. Cannot be combined with ClassDisplayOptions.ClassOnly
    /// ByNamespaceFlat- Classes are grouped by their namespace(s), in a flat structure where nested namespaces are shown in the form "A.B.C". Cannot be combined with ClassDisplayOptions.ClassOnly
    /// ByAddComponentMenu - Script is grouped by its category as set by the AddComponentMenu attribute. Automatically sets class display to ClassDisplayOptions.ClassOnly.</para>
    /// </summary>
    public enum ClassGrouping
    {
        /// <summary>
        /// None is zero, so an unset grouping gives the plain alphabetical list.
        /// </summary>
        None,
        ByNamespace,
        ByNamespaceFlat,
        /// <summary>
        /// This sets ClassOnly itself, the same display option both namespace groupings cannot be
        /// combined with.
        /// </summary>
        ByAddComponentMenu
    }
}
