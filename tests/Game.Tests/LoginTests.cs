/*
 * Logs in against an in-process GameServer.Server through Harness and checks both ends: the menu
 * closes, the player and labels appear, and a second user's join shows a label and a billboard.
 */
using UnityEngine;
using Xunit;

public class LoginTests
{
    [Fact]
    public void LoginJoinsClassicRoomAndSpawnsThePlayer()
    {
        using Harness game = new Harness(server: new GameServer.Server());
        game.login();
        Assert.False(GameConsole.find("Canvas/MainMenu").activeSelf);
        game.until(() => game.dump("World/Board").Contains("Player(Clone)"), 10);
        game.until(() => game.dump("Canvas/Labels").Contains("WaitingLabel"), 10);
        string token = PlayerPrefs.GetString(PersistenceHandler.KEY_TOKEN);
        Assert.NotEqual("", token);
        // The token saved in prefs must reach the server verbatim, quoted in the USER_AUTHORIZE
        // line it prints.
        Assert.Contains(game.server.Printed(), l => l.Contains("USER_AUTHORIZE \"" + token + "\""));
    }

    [Fact]
    public void SecondPlayerJoinShowsUserJoinLabelAndBillboard()
    {
        using Harness game = new Harness(server: new GameServer.Server());
        game.login();
        game.second("bob");
        game.until(() => game.dump("Canvas/Labels").Contains("UserJoinLabel bob"), 10);
        game.until(() => game.dump("Canvas/Billboards").Contains("Name: bob"), 10);
    }
}
