/*
 * Reward that toggles the win window through the UI controller and always succeeds.
 */
using DrateLix.Utilities;
using UI;

public class WinReward : Reward 
{
    public override bool Apply()
    {
        DependencyResolver.Get<UIController>(true).ToggleWinWindow();
        return true;
    }
}
