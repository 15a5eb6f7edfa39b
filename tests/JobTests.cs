using Xunit;

public class JobTests : GameTest
{
    [Fact]
    public void Title_EnterStartsANewGame()
    {
        Start start = Play();
        Assert.Contains("[Enter] / [Space] で開始", start.Screen());

        start.Run("Enter");
        Assert.Contains("ラウンド 1    プレイヤー勢力: 蜀", start.Screen());
    }
}
