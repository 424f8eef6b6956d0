/*
 * Captures an Animator's runtime state so it can be stored and later reapplied. Each
 * AnimationLayerInfo pairs a layer's name and index with a CurrentAnimatorState, which holds the
 * playing state's short name hash and normalized time. Each AnimationParametr copies one
 * controller parameter's current value into a boxed object, and AnimationInfo groups both lists.
 * ApplyValueToAnimator expects the value that TakeValueFromAnimator read for the same parameter
 * type.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class AnimationLayerInfo
{
    public string name;
    public int index;
    public CurrentAnimatorState animatorState;

    public AnimationLayerInfo(string name, int index, CurrentAnimatorState animatorState)
    {
        this.name = name;
        this.index = index;
        this.animatorState = animatorState;
    }
}

[Serializable]
public class CurrentAnimatorState
{
    public int nameHash;
    /// <summary>
    /// Unity's normalized time: the integer part counts completed loops and the fraction is
    /// progress in the current loop, so 2.25 is a quarter into the third loop.
    /// </summary>
    public float normalizedTime;

    public CurrentAnimatorState(AnimatorStateInfo stateInfo)
    {
        nameHash = stateInfo.shortNameHash;
        normalizedTime = stateInfo.normalizedTime;
    }
}

[Serializable]
public class AnimationInfo
{
    public List<AnimationLayerInfo> layers;
    public List<AnimationParametr> parametrs;
}

[Serializable]
public class AnimationParametr
{
    public AnimatorControllerParameterType type;
    /// <summary>
    /// Holds a boxed float, int or bool depending on type, and stays null for a type the switches
    /// do not handle.
    /// </summary>
    public object value;

    public string name;
    public int nameHash;

    public AnimationParametr(AnimatorControllerParameter parametr, Animator animator)
    {
        name = parametr.name;
        type = parametr.type;
        nameHash = parametr.nameHash;

        // The value is read during construction, so the snapshot reflects the animator at that
        // moment.
        TakeValueFromAnimator(animator);
    }

    public void TakeValueFromAnimator(Animator animator)
    {
        switch(type)
        {
            case AnimatorControllerParameterType.Float:
                {
                    value = animator.GetFloat(name);
                    break;
                }
            case AnimatorControllerParameterType.Int:
                {
                    value = animator.GetInteger(name);
                    break;
                }
            case AnimatorControllerParameterType.Bool:
            // Triggers are read as bools, so the snapshot records whether the trigger is currently
            // set.
            case AnimatorControllerParameterType.Trigger:
                {
                    value = animator.GetBool(name);
                    break;
                }
        }
    }

    public void ApplyValueToAnimator(Animator animator)
    {
        // Each unboxing cast needs value to hold exactly the matching boxed type; a boxed int
        // stored for a Float parameter would throw InvalidCastException.
        switch (type)
        {
            case AnimatorControllerParameterType.Float:
                {
                    animator.SetFloat(name, (float)value);
                    break;
                }
            case AnimatorControllerParameterType.Int:
                {
                    animator.SetInteger(name, (int)value);
                    break;
                }
            case AnimatorControllerParameterType.Bool:
            case AnimatorControllerParameterType.Trigger:
                {
                    animator.SetBool(name, (bool)value);
                    break;
                }
        }
    }
}
