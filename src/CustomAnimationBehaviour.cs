/*
 * Lets an animator state report that it has finished. It calls SendMessage on the animator's
 * GameObject, naming the method eventName and passing animationName as the argument. Depending on
 * completionType, it reports on leaving the state or once the state completes its first full pass.
 * No receiver is required, so a GameObject without a matching method silently ignores the message.
 */
using UnityEngine;

public class CustomAnimationBehaviour : StateMachineBehaviour
{
    public enum CompletionType
    {
        OnStateExit,
        OnStateUpdate,
    }
    
    [SerializeField]
    private CompletionType completionType;
    [SerializeField]
    private string eventName;
    [SerializeField]
    private string animationName;

    private bool m_sent;
    
    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateExit(animator, stateInfo, layerIndex);
        // Cleared on every exit, whichever completion type is set, so the next entry can report
        // again.
        m_sent = false;
        if(completionType == CompletionType.OnStateExit)
        {
            animator.gameObject.SendMessage(eventName, animationName, SendMessageOptions.DontRequireReceiver);
        }
    }

    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex, UnityEngine.Animations.AnimatorControllerPlayable controller)
    {
        base.OnStateUpdate(animator, stateInfo, layerIndex, controller);

        if (completionType != CompletionType.OnStateUpdate)
            return;

        // normalizedTime reaches 1 after one full pass. m_sent is set here and cleared on state
        // exit, so each time the state is entered this instance sends once.
        if(!m_sent && stateInfo.normalizedTime >=1)
        {
            animator.gameObject.SendMessage(eventName, animationName, SendMessageOptions.DontRequireReceiver);
            m_sent = true;
        }
    }
}
