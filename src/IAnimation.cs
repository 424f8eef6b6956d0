/// <summary>
/// Receives a callback that names an animation once it completes.
/// </summary>
public interface IAnimation
{
    void AnimationCompleteEvent(string animationName);
}
