/*
 * Forwards animation-complete events on an animator's object to the Actor set by SetTarget.
 */
using UnityEngine;

public class AnimatorProxy : MonoBehaviour
{
    [SerializeField]
    private Actor m_target;

    public void SetTarget(Actor target)
    {
        m_target = target;
    }

    public void AnimationComplete(string animationName)
    {
        m_target.AnimationComplete(animationName);
    }
}
