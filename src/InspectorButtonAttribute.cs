using System;
using UnityEngine;

/// <inheritdoc />
[AttributeUsage(AttributeTargets.Field)]
public class InspectorButtonAttribute : PropertyAttribute
{
    /// <summary>
    /// MethodName is the method the button invokes. NameResolverMethodName stays null when the
    /// one-argument constructor is used.
    /// </summary>
    public readonly string MethodName;
    public readonly string NameResolverMethodName;

    /// <summary>
    /// Copies the static default when each attribute instance is built, so a later change to
    /// kDefaultButtonWidth only affects instances built afterwards.
    /// </summary>
    private float _buttonWidth = kDefaultButtonWidth;

    public static float kDefaultButtonWidth = 80;

    /// <summary>
    /// The width of the button
    /// </summary>
    public float ButtonWidth
    {
        get { return _buttonWidth; }
        set { _buttonWidth = value; }
    }

    private bool _alignToRight;

    /// <summary>
    /// Update according to whether the button should float to the right or not
    /// </summary>
    public bool AlignToRight
    {
        get => _alignToRight;
        set => _alignToRight = value;
    }

    /// <param name="MethodName">The name of method to invoke</param>
    public InspectorButtonAttribute(string MethodName)
    {
        this.MethodName = MethodName;
    }

    /// <inheritdoc />
    public InspectorButtonAttribute(string MethodName, string NameResolverMethodName) : this(MethodName)
    {
        this.NameResolverMethodName = NameResolverMethodName;
    }
}
