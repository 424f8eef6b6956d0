/*
 * When its animator state exits, sends AnimationCompleteEvent with the configured name to the
 * animated object, and does not require any receiver.
 */
using UnityEngine;

public class RampAgentAnimatorBehaviour : StateMachineBehaviour
{
  [SerializeField] private string animationName = null;

  public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
  {
    animator.gameObject.SendMessage("AnimationCompleteEvent", animationName, SendMessageOptions.DontRequireReceiver);
  }
}
