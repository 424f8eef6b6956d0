using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;
using Xunit;

public class MenuTests
{
    [Fact]
    public void BuildModeHudAndFreeCameraKeysRunTheirActions()
    {
        using var game = new TestGame();
        game.StartGame();
        var ui = DependencyResolver.Get<UIController>(false);
        StandInPlayer.Press(KeyCode.Alpha2);
        Assert.Equal(SpeedType.Normal, TimeManager.speedType);

        StandInPlayer.Press(KeyCode.B);
        Assert.True(ui.isBuildMode);
        Assert.Equal(SpeedType.Pause, TimeManager.speedType);
        StandInPlayer.Press(KeyCode.B);
        Assert.False(ui.isBuildMode);
        Assert.Equal(SpeedType.Normal, TimeManager.speedType);

        StandInPlayer.Press(KeyCode.F10);
        Assert.False(ui.GetComponent<Canvas>().enabled);
        StandInPlayer.Press(KeyCode.F10);
        Assert.True(ui.GetComponent<Canvas>().enabled);

        // Free camera mode hides the cursor while it lasts.
        StandInPlayer.Press(KeyCode.F);
        Assert.False(Cursor.visible);
        StandInPlayer.Press(KeyCode.F);
        Assert.True(Cursor.visible);
        StandInLoop.Run(3);
        Assert.False(StandInLoop.quitRequested);
        Assert.Empty(game.errors);
    }
}
