/// <summary>
/// Lets an owner decide whether a given AnimatedDirectionArrow may be shown.
/// </summary>
public interface IAnimatedArrowOwner
{
    bool CanShowArrow(AnimatedDirectionArrow arrow);
}
