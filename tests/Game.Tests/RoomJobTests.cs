// Job tests of issue 4 (stand-in server: version and connection errors, movement, emotes, ping,
// in-game quit), through the example's scene and the real scripts against the server on loopback.
using System.Linq;
using GameServer;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test builds its own Harness and server in a using block, so nothing carries over between
/// tests, and waits on scene or server conditions through game.until.
/// </summary>
public class RoomJobTests
{
    /// <summary>
    /// Searches the server's whole history of received commands, so a command of that type sent at
    /// any earlier point also counts.
    /// </summary>
    static bool received(Harness game, byte type) { return game.server.Received().Any(c => c.type == type); }

    [Theory]
    [InlineData(RuntimePlatform.LinuxPlayer, "game is updated, please delete your browser cache in order to play!")]
    [InlineData(RuntimePlatform.Android, "please update to the newest version in order to play!")]
    public void OlderVersionShowsItsMessageOnTheMenu(RuntimePlatform platform, string message)
    {
        using Harness game = new Harness(platform, server: new Server(minVersion: "2"));
        game.run("type UsernameField alice");
        game.run("click LoginButton");
        game.until(() => game.dump("Canvas/MainMenu").Contains("StateLabel: " + message));
        // Beyond the menu text, the server's printed log must show that it sent
        // USER_OLDER_VERSION.
        Assert.Contains(game.server.Printed(), l => l.Contains("send") && l.Contains("USER_OLDER_VERSION"));
    }

    [Fact]
    public void StoppedServerBringsTheMenuBackWithConnectionLost()
    {
        using Harness game = new Harness(server: new Server());
        game.login();
        // Stopping the server after login drops the open connection, which the client has to
        // report on the main menu.
        game.server.Stop();
        game.until(() => game.dump("Canvas/MainMenu").Contains("StateLabel: connection lost, please check your internet service."));
    }

    [Fact]
    public void ArrowKeyMovesAndTurnsThePlayer()
    {
        using Harness game = new Harness(server: new Server(seed: 1));
        game.login();
        game.until(() => game.dump("World/Board").Contains("Player(Clone)"));
        Transform player = GameConsole.find("World/Board/Player(Clone)").transform;
        Vector3 start = player.position;
        float turn = player.rotation.eulerAngles.y;
        Transform rig = GameConsole.find("World/CameraRig").transform;
        // The number after the key name is passed to the console along with the key to hold.
        game.run("key RightArrow 0.4");
        game.frames(1);
        // The rig follows the player, so after the move it is nearer the player's new position
        // than the starting one.
        Assert.True(Vector3.Distance(rig.position, player.position) < Vector3.Distance(rig.position, start));
        // body[0] is the command type, so body[1] is the first argument, here the direction.
        Assert.Contains(game.server.Received(), c => c.type == Proto.DIRECTION_CHANGE && c.body[1] == Proto.RIGHT);
        Assert.True(Vector3.Distance(start, player.position) > 0.5f);
        Assert.NotEqual(turn, player.rotation.eulerAngles.y);
    }

    [Fact]
    public void EmoteButtonSendsTheEmoteAndShowsItOverTheSender()
    {
        using Harness game = new Harness(server: new Server());
        game.login();
        game.until(() => game.dump("World/Board").Contains("Player(Clone)"));
        game.run("click Canvas/Emotes/EmoteButton3");
        game.until(() => game.dump("Canvas/Billboards").Contains("EmoteBillboard(Clone)/Emote3(Clone)"));
        // As with movement, body[1] carries the emote index, 3 for EmoteButton3.
        Assert.Contains(game.server.Received(), c => c.type == Proto.C_EMOTE_SEND && c.body[1] == 3);
    }

    [Fact]
    public void PingReachesTheServerEveryTenSeconds()
    {
        using Harness game = new Harness(server: new Server());
        game.login();
        // The limit of 12 leaves room beyond the ten-second ping period.
        game.until(() => received(game, Proto.PING), 12);
    }

    [Fact]
    public void QuitButtonLeavesTheRoomAndTheOtherPlayerSeesItGo()
    {
        using Harness game = new Harness(server: new Server());
        // Bob's client starts before alice logs in, so the board must show two players before the
        // quit.
        ExampleProcess bob = game.second("bob");
        game.login();
        game.until(() => game.paths("World/Board").Count(l => l.EndsWith("/Player(Clone)")) == 2);
        game.run("click Canvas/QuitButton");
        game.until(() => GameConsole.find("Canvas/MainMenu").activeSelf);
        game.until(() => received(game, Proto.ROOM_QUIT)); // the menu shows without waiting for the server
        // bob's client is told that alice's player disappeared (DISAPPEARED, no interactor)
        game.until(() => game.server.Printed().Any(l => l.StartsWith("send ") && l.Contains(" OBJECT_DESTROY ") && l.EndsWith(" -1 0")));
        game.frames(1);
        // One more frame gives bob's client time to handle the destroy before its output is
        // checked for exceptions.
        Assert.False(bob.printed("Exception"));
    }
}
